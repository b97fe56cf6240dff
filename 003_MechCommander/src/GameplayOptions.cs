using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's gameplay toggles, kept in the preferences. All are off by default; the ones
/// that change how a mission plays make it non-standard.
/// </summary>
public static class GameplayOptions
{
    private const string Prefix = "Gameplay.";

    public static bool AutoWeaponGroups { get => Get(nameof(AutoWeaponGroups)); set => Set(nameof(AutoWeaponGroups), value); }
    public static bool BorrowedDolls { get => Get(nameof(BorrowedDolls)); set => Set(nameof(BorrowedDolls), value); }
    public static bool MoonBunnyEdition { get => Get(nameof(MoonBunnyEdition)); set => Set(nameof(MoonBunnyEdition), value); }
    /// <summary>Only within the moon bunny edition.</summary>
    public static bool MoonBunnyActive { get => MoonBunnyEdition && Get(nameof(MoonBunnyActive)); set => Set(nameof(MoonBunnyActive), value); }
    public static bool UnityPhysicsHitDetection { get => Get(nameof(UnityPhysicsHitDetection)); set => Set(nameof(UnityPhysicsHitDetection), value); }
    public static bool RecordMovies { get => Get(nameof(RecordMovies)); set => Set(nameof(RecordMovies), value); }

    public static bool NonStandard => NonStandardOptions().Length > 0;

    /// <summary>The names of the toggles that are on and change the game.</summary>
    public static string[] NonStandardOptions()
    {
        List<string> on = new List<string>();
        if (AutoWeaponGroups) on.Add(nameof(AutoWeaponGroups));
        if (BorrowedDolls) on.Add(nameof(BorrowedDolls));
        if (MoonBunnyActive) on.Add(nameof(MoonBunnyActive));
        if (UnityPhysicsHitDetection) on.Add(nameof(UnityPhysicsHitDetection));
        return on.ToArray();
    }

    private static bool Get(string p_name) => PlayerPrefs.GetInt(Prefix + p_name, 0) != 0;

    private static void Set(string p_name, bool p_on)
    {
        PlayerPrefs.SetInt(Prefix + p_name, p_on ? 1 : 0);
        PlayerPrefs.Save();
    }
}
