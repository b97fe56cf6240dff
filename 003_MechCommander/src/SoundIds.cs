using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>The open archive's sound ids: by the sim's own sound numbers and by name.</summary>
public static class SoundIds
{
    private static readonly Dictionary<string, int> s_byName = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    private static PrjFile s_prj;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_byName.Clear();
        s_prj = null;
    }

    /// <summary>
    /// The archive's id of one of the sim's sound numbers. The sim counts its sounds from 0, -1
    /// being none (GPAnim), and the archive from 1 (PrjFile.FindResourceIdByName answers r + 1),
    /// so the two are taken to count the same table; a negative number is no sound.
    /// </summary>
    public static int Of(int p_dosId)
    {
        return p_dosId < 0 ? 0 : p_dosId + 1;
    }

    /// <summary>The id of the sound of that name, with or without its extension; -1 when the
    /// archive has none.</summary>
    public static int OfName(string p_name)
    {
        PrjFile prj = MWArchive.Instance?.Prj;
        if (prj != s_prj)
        {
            s_byName.Clear();
            s_prj = prj;
        }
        if (string.IsNullOrEmpty(p_name))
            return -1;
        if (!s_byName.TryGetValue(p_name, out int id))
            s_byName[p_name] = id = PrjCache.FindResourceIdByName(prj, MWPackagedResourceType.MW2_T_WavFX, p_name);
        return id;
    }
}
