/// <summary>
/// What the unit's things are worth.
/// </summary>
public static class MercsValue
{
    /// <summary>The chassis' price and the price of every weapon mounted.</summary>
    public static int Mech(MercsMech mech)
    {
        int chassis = MercsData.FindChassis(mech.Chassis);
        int value = chassis >= 0 ? MercsData.Chassis[chassis].Price : 0;
        foreach (int code in mech.Variant.Weapons)
        {
            int type = code / 100;
            if (code != -1 && type < MercsData.Weapons.Length) value += MercsData.Weapons[type].Price;
        }
        return value;
    }

    /// <summary>A unit left without a mech and without money can't go on.</summary>
    public static bool CanContinue(MercsGame game) => game.Mechs.Count > 0 || game.Funds > 0;
}
