/// <summary>
/// Item codes as a mech's critical slots hold them: a weapon is its type times 100 plus a
/// running number, equipment runs from 7000 up in steps of 50 a kind. New items are priced
/// from the tables.
/// </summary>
public static class MercsItems
{
    const int EquipmentBase = 7000;
    const int EquipmentStep = 50;

    public static int KindOf(int code) => code >= EquipmentBase ? MercsItem.Equipment : MercsItem.Weapon;

    /// <summary>The weapon type or equipment kind a code stands for.</summary>
    public static int IdOf(int kind, int code) =>
        kind == MercsItem.Equipment ? (code - EquipmentBase) / EquipmentStep : code / 100;

    /// <summary>A new item of that id and kind at the table price; an id the tables lack is
    /// priced 0.</summary>
    public static MercsItem Make(int id, int kind)
    {
        int price = 0;
        if (kind == MercsItem.Equipment)
        {
            if (id >= 0 && id < MercsEquipment.Kinds.Length) price = MercsEquipment.Kinds[id].Price;
        }
        else if (id >= 0 && id < MercsData.Weapons.Length)
            price = kind == MercsItem.Ammo ? MercsData.Weapons[id].AmmoPrice : MercsData.Weapons[id].Price;
        return new MercsItem { Id = id, Kind = kind, Price = price };
    }
}
