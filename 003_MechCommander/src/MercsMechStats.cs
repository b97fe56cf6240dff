/// <summary>
/// What the screens print about a mech.
/// </summary>
public static class MercsMechStats
{
    /// <summary>Its variant's name, else its .mek name.</summary>
    public static string Name(MercsMech mech) =>
        !string.IsNullOrEmpty(mech.Variant.VariantName) ? mech.Variant.VariantName : mech.File;
}
