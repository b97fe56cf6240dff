/// <summary>
/// A mech's build as the mech lab sees it. Masses are in hundredths of a tonne. The derived
/// figures (ratings, masses, speeds, free mass) are MercsMechLab's to fill.
/// </summary>
public sealed class MercsVariant
{
    /// <summary>One location's armour and internal structure. A class, so the lab can trim the
    /// points of the location it holds.</summary>
    public sealed class Location
    {
        public int Front;
        /// <summary>Negative for a location without rear armour.</summary>
        public int Rear;
        public int Internal;
    }

    public const int Locations = 8;
    public const int Slots = 12;
    public const int MaxWeapons = 14;
    public const int MaxAmmo = 25;

    public string VariantName = "";
    public string Title = "";

    /// <summary>The rating, plus 10000 for an XL engine.</summary>
    public int Engine;
    public int EngineRating, EngineMass, XlSlots, MassLessEngine;
    public int MaxMass;
    public int WalkingSpeed, RunningSpeed;
    public int JumpJets, JumpJetUnitMass, JumpJetMass;
    public int WeaponMass;
    /// <summary>1 when fitted.</summary>
    public int FerroFibrous, EndoSteel;
    public int ArmorMass, AmmoMass, GyroMass, CockpitMass, InternalMass;
    public int UsedMass, FreeMass;
    /// <summary>The heat sinks beyond the ten that come with any mech.</summary>
    public int HeatSinkMass;
    public int EquipmentMass;
    public int ExternalHeatSinks;
    public int ArmorFactor, ArmorAllocated;

    /// <summary>Weapon codes, type times 100 plus a running number; -1 is an empty mount.</summary>
    public int[] Weapons = Empty(MaxWeapons);
    /// <summary>Each ammo bin's weapon type times 100; -1 is an empty bin.</summary>
    public int[] Ammo = Empty(MaxAmmo);
    /// <summary>Item codes by location and slot; -1 unset, 0 empty.</summary>
    public int[,] Criticals = new int[Locations, Slots];
    public Location[] Armor = new Location[Locations];

    public MercsVariant()
    {
        for (int i = 0; i < Locations; i++)
        {
            Armor[i] = new Location();
            for (int j = 0; j < Slots; j++) Criticals[i, j] = -1;
        }
    }

    public MercsVariant Copy()
    {
        var copy = (MercsVariant)MemberwiseClone();
        copy.Weapons = (int[])Weapons.Clone();
        copy.Ammo = (int[])Ammo.Clone();
        copy.Criticals = (int[,])Criticals.Clone();
        copy.Armor = new Location[Locations];
        for (int i = 0; i < Locations; i++)
            copy.Armor[i] = new Location { Front = Armor[i].Front, Rear = Armor[i].Rear, Internal = Armor[i].Internal };
        return copy;
    }

    static int[] Empty(int length)
    {
        var a = new int[length];
        for (int i = 0; i < length; i++) a[i] = -1;
        return a;
    }
}
