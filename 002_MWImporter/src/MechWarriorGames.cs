using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game being played, chosen in the shell, and which editions each game came out on.
/// </summary>
public static class MechWarriorGames
{
    public static MechWarriorGame Current { get; set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Current = MechWarriorGame.MW2; }

    public static readonly MechWarriorGame[] All =
    {
        MechWarriorGame.MW2,
        MechWarriorGame.GBL,
        MechWarriorGame.Mercs,
        MechWarriorGame.Interstate76,
        MechWarriorGame.Interstate76Nitro
    };

    public static bool IsGhostBearsLegacy => Current == MechWarriorGame.GhostBearsLegacy;

    public static bool IsNitro => Current == MechWarriorGame.Interstate76Nitro;

    /// <summary>Nitro Riders counts as Interstate '76: it shares its files' forms.</summary>
    public static bool IsInterstate76(MechWarriorGame p_game)
    {
        return p_game == MechWarriorGame.Interstate76 || p_game == MechWarriorGame.Interstate76Nitro;
    }

    /// <summary>The games this program plays; the others are known only for their mechs.</summary>
    public static bool Implemented(MechWarriorGame p_game)
    {
        return System.Array.IndexOf(All, p_game) >= 0;
    }

    /// <summary>Whether the game was sold in that edition. The Interstate '76 games keep their
    /// installs apart from the editions.</summary>
    public static bool OnEdition(MechWarriorGame p_game, GameEdition p_edition)
    {
        switch (p_game)
        {
            case MechWarriorGame.MW2:
                return p_edition >= GameEdition.Original && p_edition <= GameEdition.Titanium16;
            case MechWarriorGame.GBL:
                return p_edition == GameEdition.Classic || GameEditions.IsTitanium(p_edition);
            case MechWarriorGame.Mercs:
                return p_edition == GameEdition.Classic || p_edition == GameEdition.Mercs3DEnhanced
                    || GameEditions.IsTitanium(p_edition);
            default:
                return false;
        }
    }
}
