/*
 * Declares the host services that the world simulation calls to record statistics, set the mission
 * outcome, load mech configurations, query and destroy things by index, and handle soccer-ball
 * interactions. Counting calls take indices and flags rather than objects, and ThingPosition,
 * ThingObject and ThingShape share one thing index.
 */
using UnityEngine;

namespace Demech2
{
    /// <summary>World statistics, mission outcome, things and soccer services owned by the host.</summary>
    public interface IWorldHost
    {
        void CountShotFired(bool p_local, bool p_star);
        void CountHit(int p_victim);
        void CountKill(int p_killer, int p_victim);
        void CountThingKill(int p_shooter, int p_side);
        void SetOutcome(int p_outcome);
        void CountKillBySide(bool p_direct, bool p_mech, int p_side);
        void CountWingmanLost(bool p_ejected);
        int[,] CareerKills { get; }
        int CareerWinner { set; }
        int KillCount { get; set; }
        MechConfig LoadMechConfig(Player p_player, bool p_local, int p_side, int p_temperature);
        bool PowerLocked { get; }
        int Temperature { get; }
        int JumpJetDrag { get; }
        int SlideSlope { get; }
        bool HostileAtmosphere { get; }
        Vector3Int ThingPosition(int p_index);
        Transform ThingObject(int p_index);
        Shape ThingShape(int p_index);
        bool ThingStanding(int p_index, out Vector3Int p_at);
        void DestroyThingObject(int p_index);
        bool IsTunnelDoor(int p_index);
        bool MissionResolvable { get; }
        void ResolveMission();
        bool InertDiagEnabled { get; }
        void DebugDumpMechs(string p_when);
        bool SquadEventSpeech(int p_event, int p_slot);
        bool SoccerActive { get; }
        /// <summary>
        /// Returns a bool together with two FixVec out parameters, which C# requires every
        /// implementation to assign even when the result is false.
        /// </summary>
        bool ShotHitsBall(Shot p_shot, FixVec p_from, FixVec p_to, out FixVec p_at, out FixVec p_back);
        void SplashBall(FixVec p_at, long p_radius, int p_rate);
        bool HiddenShutDown(Player p_player);
    }
}
