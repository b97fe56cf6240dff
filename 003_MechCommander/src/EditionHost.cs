/// <summary>
/// The edition seam the Edition* rules ask, as Demech2.Host is the simulation's. SimHooks sets
/// it once at startup.
/// </summary>
public static class EditionHost
{
    public static IVariant Variant;
}
