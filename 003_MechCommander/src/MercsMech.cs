/// <summary>
/// A mech of the unit, or one loaded for the instant action screen and the mech lab.
/// </summary>
public sealed class MercsMech
{
    /// <summary>Drawn from MercsMechs.NextId.</summary>
    public int Id;
    /// <summary>The Id of the pilot in it, -1 for none.</summary>
    public int Pilot = -1;
    /// <summary>0 for a Clan design, whose parts the unit can't get (the chassis' Type).</summary>
    public int Repairable = 1;
    /// <summary>The chassis' three letters, which also name its picture ("a" + Chassis).</summary>
    public string Chassis = "";
    /// <summary>The variant's .mek name.</summary>
    public string File = "";
    /// <summary>Each location's flags word: damage scales in the low byte.</summary>
    public ushort[] LocationFlags = new ushort[MercsVariant.Locations];
    public MercsVariant Variant = new MercsVariant();

    public MercsMech Copy()
    {
        var copy = (MercsMech)MemberwiseClone();
        copy.LocationFlags = (ushort[])LocationFlags.Clone();
        copy.Variant = Variant.Copy();
        return copy;
    }
}
