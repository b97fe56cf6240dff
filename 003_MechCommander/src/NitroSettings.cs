using UnityEngine;

/// <summary>
/// VERY\main\OPTSET.C — the slice of source's saved Options that the shell
/// actually consults, on top of I76Settings' dialog row grid.
///
/// On Nitro these values live in PlayerPrefs. A fresh install resolves to
/// defaults.
/// </summary>
public static class NitroSettings
{
    private const string Key = "Nitro.";

    /// <summary>Index of the smoke byte in the graphics block.</summary>
    public const int SmokeAt = 16;

    /// <summary>OPTIONS.CFG: 17 bytes of "options:" — the KitchenSink grid.</summary>
    public const int GraphicsLength = 17;

    private const int DefaultSfx = 3;

    /// <summary>
    /// Rows are indexed by the speed tier DefaultOptions picks, from 0 (below 133MHz) to 3 (166MHz
    /// and up); each row holds GraphicsLength bytes, ending with the smoke byte at SmokeAt.
    /// </summary>
    private static readonly byte[][] OptionDefaults =
    {
        // below 133MHz, 133MHz, 133MHz with 30MB+, 166MHz and up
        new byte[] {7,1,1, 1,1,1,1, 0, 1,1,1, 0, 3, 1, 0,     1,1},
        new byte[] {5,1,1, 1,1,1,1, 0, 0,1,1, 0, 3, 1, 0,     1,1},
        new byte[] {5,1,1, 1,1,1,1, 1, 0,1,1, 1, 3, 1, 0,     1,1},
        new byte[] {5,1,1, 1,1,1,2, 2, 1,1,1, 1, 3, 1, 0,     1,1},
    };

    /// <summary>Source's default presets, picked by clock speed:
    /// 166MHz and up -> High, 133MHz and up with 30MB+ -> Medium, else Low.</summary>
    public static byte[] DefaultOptions(int p_mhz, long p_totalPhys) =>
        (byte[])OptionDefaults[p_mhz >= 166 ? 3 : p_mhz >= 133 ? (p_totalPhys >= 0x1E0_0000 ? 2 : 1) : 0].Clone();

    /// <summary>Smoke setting, stored after the option rows; default on.</summary>
    public static int Smoke = 1;

    /// <summary>OPTIONS.CFG's graphics block: the option rows above, in file order.</summary>
    public static byte[] Graphics()
    {
        // Sized to GraphicsLength so the smoke byte has a slot even when the shared grid is
        // shorter.
        byte[] options = new byte[GraphicsLength];
        System.Array.Copy(I76Settings.Graphics, options, I76Settings.Graphics.Length);
        // The smoke byte is written last, so it overrides whatever the copy put at index 16.
        options[16] = (byte)Smoke;
        return options;
    }

    /// <summary>Applies a graphics block, including its smoke byte.</summary>
    public static void SetGraphics(byte[] p_options)
    {
        I76Settings.SetGraphics(p_options);
        // A block of 16 bytes or fewer leaves Smoke at its current value.
        if (p_options.Length > 16) Smoke = p_options[16];
    }

    public static void Load()
    {
        I76Settings.Load();
        // PlayOptions and Difficulty have no fallback argument, so a missing key reads as 0.
        I76Settings.PlayOptions = PlayerPrefs.GetInt(Key + "PlayOptions");
        I76Settings.Music = PlayerPrefs.GetInt(Key + "Music", I76Settings.Music);
        I76Settings.Sfx = PlayerPrefs.GetInt(Key + "Sfx", DefaultSfx);
        I76Settings.Voice = PlayerPrefs.GetInt(Key + "Voice", I76Settings.Voice);
        I76Settings.Channels = PlayerPrefs.GetInt(Key + "Channels", I76Settings.Channels);
        int difficulty = PlayerPrefs.GetInt(Key + "Difficulty");
        // A stored difficulty outside 0..2 falls back to 0.
        I76Settings.Difficulty = difficulty > 2 || difficulty < 0
            ? 0
            : difficulty;

        // Passing 200MHz picks the top preset, so graphics rows with no saved value take the
        // fastest machine's defaults.
        byte[] options = DefaultOptions(200, 0);
        string saved = PlayerPrefs.GetString(Key + "Graphics", "");
        // Each row is two hex digits, so row i reads characters 2i and 2i+1; for example "0501"
        // gives 5 for row 0 and 1 for row 1. A short string or a bad pair leaves that row at its
        // default.
        for (int i = 0; i < I76Settings.Graphics.Length && (i * 2 + 2) <= saved.Length; i++)
            if (byte.TryParse(saved.Substring(i * 2, 2),
                System.Globalization.NumberStyles.HexNumber, null, out byte v))
                options[i] = v;
        // Smoke comes from its own key, not from the hex string, and defaults to on.
        options[16] = (byte)PlayerPrefs.GetInt(Key + "Smoke", 1);
        SetGraphics(options);
        I76Settings.ApplyVolumes();
    }

    /// <summary>Stores the smoke setting, then the shared options.</summary>
    public static void Save()
    {
        // Smoke is written before the shared Save, which is where PlayerPrefs may be flushed.
        PlayerPrefs.SetInt(Key + "Smoke", Smoke);
        I76Settings.Save();
    }
}
