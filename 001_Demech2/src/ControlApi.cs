using UnityEngine;

namespace Demech2
{
    /// <summary>A playing speech voice.</summary>
    public interface ISpeechVoice
    {
        bool IsPlaying { get; }
        void Stop();
    }

    /// <summary>
    /// Network rule callbacks for damage, firing, rewinding and mission results.
    /// </summary>
    public interface INetRules
    {
        /// <summary>
        /// NetRules switches networked rules on; the damage, firing and rewind callbacks apply only
        /// when they are active.
        /// </summary>
        bool NetRules { get; }
        bool Active { get; }
        bool FollowsHost { get; }
        bool DamagesHere { get; }   // GameMap::Damagable()
        bool SpawnProtected(Mech p_mech);
        /// <summary>
        /// Starts a damage batch; MechDamaged calls go between this and EndDamage.
        /// </summary>
        bool BeginDamage();
        void MechDamaged(Mech p_victim, int p_attacker, int p_damage, int p_section);
        void EndDamage();
        bool FiresByEvent(Mech p_mech);
        /// <summary>
        /// p_age defaults to 0, meaning a shot fired this tick.
        /// </summary>
        void Fired(Mech p_mech, int p_slot, int p_target, int p_targetKind, int p_age = 0);
        /// <summary>
        /// Rewinds mechs by p_ticksAgo ticks for the shooter's hit test; RestoreMechs must undo
        /// this afterwards.
        /// </summary>
        bool RewindMechs(int p_ticksAgo, int p_shooter);
        void RestoreMechs();
        void Heated(Mech p_victim, int p_heat);
        void ThingDamaged(int p_owner, int p_thing, int p_kind, int p_damage, FixVec p_at);
        bool FreeForAll { get; }
        void SendSuccessMsg();
        int PlayerOfNetTarget(int p_netId);      // GameMap::PlayerOfNetId
        /// <summary>
        /// Jams the victim's lock for p_ticks ticks.
        /// </summary>
        void LockJam(Mech p_victim, int p_ticks);
    }

    /// <summary>Segment tests against the scene.</summary>
    public interface ISegmentTestHost
    {
        bool UseOverride { get; }
        /// <summary>
        /// p_exclude names the shape to skip; p_scenery includes scenery in the test.
        /// </summary>
        bool TestSegment(ref CollisionRay p_ray, out Shape p_hit, int p_exclude, bool p_scenery);
    }

    /// <summary>Ambient sound lookup and emitter creation.</summary>
    public interface IAmbientSoundHost
    {
        int FindSound(string p_name);                                        // named registry lookup
        /// <summary>
        /// p_range sets how far the emitter can be heard.
        /// </summary>
        IAmbientSample CreateSample(Transform p_obj, int p_id, int p_range);
    }

    /// <summary>An ambient sound emitter attached to a scene object.</summary>
    public interface IAmbientSample
    {
        /// <summary>
        /// Emitters can die independently; check IsAlive before calling Play.
        /// </summary>
        bool IsAlive { get; }
        void Play(bool p_start);
        void Destroy();
    }

    /// <summary>Sound playback requested by motion scripts.</summary>
    public interface IMotionSoundHost
    {
        void PlaySoundAt(int p_sound);
    }
}
