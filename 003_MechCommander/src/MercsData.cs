using System;
using UnityEngine;

/// <summary>
/// The Mercenaries tables: chassis, weapons, engines, hireable pilots, the factory's mechs,
/// the dealer's opening stock, the planets random missions are fought on and a new career's
/// contracts. They are read
/// once from Tables/Mercs.json beside the other mission tables.
/// </summary>
public static class MercsData
{
    [Serializable]
    public sealed class ChassisRow
    {
        /// <summary>The three letters its variants start with, e.g. "abc" for "abc00std".</summary>
        public string Code = "";
        public string Name = "";
        /// <summary>The chassis' own .bwd, named in a star's GPS.</summary>
        public string Bwd = "";
        public int Tons;
        /// <summary>0 for a Clan design, 1 for an Inner Sphere one (a mech's Repairable).</summary>
        public int Type;
        public int Price;
    }

    [Serializable]
    public sealed class WeaponRow
    {
        public string Name = "";
        /// <summary>In hundredths of a tonne.</summary>
        public int Mass;
        public int Criticals;
        public int Price;
        /// <summary>A ton of its ammo; 0 for a weapon that takes none.</summary>
        public int AmmoPrice;
    }

    [Serializable]
    public sealed class EngineRow
    {
        public int Rating;
        /// <summary>In hundredths of a tonne.</summary>
        public int Weight;
    }

    [Serializable]
    public sealed class PilotRow
    {
        public string Name = "";
        public int[] Skills = new int[0];
    }

    [Serializable]
    public sealed class StockRow
    {
        public int Id;
        public int Kind;
        public int Count;
    }

    [Serializable]
    public sealed class PlanetRow
    {
        public string Name = "";
        /// <summary>The scenario .bwd a mission on it includes for its ground.</summary>
        public string Scenario = "";
    }

    [Serializable]
    sealed class TableFile
    {
        public ChassisRow[] Chassis = new ChassisRow[0];
        public WeaponRow[] Weapons = new WeaponRow[0];
        public EngineRow[] Engines = new EngineRow[0];
        public PilotRow[] Pilots = new PilotRow[0];
        public string[] FactoryMechs = new string[0];
        public StockRow[] DealerStock = new StockRow[0];
        public PlanetRow[] Planets = new PlanetRow[0];
        public string[] Contracts = new string[0];
    }

    static TableFile s_table;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => s_table = null;

    static TableFile Table => s_table ?? (s_table = Demech2.SimTables.Load<TableFile>("Mercs"));

    /// <summary>By index, the index a drop point or a star mech holds.</summary>
    public static ChassisRow[] Chassis => Table.Chassis;
    /// <summary>By weapon type.</summary>
    public static WeaponRow[] Weapons => Table.Weapons;
    public static EngineRow[] Engines => Table.Engines;
    public static PilotRow[] Pilots => Table.Pilots;
    /// <summary>Variant stems.</summary>
    public static string[] FactoryMechs => Table.FactoryMechs;
    public static StockRow[] DealerStock => Table.DealerStock;
    public static PlanetRow[] Planets => Table.Planets;
    /// <summary>The contracts a new career is offered, by the names of their .bwd; RAN and a digit
    /// for one the generator rolls.</summary>
    public static string[] Contracts => Table.Contracts;

    /// <summary>The chassis a variant name starts with, -1 when none.</summary>
    public static int FindChassis(string variant)
    {
        if (variant == null || variant.Length < 3) return -1;
        string code = variant.Substring(0, 3);
        for (int i = 0; i < Chassis.Length; i++)
            if (string.Equals(Chassis[i].Code, code, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    public static PlanetRow FindPlanet(string name)
    {
        foreach (PlanetRow planet in Planets)
            if (string.Equals(planet.Name, name, StringComparison.OrdinalIgnoreCase))
                return planet;
        return null;
    }
}
