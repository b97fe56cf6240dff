using UnityEngine;

/// <summary>
/// The mech handed to the mech lab from the instant action screen.
/// </summary>
public static class MercsCustomize
{
    public static MercsMech InstantMech;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => InstantMech = null;
}
