/*
 * Holds per-mech values reached through X() in the weapon code, such as the lock-jam deadline, the
 * cached Inner Sphere answer and the first-shot-of-volley flag, alongside AI and avoidance
 * settings.
 */
using Demech2;

// Extra per-mech state kept alongside Mech.
public sealed class MechExt
{
    public bool m_narced;
    public int m_aiHeatLimit = 65;
    public int m_aiGroupMode;
    public int m_aiLockChance;
    public int m_gblAvoidRange = 15000;
    public Mech.ManeuverTable m_gblManeuvers;
    public bool m_gblGroupFire;
    public int m_mercsAvoidRange = 15000;
    public bool m_mercsLeadAim;
    public readonly PlayerTargetInfo m_routeInfo = new();
    public bool m_firstShotOfVolley;
    public int m_lockJamUntil;
    public bool? m_innerSphere;
    public bool m_fallSoundPlayed;
    public bool m_sensorsDamaged;
}
