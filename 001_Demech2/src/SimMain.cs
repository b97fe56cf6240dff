/*
 * Holds the match-wide state of the simulation. That covers the world, the terrain, mechs indexed
 * by player, the local player, aim, damage credit and the set of session pilots. Other code reads
 * mechs and players through index-checked lookups that return null or Neutral when the world or
 * entry is missing. Side and team questions follow the local sides from Teams, except under
 * Host.Net net rules, where they compare the viewer's and target's teams. End clears the world,
 * mechs, pilots and aim so the next match starts empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    //match-scoped simulation state
    public static class SimMain
    {
        public static TerrainHeight g_terrain;
        public static int g_localPlayerId = 0;
        public static World g_world;
        public static DifficultyCfg g_difficulty = new DifficultyCfg();
        /// <summary>
        /// Shooter credited when a game thing is killed. -1 gives no credit.
        /// </summary>
        public static int g_lastHitShooter = -1;
        public static bool g_mechPoweredUp;
        public static Shape g_aimedShape;
        public static bool g_autoEject;
        public static bool g_localMechDestroyed;
        public static bool g_ejectStarted;
        public static bool g_hitFadePending;
        public static int g_hitFadeCount;
        public static bool g_criticalHeatWarned;
        public static int g_criticalHeatWarningTime;
        /// <summary>
        /// Tells "no pilot set given" apart from "an empty set given". Until SetPilots runs, pilot
        /// checks fall back to the local player.
        /// </summary>
        static bool s_pilotsSet;
        static readonly HashSet<int> s_pilots = new HashSet<int>(); //session pilots; empty until the net match sets them

        public static readonly List<Mech> g_mechs = new List<Mech>();
        public static void End()
        {
            // g_world becomes null, so the lookups that depend on it return null or Neutral until
            // a new world is set.
            g_world = null;
            g_localPlayerId = 0;
            s_pilots.Clear();
            s_pilotsSet = false;
            g_mechs.Clear();
            g_aimedShape = null;
        }
        public static void AddMech(Mech p_mech)
        {
            // The list is padded with nulls so a mech sits at its player index. Gaps return null
            // from MechOf.
            int index = p_mech.m_player.m_index;
            while (g_mechs.Count <= index)
            {
                g_mechs.Add(null);
            }
            g_mechs[index] = p_mech;
        }

        public static int PlayerCount { get { return g_world != null ? g_world.m_players.Count : 0; } }

        public static Mech MechOf(int p_index)
        {
            return p_index >= 0 && p_index < g_mechs.Count ? g_mechs[p_index] : null;
        }
        public static Mech LocalMech { get { return MechOf(g_localPlayerId); } }
        public static Player PlayerOf(int p_index)
        {
            return g_world != null && p_index >= 0 && p_index < g_world.m_players.Count
                ? g_world.m_players[p_index] : null;
        }
        public static int PlayerSide(int p_index)
        {
            if (g_world == null)
            {
                return (int)TerrainSide.Neutral;
            }
            return Teams.GetPlayerSide(g_world, p_index);
        }
        public static int ThingSide(int p_index)
        {
            if (g_world == null)
            {
                return (int)TerrainSide.Neutral;
            }
            return Teams.GetThingSide(g_world, p_index);
        }

        //Session pilots.
        public static void SetPilots(IEnumerable<int> p_players)
        {
            // Negative ids are dropped, and an empty input still counts as set, which makes
            // IsPilot false for everyone.
            s_pilots.Clear();
            foreach (int id in p_players)
            {
                if (id >= 0)
                {
                    s_pilots.Add(id);
                }
            }
            s_pilotsSet = true;
        }

        public static bool IsPilot(int p_index)
        {
            // Parsed as (p_index < 0 || s_pilotsSet) ? Contains : local-player test. A negative
            // index goes to Contains, which is always false because SetPilots never stores
            // negatives.
            return p_index < 0 || s_pilotsSet
                ? s_pilots.Contains(p_index) : p_index == g_localPlayerId;
        }

        /// <summary>
        /// Once pilots are set, the count decides. Before that, a player must exist at the local
        /// id.
        /// </summary>
        public static bool HasPilot { get { return s_pilotsSet ? s_pilots.Count > 0 : PlayerOf(g_localPlayerId) != null; } }

        //Lowest pilot id in net matches, else the local player.
        public static int UserId
        {
            get
            {
                if (!Host.Net.NetRules || !s_pilotsSet)
                {
                    return g_localPlayerId;
                }
                // With net rules and an empty pilot set, -1 is returned.
                int pilot = -1;
                foreach (int id in s_pilots)
                {
                    if (pilot < 0 || id < pilot)
                    {
                        pilot = id;
                    }
                }
                return pilot;
            }
        }

        //Whether any pilot plays on the team.
        public static bool IsPilotStar(int p_team)
        {
            if (g_world == null)
            {
                return false;
            }
            // Without a pilot set, only the local player's team counts.
            if (!s_pilotsSet)
            {
                Player pilot = PlayerOf(g_localPlayerId);
                return pilot != null && pilot.m_team == p_team;
            }
            foreach (int id in s_pilots)
            {
                Player player = PlayerOf(id);
                if (player != null && player.m_team == p_team)
                {
                    return true;
                }
            }
            return false;
        }

        //per-player Team classification
        public static int SideOf(int p_viewer, int p_index)
        {
            if (g_world == null)
            {
                return (int)TerrainSide.Neutral;
            }
            int side = Teams.GetPlayerSide(g_world, p_index);
            // Without net rules, Teams' side is returned as is. Neutral always stays Neutral.
            if (!Host.Net.NetRules || side == (int)TerrainSide.Neutral)
            {
                return side;
            }
            Player viewer = PlayerOf(p_viewer);
            Player player = PlayerOf(p_index);
            if (viewer == null || player == null)
            {
                // Under net rules, a missing viewer or player is treated as Neutral.
                return (int)TerrainSide.Neutral;
            }
            return viewer.m_team != player.m_team ? (int)TerrainSide.Enemy : (int)TerrainSide.Friendly;
        }

        public static bool SameSide(int p_a, int p_b, int p_sideA)
        {
            // Without net rules, p_a is not used and p_b's side is compared with p_sideA.
            if (!Host.Net.NetRules)
            {
                return PlayerSide(p_b) == p_sideA;
            }
            Player a = PlayerOf(p_a);
            Player b = PlayerOf(p_b);
            return a != null && b != null && a.m_team == b.m_team;
        }

        //chunk side per viewer: own-team owners are friendly.
        public static int ThingSideOf(int p_viewer, int p_index)
        {
            if (g_world == null)
            {
                return (int)TerrainSide.Neutral;
            }
            if (!Host.Net.NetRules)
            {
                return Teams.GetThingSide(g_world, p_index);
            }
            Player viewer = PlayerOf(p_viewer);
            int team = Teams.ThingTeam(g_world, p_index);
            // A negative team (the thing has no owning team) is Neutral for every viewer.
            if (team < 0 || viewer == null)
            {
                return (int)TerrainSide.Neutral;
            }
            return team != viewer.m_team ? (int)TerrainSide.Enemy : (int)TerrainSide.Friendly;
        }

        /// <summary>
        /// True when any pilot's mech has feet-to-torso active.
        /// </summary>
        public static bool AnyFeetToTorso { get { foreach (Mech mech in g_mechs) if (mech != null && mech.FeetToTorsoActive && mech.IsPilot) return true; return false; } }

        //Clear any mech's aim that rests on a removed shape.
        public static void ForgetAimed(int p_kind, int p_owner)
        {
            // The check matches both the kind bit and the owner index, so an aim at another shape
            // of the same owner but a different kind is kept.
            foreach (Mech mech in g_mechs)
            {
                Shape aimed = mech != null ? mech.m_aimedShape : null;
                if (aimed != null && (aimed.Kind & p_kind) != 0 && aimed.Owner == p_owner)
                {
                    mech.m_aimedShape = null;
                }
            }
        }
    }
}
