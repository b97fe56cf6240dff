using UnityEngine;

/// <summary>
/// Writes the two stars of a Mercenaries mission as the engine's star files: the player's
/// star (star 0) as team 0 in EN00STAR.BWD, the enemy's (star 1) as team 1 in EN01STAR.BWD.
/// A mission includes both by name.
/// </summary>
public static class MercsStarFiles
{
    public const string PlayerStar = "EN00STAR";
    public const string EnemyStar = "EN01STAR";

    /// <summary>The skill written for every mech; -1 leaves the file's default.</summary>
    public static int DifficultyOverride = -1;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => DifficultyOverride = -1;

    public static void WritePlayer() => Write(0, PlayerStar);

    public static void WriteEnemy() => Write(1, EnemyStar);

    /// <summary>One GPS a filled slot within the star's size; the player flies the first slot of
    /// star 0.</summary>
    static void Write(int star, string name)
    {
        CustomStar s = StarState.GetStar(star);
        var w = new MercsBwdWriter();
        // The writer numbers a file's units by its Group; the star is the team.
        MercsBwdWriter.Group = star;
        w.Begin();
        for (int i = 0; i < s.Size && i < s.Mechs.Length; i++)
        {
            StarMech mech = s.Mechs[i];
            if (mech == null || mech.Chassis < 0 || mech.Chassis >= MercsData.Chassis.Length) continue;
            MercsData.ChassisRow chassis = MercsData.Chassis[mech.Chassis];
            string pilot = string.IsNullOrEmpty(mech.Pilot) ? chassis.Name : mech.Pilot;
            w.Gps(star == 0 && i == 0, pilot, pilot, chassis.Bwd, false, mech.Variant,
                DifficultyOverride, 0, 0, 0, DifficultyOverride, 0, 0);
        }
        w.End(name + ".BWD");
    }
}
