/*
 * Holds the player's play, audio, difficulty and graphics options in static fields, kept in
 * PlayerPrefs under a key prefix that differs between the two games, "Nitro." or "I76.". Load
 * reads every value with its default, parses the graphics bytes from a hex string, then refreshes
 * the derived fields through SetGraphics and pushes the volumes through ApplyVolumes. Save writes
 * the same keys back in the same formats, so a save followed by a load gives back the same values.
 */
using System;
using System.Globalization;
using UnityEngine;

// The player's options, kept per game in PlayerPrefs. §4.7.
public static class I76Settings
{
    public const int ArcadePhysics = 1;
    public const int NoSalvageManagement = 2;
    public const int UnlimitedAmmo = 4;
    public const int UnlimitedArmor = 8;
    public const int UnlimitedChassisReinforcement = 16;
    public const int UnlimitedWiperFluid = 32;
    /// <summary>
    /// 28 is 4 + 8 + 16, the unlimited ammo, armor and chassis reinforcement bits; arcade physics,
    /// no salvage management and unlimited wiper fluid don't count.
    /// </summary>
    public const int Cheats = 28;
    public const int MostLevel = 10;
    public const int MostChannels = 8;

    public static int PlayOptions;
    public static int Music;
    public static int Sfx;
    public static int Voice;
    public static int Channels;

    public const int Wimp = 0;
    public const int Champ = 1;
    public const int Badass = 2;

    public static bool ExtInstruments;
    public static bool FixRepairOverflow;
    public static bool CheatUsed;

    // Positions in the graphics options.
    public const int ResolutionAt = 0;
    public const int CloudsAt = 1;
    public const int TerrainDetailAt = 2;
    public const int ShadowAt = 6;
    public const int TerrainResolutionAt = 7;
    public const int Cockpit3DAt = 8;
    public const int ObjectDetailAt = 9;
    public const int VisibilityAt = 10;
    public const int TerrainTexturesAt = 11;
    public const int BrightnessAt = 12;
    public const int RearMirrorAt = 13;
    public const int ExtInstrumentsAt = 14;
    public const int HorizonAt = 15;

    /// <summary>
    /// Together these let Load skip a second read for the same game but read again when the game
    /// switches.
    /// </summary>
    private static bool loaded;
    private static bool loadedNitro;

    private const int DefaultMusic = 3;
    private const int DefaultSfx = 4;
    private const int DefaultVoice = 10;
    private const int DefaultChannels = 8;

    public static int Difficulty = 1;
    public static int HorizonTextures = 1;

    // Graphics defaults by machine class, slowest first.
    private static readonly byte[][] OptionDefaults =
    {
        new byte[] { 7, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, 0, 3, 1, 0, 1 },
        new byte[] { 5, 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 0, 3, 1, 0, 1 },
        new byte[] { 5, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, 3, 1, 0, 1 },
        new byte[] { 5, 1, 1, 1, 1, 1, 2, 2, 1, 1, 1, 1, 3, 1, 0, 1 },
    };

    /// <summary>
    /// A clone of the fastest row, so later writes through SetGraphics never change the defaults
    /// table.
    /// </summary>
    public static readonly byte[] Graphics = (byte[])OptionDefaults[3].Clone();

    private static string Key
    {
        get { return MechWarriorGames.IsNitro ? "Nitro." : "I76."; }
    }

    // The graphics defaults for a machine of the given clock and memory.
    public static byte[] DefaultOptions(int p_mhz, long p_totalPhys)
    {
        // At 150 MHz with 32 MB the clock falls in the 133 to 165 band and the memory reaches 30
        // MB, so level 2; exactly 132 MHz gives level 0.
        int level = p_mhz >= 166 ? 3
            : p_mhz > 132 ? (p_totalPhys >= 30L * 1024 * 1024 ? 2 : 1)
            : 0;
        // This returns the table's own row. SetGraphics only copies from it, so passing it there
        // leaves the table unchanged.
        return OptionDefaults[level];
    }

    public static bool Cockpit3D { get { return Graphics[Cockpit3DAt] != 0; } }

    public static int RearMirror { get { return Graphics[RearMirrorAt]; } }

    public static void SetGraphics(byte[] p_options)
    {
        // Copies exactly Graphics.Length (16) bytes, so a shorter array makes Array.Copy throw.
        // The derived fields are then read from the copied values.
        Array.Copy(p_options, Graphics, Graphics.Length);
        HorizonTextures = Graphics[HorizonAt];
        ExtInstruments = Graphics[ExtInstrumentsAt] != 0;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Clearing loaded makes the next Load read PlayerPrefs again after a reload; the other
        // option fields keep their values until then.
        loaded = false;
        CheatUsed = false;
    }

    public static void NoteCheats()
    {
        // Once any of the cheat bits is seen, CheatUsed stays true; only ResetStatics clears it.
        if ((PlayOptions & Cheats) != 0)
        {
            CheatUsed = true;
        }
    }

    public static void Load()
    {
        if (loaded && loadedNitro == MechWarriorGames.IsNitro)
        {
            return;
        }
        loaded = true;
        loadedNitro = MechWarriorGames.IsNitro;
        PlayOptions = PlayerPrefs.GetInt(Key + "PlayOptions", 0);
        Music = PlayerPrefs.GetInt(Key + "Music", DefaultMusic);
        Sfx = PlayerPrefs.GetInt(Key + "Sfx", DefaultSfx);
        Voice = PlayerPrefs.GetInt(Key + "Voice", DefaultVoice);
        Channels = PlayerPrefs.GetInt(Key + "Channels", DefaultChannels);
        FixRepairOverflow = PlayerPrefs.GetInt(Key + "FixRepairOverflow", 0) != 0;
        // The default is Wimp for Nitro and Champ otherwise, and any stored value is clamped into
        // 0 to 2.
        Difficulty = Mathf.Clamp(PlayerPrefs.GetInt(Key + "Difficulty",
            MechWarriorGames.IsNitro ? Wimp : Champ), Wimp, Badass);
        var options = (byte[])OptionDefaults[3].Clone();
        string saved = PlayerPrefs.GetString(Key + "Graphics", "");
        // Each byte takes two hex characters. A missing or short string leaves the remaining bytes
        // at their defaults, and a pair that won't parse keeps its default too.
        for (int i = 0; i < options.Length && i * 2 + 2 <= saved.Length; i++)
        {
            byte value;
            if (byte.TryParse(saved.Substring(i * 2, 2), NumberStyles.HexNumber, null, out value))
            {
                options[i] = value;
            }
        }
        SetGraphics(options);
        ApplyVolumes();
    }

    public static void Save()
    {
        PlayerPrefs.SetInt(Key + "PlayOptions", PlayOptions);
        PlayerPrefs.SetInt(Key + "Music", Music);
        PlayerPrefs.SetInt(Key + "Sfx", Sfx);
        PlayerPrefs.SetInt(Key + "Voice", Voice);
        PlayerPrefs.SetInt(Key + "Channels", Channels);
        PlayerPrefs.SetInt(Key + "FixRepairOverflow", FixRepairOverflow ? 1 : 0);
        PlayerPrefs.SetInt(Key + "Difficulty", Difficulty);
        // BitConverter gives "07-01-..."; removing the dashes yields the two-characters-per-byte
        // form that Load parses.
        PlayerPrefs.SetString(Key + "Graphics", BitConverter.ToString(Graphics).Replace("-", ""));
        PlayerPrefs.Save();
    }

    public static void ApplyVolumes()
    {
        // Levels from 0 to MostLevel map onto 0 to 1, so the default music level of 3 becomes 0.3.
        AudioConfig.Live.redbook = Music / 10f;
        AudioConfig.Live.effects = Sfx / 10f;
        AudioConfig.Live.cockpit = Voice / 10f;
    }
}
