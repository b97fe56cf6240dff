using Demech2;
using UnityEngine;

/// <summary>
/// Which weapon rules a mission plays by, and their tables. Titanium and Mercenaries play the
/// full table of WeaponCatalog.Count types; the rest the first types of it. Under net rules
/// every peer plays the full table by Titanium's rules, and the native table is this install's.
/// </summary>
public static class EditionWeapons
{
    /// <summary>The local mech's slots whose launch sounded under Mercs rules, by slot index.</summary>
    public static readonly bool[] g_netWeaponFired = new bool[14];

    private static WeaponDef[] s_full;
    private static WeaponDef[] s_native;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        System.Array.Clear(g_netWeaponFired, 0, g_netWeaponFired.Length);
        s_full = s_native = null;
    }

    public static bool NativeMercs => MechWarriorGames.Current == MechWarriorGame.Mercenaries;

    public static bool NativeTitanium => NativeMercs || GameEditions.IsTitanium(GameFiles.Edition);

    public static bool Mercs => NativeMercs && !CombatSession.NetRules;

    public static bool Titanium => NativeTitanium || CombatSession.NetRules;

    public static bool GblWeapons => MechWarriorGames.IsGhostBearsLegacy && !CombatSession.NetRules;

    /// <summary>The table a mission plays: the full one under net rules, the native one otherwise.</summary>
    public static WeaponDef[] Defs => CombatSession.NetRules ? TitaniumTable : NativeDefs;

    /// <summary>This install's weapon types, a prefix of the full table.</summary>
    public static WeaponDef[] NativeDefs
    {
        get
        {
            if (s_native == null)
            {
                int count = WeaponCatalog.TypesOf(MechWarriorGames.Current, GameFiles.Edition);
                s_native = new WeaponDef[count];
                System.Array.Copy(TitaniumTable, s_native, count);
            }
            return s_native;
        }
    }

    /// <summary>The full table: the bundled armament rows, padded out to WeaponCatalog.Count.</summary>
    public static WeaponDef[] TitaniumTable
    {
        get
        {
            if (s_full == null)
            {
                WeaponDef[] rows = WeaponDef.Table;
                WeaponDef[] full = new WeaponDef[WeaponCatalog.Count];
                System.Array.Copy(rows, full, Mathf.Min(rows.Length, full.Length));
                s_full = full;
            }
            return s_full;
        }
    }

    /// <summary>Anti-missile systems: type 29, and every type that falls back to it in WeaponCatalog.</summary>
    public static bool IsAms(int p_type)
    {
        return p_type >= 0 && WeaponCatalog.FromInternal(MechWarriorGame.MW2, GameEdition.Original, p_type) == 29;
    }
}
