using System;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// The stars the shell lays out before a mission, and the chassis they are made of.
/// </summary>
public static class StarState
{
    /// <summary>A chassis: its name, its variants' three-letter prefix, its .bwd and its tons.</summary>
    public struct Chassis
    {
        public string Name;
        public string Prefix;
        public string BwdChassis;
        public int Tonnage;
    }

    private const int StarCount = 8;

    private static readonly CustomStar[] s_stars = new CustomStar[StarCount];
    private static Chassis[] s_chassis;
    private static PrjFile s_chassisPrj;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Array.Clear(s_stars, 0, s_stars.Length);
        s_chassis = null;
        s_chassisPrj = null;
    }

    public static CustomStar PlayerStar => GetStar(0);
    public static CustomStar EnemyStar => GetStar(1);

    /// <summary>A star, made empty on first use; null outside the eight stars.</summary>
    public static CustomStar GetStar(int p_star)
    {
        if (p_star < 0 || p_star >= StarCount)
            return null;
        return s_stars[p_star] ?? (s_stars[p_star] = new CustomStar());
    }

    /// <summary>Sets a star's formation, size, selected slot and tonnage; -1 keeps a value.</summary>
    public static void SelectStar(int p_star, int p_formation, int p_size, int p_selected, int p_tonnage)
    {
        CustomStar star = GetStar(p_star);
        if (star == null)
            return;
        if (p_formation >= 0) star.Formation = p_formation;
        if (p_size >= 0) star.Size = Math.Min(p_size, star.Mechs.Length);
        if (p_selected >= 0) star.Selected = p_selected;
        if (p_tonnage >= 0) star.Tonnage = p_tonnage;
    }

    /// <summary>
    /// The chassis of the open archive: every animated mech .bwd, its prefix the first three
    /// letters of its name, its tonnage the first word of the prefix's stock .mek.
    /// </summary>
    public static Chassis[] MechChassis
    {
        get
        {
            PrjFile prj = MWArchive.Instance?.Prj;
            if (s_chassis == null || prj != s_chassisPrj)
            {
                s_chassisPrj = prj;
                s_chassis = prj == null ? new Chassis[0] : ReadChassis(prj);
            }
            return s_chassis;
        }
    }

    /// <summary>The chassis a game fields: the open archive's for the current game, none for another.</summary>
    public static IEnumerable<Chassis> ChassisOf(MechWarriorGame p_game)
    {
        return p_game == MechWarriorGames.Current ? MechChassis : new Chassis[0];
    }

    private static Chassis[] ReadChassis(PrjFile p_prj)
    {
        List<Chassis> list = new List<Chassis>();
        foreach (KeyValuePair<string, int> mech in MechModel.ListAnimated(p_prj))
        {
            string name = mech.Key;
            int dot = name.IndexOf('.');
            string stem = dot >= 0 ? name.Substring(0, dot) : name;
            string prefix = stem.Length > 3 ? stem.Substring(0, 3) : stem;
            int tons = 0;
            int mek = p_prj.FindResourceIdByName(6, prefix + "00std");
            byte[] data = mek > 0 ? p_prj.ReadPrjResource("MEK", mek) : null;
            if (data != null && data.Length >= 4)
                tons = BitConverter.ToInt32(data, 0);
            list.Add(new Chassis { Name = stem, Prefix = prefix, BwdChassis = name, Tonnage = tons });
        }
        return list.ToArray();
    }
}
