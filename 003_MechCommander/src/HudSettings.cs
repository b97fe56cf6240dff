using UnityEngine;

/// <summary>
/// Persistent HUD / rendering options.
///
/// ArtResolution indexes Names: 0 = 320x200, 1 (default) = 640x480,
/// 2 = 1024x768.
/// </summary>
public static class HudSettings
{
    private const string ArtKey = "hud.artResolution";
    private const string RadarBackdropKey = "hud.radarBackdrop";

    public static int ArtResolution
    {
        // A stored value outside 0..2 reads back clamped, so it always indexes Names; absent reads
        // as 1.
        get => Mathf.Clamp(PlayerPrefs.GetInt(ArtKey, 1), 0, 2);
        // Saves at once so the choice survives a crash; out-of-range input is clamped, not
        // rejected.
        set { PlayerPrefs.SetInt(ArtKey, Mathf.Clamp(value, 0, 2)); PlayerPrefs.Save(); }
    }

    // Backdrop behind the radar; off by default.
    public static bool RadarBackdrop
    {
        // Any nonzero stored value reads as on.
        get => PlayerPrefs.GetInt(RadarBackdropKey, 0) != 0;
        set { PlayerPrefs.SetInt(RadarBackdropKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    public static readonly string[] Names = { "320x200", "640x480", "1024x768" };
}
