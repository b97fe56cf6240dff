using UnityEngine;

/// <summary>The sound options beyond the volumes, kept in the preferences.</summary>
public static class SoundSettings
{
    private const string Prefix = "Sound.";

    /// <summary>World sounds wait for their sound to travel to the listener.</summary>
    public static bool SpeedOfSoundDelay { get => Get(nameof(SpeedOfSoundDelay)); set => Set(nameof(SpeedOfSoundDelay), value); }

    /// <summary>The engine's note is played on the MIDI output.</summary>
    public static bool EngineNote { get => Get(nameof(EngineNote)); set => Set(nameof(EngineNote), value); }

    private static bool Get(string p_name) => PlayerPrefs.GetInt(Prefix + p_name, 0) != 0;

    private static void Set(string p_name, bool p_on)
    {
        PlayerPrefs.SetInt(Prefix + p_name, p_on ? 1 : 0);
        PlayerPrefs.Save();
    }
}
