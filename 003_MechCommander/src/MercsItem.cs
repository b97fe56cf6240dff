/// <summary>
/// One weapon, ammo ton or piece of equipment, owned or on the dealer's shelf. Several copies
/// of one Id are several items.
/// </summary>
public sealed class MercsItem
{
    public const int Weapon = 0;
    public const int Ammo = 1;
    public const int Equipment = 2;

    /// <summary>A weapon type (MercsData.Weapons), or an equipment kind (MercsEquipment.Kinds)
    /// for Kind 2.</summary>
    public int Id;
    public int Kind;
    /// <summary>The dealer pays this for it and sells it for 10% more; for ammo, per ton.</summary>
    public int Price;
    /// <summary>The word at offset 10 of the item record; a weapon going up for sale has it set to
    /// -1, which is also what a new item starts with.</summary>
    public int Field0A = -1;
}
