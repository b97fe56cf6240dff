/// <summary>The hit effects by weapon: a PPC's hit throws arcs; other weapons' hits show only
/// their explosion.</summary>
public static class ImpactFxs
{
    private static readonly ImpactFx s_ppc = new ImpactFx();

    /// <summary>The weapon's hit effect, or null.</summary>
    public static ImpactFx For(int p_weapon)
    {
        return WeaponFx.IsPpc(p_weapon) ? s_ppc : null;
    }
}
