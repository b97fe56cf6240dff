using UnityEngine;

/// <summary>
/// Play options: the physics, salvage and unlimited-supply checks, the difficulty, Done and
/// Cancel. Done with an unlimited supply checked asks first, as it ends advancing in the trip.
/// </summary>
public sealed class I76PlayOptions : I76Pad
{
    private const string CheatWarning = "You have chosen an option which will not allow you to advance "
                                      + "in the trip. Do you wish to continue?";
    // Nitro Riders' pad picture moved on past the items Interstate '76 has before it (inferred).
    private const int Picture = 9;

    private static readonly string[] DifficultyNames = { "Wimp", "Champion", "Badass" };

    private readonly int saved;
    private int result;
    private NitroCheatWarningAsk ask;

    public I76PlayOptions(ShellMain shell) : base(shell, Picture)
    {
        saved = I76Settings.PlayOptions;
    }

    protected override void Build()
    {
        Check(139, "Arcade Phys.", I76Settings.ArcadePhysics);
        Check(162, "No Salvage Mgmt.", I76Settings.NoSalvageManagement);
        Check(185, "Unlim. Wiper Fluid", I76Settings.UnlimitedWiperFluid);
        Check(208, "Unlim. Ammo", I76Settings.UnlimitedAmmo);
        Check(231, "Unlim. Armor", I76Settings.UnlimitedArmor);
        Check(254, "Unlim. Chassis Reinf.", I76Settings.UnlimitedChassisReinforcement);
        Label(222, 323, 3, "Difficulty Level");
        Add(205, 323, 4, () => "", () =>
        {
            // Wimp, Champion, Badass, then back to Wimp.
            I76Settings.Difficulty = I76Settings.Difficulty >= I76Settings.Badass ? I76Settings.Wimp : I76Settings.Difficulty + 1;
        }, 0, 300, 12);
        Add(398, 325, 4, () => DifficultyNames[Mathf.Clamp(I76Settings.Difficulty, 0, 2)]);
        Add(350, 438, 4, () => "Done", () => result = 1);
        Add(402, 438, 4, () => "Cancel", () => result = 2);
    }

    private void Check(int y, string text, int bit)
    {
        Label(222, y, 3, text);
        Add(205, y + 1, 4, () => (I76Settings.PlayOptions & bit) != 0 ? "x" : "", () =>
        {
            I76Settings.PlayOptions ^= bit;
        }, bit, 200, 12);
    }

    protected override void Run()
    {
        if (ask != null)
        {
            // The question takes every click while it is up.
            int answer = ask.Frame(Shell.Mouse);
            if (answer < 0)
                return;
            ask = null;
            if (answer == 1)
                Done();
            else
                Go(I76Options.PlayOptions);
            return;
        }

        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
                return;
            // The checks and the difficulty set no result.
            result = 0;
            entry.Click();
            Redraw();
            if (result == 1)
            {
                if ((I76Settings.PlayOptions & I76Settings.Cheats) == 0)
                    Done();
                else
                    ask = new NitroCheatWarningAsk(Shell, CheatWarning);
            }
            else if (result == 2)
            {
                I76Settings.PlayOptions = saved;
                Go(I76Options.OptionsMenu);
            }
            return;
        }
        if (Escape)
            Go(I76Options.OptionsMenu);
    }

    protected override void Closed()
    {
        ask?.Close();
    }

    private void Done()
    {
        I76Settings.Save();
        Go(I76Options.OptionsMenu);
    }
}
