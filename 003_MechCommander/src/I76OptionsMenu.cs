/// <summary>
/// The options pad, whose rows open the other pads and whose Done closes it.
/// </summary>
public sealed class I76OptionsMenu : I76Pad
{
    // Nitro Riders' pad picture and opening sound, moved on past the items Interstate '76 has
    // before them (inferred from the items both games name; no file in the tree names these).
    private const int Picture = 5;
    private const int OpenSound = 72;
    private const int Done = -1;

    private ShellSample sound;
    private int result;

    public I76OptionsMenu(ShellMain shell) : base(shell, Picture) { }

    protected override void Build()
    {
        I76Settings.Load();
        Option(202, 119, "Play Options", I76Options.PlayOptions);
        Option(202, 142, "Graphic Detail", I76Options.GraphicDetail);
        Option(202, 165, "Audio Control", I76Options.AudioControl);
        Option(202, 211, "Control Configuration", I76Options.ControlConfig);
        Option(202, 234, "Modem Setup", I76Options.ModemSetup);
        Option(202, 280, "Credits", I76Options.Credits);
        Option(202, 326, "Exit Interstate '76", I76Options.ExitConfirm);
        Add(402, 438, 4, () => "Done", () => result = Done, Done, 100);
    }

    // Each row's click reports the pad it opens.
    private void Option(int x, int y, string text, int menu)
    {
        Add(x, y, 3, () => text, () => result = menu, menu);
    }

    protected override void Opened()
    {
        byte[] blob = Shell.Database.GetItem(OpenSound);
        if (blob == null)
            return;
        sound = new ShellSample(Shell.gameObject, blob, "I76 options", SoundMods.Item(Shell.Database, OpenSound));
        sound.SetVolume(100);
        sound.Start();
    }

    protected override void Closed()
    {
        sound?.Dispose();
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
                return;
            entry.Click();
            if (result == Done)
                Close(true);
            else
                Go(result);
            return;
        }
        if (Escape)
            Close(true);
    }
}
