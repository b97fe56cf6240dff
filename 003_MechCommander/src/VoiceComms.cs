using System.Collections.Generic;

/// <summary>
/// Voice chat's side of the machine: the microphones to pick from and how voice stands. The
/// player runs without audio devices, so no microphone is listed and nothing is sent.
/// </summary>
public static class VoiceComms
{
    /// <summary>The names of the input devices, a new list each call.</summary>
    public static List<string> InputDevices()
    {
        return new List<string>();
    }

    /// <summary>A word on voice for the settings dialog.</summary>
    public static string Status
    {
        get
        {
            if (!VoiceConfig.Live.enabled)
                return "off";
            if (InputDevices().Count == 0)
                return "no microphone";
            return NetMatch.Active ? "on the air" : "ready";
        }
    }
}
