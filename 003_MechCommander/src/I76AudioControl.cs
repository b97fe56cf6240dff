using System;

/// <summary>
/// Audio control: 0 to 10 chips for music, sfx and voice, 0 to 8 for the number of channels.
/// Done saves the settings; Cancel puts the values back.
/// </summary>
public sealed class I76AudioControl : I76Pad
{
    // Nitro Riders' pad picture moved on past the items Interstate '76 has before it (inferred).
    private const int Picture = 6;

    private int result;
    private readonly int music = I76Settings.Music;
    private readonly int sfx = I76Settings.Sfx;
    private readonly int voice = I76Settings.Voice;
    private readonly int channels = I76Settings.Channels;

    public I76AudioControl(ShellMain shell) : base(shell, Picture) { }

    protected override void Build()
    {
        Level(140, "Music Level", () => I76Settings.Music, value => I76Settings.Music = value, I76Settings.MostLevel, I76Settings.ApplyVolumes);
        Level(209, "Sfx Level", () => I76Settings.Sfx, value => I76Settings.Sfx = value, I76Settings.MostLevel, I76Settings.ApplyVolumes);
        Level(278, "Voice Level", () => I76Settings.Voice, value => I76Settings.Voice = value, I76Settings.MostLevel, I76Settings.ApplyVolumes);
        Level(347, "Number Of Channels", () => I76Settings.Channels, value => I76Settings.Channels = value, I76Settings.MostChannels, null);

        Add(350, 438, 4, () => "Done", () => result = 1);
        Add(402, 438, 4, () => "Cancel", () => result = 2);
    }

    private void Level(int y, string text, Func<int> get, Action<int> set, int most, Action apply)
    {
        Label(204, y, 3, text);
        // The figure steps the level up, past the most back to Off.
        Add(400, y, 3, () => get() == 0 ? "Off" : $"{get()}.00", () => set(get() + 1 > most ? 0 : get() + 1));
        // Chip n sets the level to n; chips 1 to the level show an x.
        for (int number = 1; number <= most; number++)
        {
            int at = number;
            Add(202 + (number - 1) * 17, y + 24, 4, () => get() < at ? "" : "x", () => { set(at); apply?.Invoke(); },
                number, 12, 15);
        }
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
                return;
            result = 0;
            entry.Click();
            Redraw();
            if (result == 1)
            {
                I76Settings.Save();
                Go(I76Options.OptionsMenu);
            }
            else if (result == 2)
            {
                I76Settings.Music = music;
                I76Settings.Sfx = sfx;
                I76Settings.Voice = voice;
                I76Settings.Channels = channels;
                I76Settings.ApplyVolumes();
                Go(I76Options.OptionsMenu);
            }
            return;
        }
        if (Escape)
            Go(I76Options.OptionsMenu);
    }
}
