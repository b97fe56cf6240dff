/// <summary>The slot types of a saved car's slot table; Weapon to WeaponMedium are the weapon slots.</summary>
public enum NitroSlotType
{
    Engine = 2,
    Suspension = 3,
    Brake = 4,
    Wheel = 5,
    Weapon = 7,
    Dropper = 8,
    Mortar = 9,
    Spitter = 10,
    WeaponMedium = 11,
    Special = 12,
}
