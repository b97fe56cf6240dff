using UnityEngine;

/// <summary>Graphic detail: Reset, Done and Cancel. Cancel restores what the pad opened with.</summary>
public sealed class I76GraphicDetail : I76Pad
{
    // Nitro Riders' pad picture moved on past the items Interstate '76 has before it (inferred).
    private const int Picture = 8;

    private static readonly string[] Resolutions = { "Error!!", "1600x1200", "1280x1024", "1024x768",
                                                    "800x600", "640x480", "480x360", "320x200" };
    private static readonly string[] NearFar = { "Near", "Medium", "Far" };
    private static readonly string[] OffOn = { "Off", "On" };
    private static readonly string[] LowMediumHigh = { "Low", "Medium", "High" };
    private static readonly string[] LowHigh = { "Low", "High" };
    private static readonly string[] OffLowHigh = { "Off", "Low", "High" };

    private int result;
    private readonly byte[] before = (byte[])I76Settings.Graphics.Clone();
    private readonly byte[] options = (byte[])I76Settings.Graphics.Clone();

    public I76GraphicDetail(ShellMain shell) : base(shell, Picture) { }

    protected override void Build()
    {
        Label(200, 118, 3, "Screen Resolution");
        Add(397, 118, 0, () => Resolutions[Mathf.Clamp(options[I76Settings.ResolutionAt], 0, 7)], () =>
        {
            // 1 to 7 and round again; 0 is never picked.
            int at = I76Settings.ResolutionAt;
            options[at] = (byte)(options[at] + 1 > 7 ? 1 : options[at] + 1);
        });
        Label(200, 141, 3, "Monitor Brightness");
        Add(397, 141, 3, () => $"{options[I76Settings.BrightnessAt]}.00", () =>
        {
            int at = I76Settings.BrightnessAt;
            options[at] = (byte)(options[at] + 1 > 10 ? 0 : options[at] + 1);
        });

        Row(187, "Visibility Range", I76Settings.VisibilityAt, NearFar);
        Row(210, "Clouds", I76Settings.CloudsAt, OffOn);
        Row(233, "Horizon Textures", I76Settings.HorizonAt, OffOn);
        Row(256, "Terrain Textures", I76Settings.TerrainTexturesAt, OffOn);
        Row(279, "Terrain Resolution", I76Settings.TerrainResolutionAt, LowMediumHigh);
        Row(302, "Terrain Detail", I76Settings.TerrainDetailAt, LowHigh);
        Row(348, "Object Detail", I76Settings.ObjectDetailAt, LowHigh);
        Row(371, "Shadow Detail", I76Settings.ShadowAt, OffLowHigh);
        Row(394, "Ext. Instrum. Disp", I76Settings.ExtInstrumentsAt, OffOn);
        Row(417, "Rear Mirror", I76Settings.RearMirrorAt, OffLowHigh);

        Add(288, 438, 4, () => "Reset", () => result = 1);
        Add(350, 438, 4, () => "Done", () => result = 2);
        Add(402, 438, 4, () => "Cancel", () => result = 3);
    }

    private void Row(int y, string text, int at, string[] names)
    {
        Label(200, y, 3, text);
        Add(397, y, 3, () => names[Mathf.Clamp(options[at], 0, names.Length - 1)], () =>
        {
            options[at] = (byte)(options[at] + 1 >= names.Length ? 0 : options[at] + 1);
        });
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
            // Every click takes effect at once, which is why Cancel puts back what was before.
            I76Settings.SetGraphics(options);
            Redraw();
            if (result == 1)
            {
                I76Settings.SetGraphics(I76Settings.DefaultOptions(200, 0L));
                Go(I76Options.GraphicDetail);
            }
            else if (result == 2)
            {
                I76Settings.Save();
                Go(I76Options.OptionsMenu);
            }
            else if (result == 3)
            {
                I76Settings.SetGraphics(before);
                Go(I76Options.OptionsMenu);
            }
            return;
        }
        if (Escape)
            Go(I76Options.OptionsMenu);
    }
}
