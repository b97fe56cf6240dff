/// <summary>One mech of a star: its chassis index (-1 for none), variant and pilot.</summary>
public sealed class StarMech
{
    public readonly int Chassis;
    public readonly string Variant;
    public readonly string Pilot;

    public StarMech(int p_chassis, string p_variant, string p_pilot)
    {
        Chassis = p_chassis;
        Variant = p_variant ?? "";
        Pilot = p_pilot ?? "";
    }
}
