using System.Collections.Generic;
using MWImporter;
using UnityEngine;

// Resources read once per catalog, type and id, and name lookups that
// answer -1 for anything missing, a missing catalog included.
public static class PrjCache
{
    private static readonly Dictionary<(PrjFile, string, int), byte[]> s_resources = new Dictionary<(PrjFile, string, int), byte[]>();

    /// <summary>
    /// This clears the cache when play starts without a domain reload, so no bytes are carried over
    /// from the previous session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { s_resources.Clear(); }

    public static byte[] Resource(PrjFile p_prj, string p_type, int p_id)
    {
        // Ids below 1 never reach the catalog.
        if (p_prj == null || p_id < 1)
            return null;
        // Types are upper-cased, so the case of the type never makes a second entry.
        var key = (p_prj, p_type.ToUpperInvariant(), p_id);
        if (!s_resources.TryGetValue(key, out byte[] data))
            s_resources[key] = data = p_prj.ReadPrjResource(p_type, p_id);
        return data;
    }

    public static int FindResourceIdByName(PrjFile p_prj, int p_table, string p_name)
    {
        if (p_prj == null)
            return -1;
        int id = p_prj.FindResourceIdByName(p_table, p_name);
        // Any negative answer becomes -1.
        return id < 0 ? -1 : id;
    }

    public static int FindResourceIdByName(PrjFile p_prj, MWPackagedResourceType p_table, string p_name)
    {
        return FindResourceIdByName(p_prj, (int)p_table, p_name);
    }
}
