using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The tables and roundings the mech lab's arithmetic (MercsMechLab) works from, and the user
/// variants it saves.
/// </summary>
public static class MechLab
{
    static MercsData.EngineRow[] s_engines;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => s_engines = null;

    /// <summary>Indexed by rating, which is an engine code below 10000; a rating the table
    /// lacks has an empty row.</summary>
    public static MercsData.EngineRow[] Engines
    {
        get
        {
            if (s_engines != null) return s_engines;
            int top = 0;
            foreach (MercsData.EngineRow row in MercsData.Engines) top = Math.Max(top, row.Rating);
            var engines = new MercsData.EngineRow[top + 1];
            for (int i = 0; i < engines.Length; i++) engines[i] = new MercsData.EngineRow { Rating = i };
            foreach (MercsData.EngineRow row in MercsData.Engines)
                if (row.Rating >= 0) engines[row.Rating] = row;
            return s_engines = engines;
        }
    }

    /// <summary>By weapon type.</summary>
    public static MercsData.WeaponRow[] Weapons => MercsData.Weapons;

    /// <summary>Masses are in hundredths of a tonne: down to the whole tonne.</summary>
    public static int RoundDownTons(int mass) => mass - mass % 100;

    /// <summary>Up to the whole tonne: 250 becomes 300.</summary>
    public static int RoundUpTons(int mass) => RoundDownTons(mass + 99);

    /// <summary>Mass given back for a removed damper. Nothing stored says what a damper weighs,
    /// so it gives back none.</summary>
    public static int DamperCredit(MercsVariant variant) => 0;

    /// <summary>A config named with "std" after its five-character stem is a stock variant.</summary>
    public static bool IsStandard(string config) =>
        config != null && config.Length >= 8 &&
        string.Equals(config.Substring(5, 3), "STD", StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes a user variant's .mek from the mek folder; stock variants live in the
    /// catalog and are left alone.</summary>
    public static void DeleteMekFile(string stem)
    {
        if (string.IsNullOrEmpty(stem) || IsStandard(stem)) return;
        try
        {
            // Matched without case: the screens hold stems upper-cased.
            foreach (string path in Directory.GetFiles(GameFiles.MekFolder, "*.mek"))
                if (string.Equals(Path.GetFileNameWithoutExtension(path), stem, StringComparison.OrdinalIgnoreCase))
                    File.Delete(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("MechLab: could not delete " + stem + ".mek: " + e.Message);
        }
    }
}
