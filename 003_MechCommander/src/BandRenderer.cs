using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every band source in the scene: shapes register while enabled, simulated objects while their
/// world lives. The bands are drawn on their own layer, which recursive rendering leaves out.
/// </summary>
public static class BandRenderer
{
    private static readonly List<IBandSource> s_sources = new List<IBandSource>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_sources.Clear();
        Hidden = false;
    }

    /// <summary>No band is drawn, e.g. under the enhanced view's outlines.</summary>
    public static bool Hidden;

    /// <summary>The bands' layer, -1 when the project has no such layer.</summary>
    public static int NoRecursiveLayer => LayerMask.NameToLayer("NoRecursive");

    public static void Add(IBandSource p_source)
    {
        if (p_source != null && !s_sources.Contains(p_source))
            s_sources.Add(p_source);
    }

    public static void Remove(IBandSource p_source)
    {
        s_sources.Remove(p_source);
    }

    /// <summary>Drops the simulated objects' bands, whose objects go with their world.</summary>
    public static void RemoveObjects()
    {
        s_sources.RemoveAll(p_source => p_source is ObjectBands);
    }
}
