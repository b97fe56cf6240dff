/// <summary>Which edition and options a mission runs under.</summary>
public interface IVariant
{
    bool IsTitanium { get; }
    bool IsBattlePack { get; }
    bool IsMercenaries { get; }
    bool IsGhostBearsLegacy { get; }
    bool CockpitTitanium { get; }
    bool MoonBunnyEdition { get; }
    bool MoonBunnyActive { get; }
    bool AutoWeaponGroups { get; }
    int ClanWeaponCount { get; }
    /// <summary>The local table index of a weapon type of the full table; -1 when unknown.</summary>
    int LocalWeaponType(int p_type);
    bool IsInnerSphere(string p_chassis);
}
