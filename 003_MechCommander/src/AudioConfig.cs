using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's audio settings, kept in the preferences: the speaker setup and a volume for each
/// kind of sound. Live is what plays now; Restore brings it back to what was saved.
/// </summary>
public static class AudioConfig
{
    [Serializable]
    public sealed class Settings
    {
        public float redbook = 1f;
        public float midi = 1f;
        public float effects = 1f;
        public float cockpit = 1f;
        public float ui = 1f;
        /// <summary>An AudioSpeakerMode; 0 asks for the device's own.</summary>
        public int speakerMode;

        public void CopyTo(Settings p_to)
        {
            p_to.redbook = redbook;
            p_to.midi = midi;
            p_to.effects = effects;
            p_to.cockpit = cockpit;
            p_to.ui = ui;
            p_to.speakerMode = speakerMode;
        }
    }

    private const string PrefsKey = "AudioConfig";

    private static Settings s_live;
    private static Settings s_saved;
    private static AudioSpeakerMode s_applied;

    /// <summary>The output started again with another speaker setup; sources must play again.</summary>
    public static event Action Restarted;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_live = null;
        s_saved = null;
        s_applied = 0;
        Restarted = null;
    }

    /// <summary>The settings in play. Edits land here in place; Save keeps them.</summary>
    public static Settings Live
    {
        get
        {
            if (s_live == null)
            {
                s_live = new Settings();
                Saved.CopyTo(s_live);
                s_applied = Wanted(s_live);
            }
            return s_live;
        }
    }

    /// <summary>The settings as last saved.</summary>
    public static Settings Saved => s_saved ??= Read();

    public static void Save()
    {
        s_saved = new Settings();
        Live.CopyTo(s_saved);
        PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(s_saved, false));
        PlayerPrefs.Save();
        Apply();
    }

    /// <summary>Live goes back to the saved settings, read again from the preferences.</summary>
    public static void Restore()
    {
        s_saved = Read();
        s_saved.CopyTo(Live);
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
            Debug.LogWarning("AudioConfig: the saved settings weren't read: " + e.Message);
            return new Settings();
        }
    }

    /// <summary>A changed speaker setup restarts the output, and whatever plays starts again.</summary>
    private static void Apply()
    {
        AudioSpeakerMode mode = Wanted(Live);
        if (mode == s_applied)
            return;
        s_applied = mode;
        Restarted?.Invoke();
    }

    /// <summary>The speaker setups the device can play, fewest speakers first.</summary>
    public static List<AudioSpeakerMode> AvailableModes()
    {
        List<AudioSpeakerMode> modes = new List<AudioSpeakerMode>();
        foreach (AudioSpeakerMode mode in new[] { AudioSpeakerMode.Mono, AudioSpeakerMode.Stereo, AudioSpeakerMode.Quad,
            AudioSpeakerMode.Surround, AudioSpeakerMode.Mode5point1, AudioSpeakerMode.Mode7point1 })
            if (mode <= AudioSettings.driverCapabilities)
                modes.Add(mode);
        return modes;
    }

    /// <summary>The setup the settings ask for when the device has it, else the device's own.</summary>
    public static AudioSpeakerMode Wanted(Settings p_settings)
    {
        AudioSpeakerMode mode = (AudioSpeakerMode)p_settings.speakerMode;
        return AvailableModes().Contains(mode) ? mode : AudioSettings.driverCapabilities;
    }

    public static string Name(AudioSpeakerMode p_mode)
    {
        switch (p_mode)
        {
            case AudioSpeakerMode.Mono: return "Mono";
            case AudioSpeakerMode.Stereo: return "Stereo";
            case AudioSpeakerMode.Quad: return "Quad";
            case AudioSpeakerMode.Surround: return "Surround";
            case AudioSpeakerMode.Mode5point1: return "5.1";
            case AudioSpeakerMode.Mode7point1: return "7.1";
            default: return p_mode.ToString();
        }
    }
}
