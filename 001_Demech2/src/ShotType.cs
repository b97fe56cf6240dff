namespace Demech2
{
    /// <summary>Shot object types (Shot.m_type).</summary>
    public enum ShotType
    {
        // Types 3 and 4 are the launched, spread-fanned missiles (EditionWeaponRules.LaunchesSpread).
        Missile = 3,
        Homing = 4,
        // Not fixed by the code: 11 is the one type the edition shot tables leave out.
        Thunderbolt = 11
    }
}
