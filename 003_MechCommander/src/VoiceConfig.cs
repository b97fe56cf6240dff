using System;
using UnityEngine;

/// <summary>
/// The voice settings, kept in the preferences: voice on or off, the radio filter, the microphone
/// and the three volumes. Every change is applied to the voice bus.
/// </summary>
public static class VoiceConfig
{
    [Serializable]
    public sealed class Settings
    {
        public bool enabled = true;
        public bool radioFilter = true;
        /// <summary>Empty for the default microphone.</summary>
        public string inputDevice = "";
        public float micVolume = 1f;
        public float speakerVolume = 1f;
        public float squelchVolume = 0.5f;

        public void CopyTo(Settings p_to)
        {
            p_to.enabled = enabled;
            p_to.radioFilter = radioFilter;
            p_to.inputDevice = inputDevice;
            p_to.micVolume = micVolume;
            p_to.speakerVolume = speakerVolume;
            p_to.squelchVolume = squelchVolume;
        }
    }

    private const string PrefsKey = "VoiceConfig";

    private static Settings s_live;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_live = null;
    }

    /// <summary>The settings in play; the dialog edits them in place.</summary>
    public static Settings Live => s_live ??= Read();

    public static void Save()
    {
        PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(Live, false));
        PlayerPrefs.Save();
        VoiceBus.Apply(Live);
    }

    /// <summary>Live goes back to the saved settings.</summary>
    public static void Restore()
    {
        Read().CopyTo(Live);
        VoiceBus.Apply(Live);
    }

    /// <summary>Applies the settings being edited, before they are saved.</summary>
    public static void Preview()
    {
        VoiceBus.Apply(Live);
    }

    private static Settings Read()
    {
        string json = PlayerPrefs.GetString(PrefsKey, "");
        try
        {
            return json.Length > 0 ? JsonUtility.FromJson<Settings>(json) ?? new Settings() : new Settings();
        }
        catch (ArgumentException e)
        {
            Debug.LogWarning("VoiceConfig: the saved settings weren't read: " + e.Message);
            return new Settings();
        }
    }
}
