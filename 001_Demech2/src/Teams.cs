/*
 * Answers team, side and leader queries against a World passed in by the caller, and adds or
 * removes player-owned nav points. Out-of-range lookups fall back to fixed values: side 2, leader
 * -1, formation 0 or an empty member list. SetTeamFormation copies a formation's offsets,
 * SetTeamLeader shifts those offsets so the leader's slot becomes the origin, AssignTeamSlots
 * numbers members into slots, and GetTeamSlotPosition turns a slot into world coordinates around
 * the leader's current pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    /// <summary>Team enumeration queries over an explicit world instance.</summary>
    public static class Teams
    {
        /// <summary>Member indices of <c>TeamMembers(team)</c>.</summary>
        public static IReadOnlyList<int> TeamMembers(World p_world, int p_team)
        {
            // Returns the team's live member list rather than a copy, so later changes to the team
            // show through; an out-of-range team gets a shared empty array.
            return p_team >= 0 && p_team < World.c_maxTeams ? p_world.m_teams[p_team].m_members : Array.Empty<int>();
        }

        /// <summary>Side id of <c>TeamSide(team)</c>.</summary>
        public static int TeamSide(World p_world, int p_team)
        {
            return (p_team >= 0 && p_team < World.c_maxTeams) ? p_world.m_teams[p_team].m_side : 2;
        }

        /// <summary>GetPlayerSide.</summary>
        public static int GetPlayerSide(World p_world, int p_index)
        {
            // The `is Team team` test also catches an empty team slot, which gets side 2 just as
            // an out-of-range player index does.
            return (p_index >= 0 && p_index < p_world.m_players.Count &&
                    p_world.m_teams[p_world.m_players[p_index].m_team] is Team team) ?
                team.m_side : 2;
        }

        /// <summary><c>OnSameSide</c>: exactly <c>GetPlayerSide(b) == GetPlayerSide(a)</c>.</summary>
        public static bool OnSameSide(World p_world, int p_a, int p_b)
        {
            // Two players whose lookups both fail each get side 2, so they count as being on the
            // same side.
            return GetPlayerSide(p_world, p_b) == GetPlayerSide(p_world, p_a);
        }

        /// <summary>GetTeamLeader.</summary>
        public static int GetTeamLeader(World p_world, int p_team)
        {
            return (p_team >= 0 && p_team < World.c_maxTeams) ? p_world.m_teams[p_team].m_leader : -1;
        }

        /// <summary>ThingTeam — affiliation→team scan.</summary>
        public static int ThingTeam(World p_world, int p_index)
        {
            if (p_index < 0 || p_index >= p_world.m_gameThings.Count) return -1;
            int affiliation = p_world.m_gameThings[p_index].m_affiliation;
            if (affiliation < 0) return -1;
            // Scans the 16 team slots in order, skips empty ones, and returns the first team whose
            // affiliation matches; a later team with the same affiliation is never returned.
            for (int team = 0; team < World.c_maxTeams; team++)
                if (p_world.m_teams[team] is { } t && t.m_affiliation == affiliation) return team;
            return -1;
        }

        /// <summary>GetThingSide.</summary>
        public static int GetThingSide(World p_world, int p_index)
        {
            if (p_index < 0 || p_index >= p_world.m_gameThings.Count) return 2;
            int affiliation = p_world.m_gameThings[p_index].m_affiliation;
            // A negative affiliation means none and gives side 2; an affiliation beyond the
            // star-side table gives side 0 instead of failing.
            return affiliation >= 0 ? (affiliation < p_world.m_starSides.Length ? p_world.m_starSides[affiliation] : 0) : 2;
        }

        /// <summary>SetTeamLeader — choose member as leader, re-anchor slots.</summary>
        public static bool SetTeamLeader(World p_world, int p_team, int p_player)
        {
            if (p_player == -1) { p_world.m_teams[p_team].m_leader = -1; return false; }
            if (p_player >= p_world.m_players.Count || p_team >= World.c_maxTeams) return false;
            Team team = p_world.m_teams[p_team];
            team.m_leader = p_player;
            int slot = p_world.m_players[p_player].m_slot;
            // Shifts every slot offset by the new leader's own offset so that the leader's slot
            // lands at (0,0); for example, x offsets 0, 10, 20 with the leader in slot 1 become
            // -10, 0, 10. A slot outside 0..7 leaves the offsets unchanged.
            int originX = slot is >= 0 and < 8 ? team.m_x[slot] : 0;
            int originZ = slot is >= 0 and < 8 ? team.m_z[slot] : 0;
            for (int i = 0; i < 8; i++)
            {
                team.m_x[i] -= originX;
                team.m_z[i] -= originZ;
            }
            return true;
        }

        /// <summary>GetTeamSlotPosition — the player's slot relative to the team leader's pose.</summary>
        public static bool GetTeamSlotPosition(World p_world, int p_player, out int p_x, out int p_z, out int p_heading)
        {
            List<Player> players = p_world.m_players;
            p_x = p_z = p_heading = 0;
            if (p_player < 0 || p_player >= players.Count) return false;
            int teamIndex = players[p_player].m_team;
            Team team = p_world.m_teams[teamIndex];
            int leader = team.m_leader;
            if (leader < 0 || leader >= players.Count) return false;
            Mech leaderMech = players[leader].m_mech;
            Vector3Int leaderPosition = leaderMech != null ? leaderMech.ObjectPosition : players[leader].m_position;
            int leaderHeading = leaderMech != null ? leaderMech.HeadingFixed : players[leader].m_heading;
            if (leader != p_player)
            {
                int slot = players[p_player].m_slot;
                if (slot is < 0 or >= 8) slot = 0;
                long sinHeading = Fixed.Sin(leaderHeading);
                long cosHeading = Fixed.Cos(leaderHeading);
                long offsetX = team.m_x[slot];
                long offsetZ = team.m_z[slot];
                // Rotates the slot offset by the leader's heading and adds the leader position,
                // which is shifted left 16 bits to match the scale of the sine and cosine
                // products; the sum is then divided by 65536. With cosine 65536 and sine 0, offset
                // (100, 50) around a leader at (1000, 2000) gives (1100, 2050).
                p_x = (int)((((long)leaderPosition.x << 16) + offsetX * cosHeading + offsetZ * sinHeading) / 65536L);
                p_z = (int)((((long)leaderPosition.z << 16) - offsetX * sinHeading + offsetZ * cosHeading) / 65536L);
                // A follower's heading is the slot's stored heading as it stands; it is not added
                // to the leader's heading.
                p_heading = team.m_heading[slot];
            }
            else
            {
                p_x = leaderPosition.x;
                p_z = leaderPosition.z;
                p_heading = leaderHeading;
            }
            return true;
        }

        /// <summary>AssignTeamSlots — leader→slot 0, the rest from 1 in member order.</summary>
        public static bool AssignTeamSlots(World p_world, int p_team)
        {
            Team team = p_world.m_teams[p_team];
            int leader = GetTeamLeader(p_world, p_team);
            if (leader == -1)
            {
                // A leader chosen here is used only for this numbering and is not stored in the
                // team.
                leader = StarOrders.ChooseTeamLeader(p_team);
                if (leader == -1) return false;
            }
            int slot = 1;
            foreach (int memberIndex in team.m_members)
            {
                Player player = p_world.m_players[memberIndex];
                Mech mech = player.m_mech;
                // Only members whose mech type is 1 and whose flags have neither bit 2 nor bit 4
                // set get a slot; all other members keep their previous slot. With members 4, 7
                // and 9 and leader 7, member 4 gets slot 1, member 7 gets slot 0 and member 9 gets
                // slot 2. Slots above 7 are possible, and GetTeamSlotPosition treats them as slot
                // 0.
                if ((mech != null ? mech.m_type : 0) == 1 && (player.m_flags & 6) == 0)
                {
                    if (player.m_index == leader) player.m_slot = 0;
                    else player.m_slot = slot++;
                }
            }
            return true;
        }

        /// <summary>GetTeamFormation.</summary>
        public static int GetTeamFormation(World p_world, int p_team)
        {
            return p_team >= 0 && p_team < World.c_maxTeams ? p_world.m_teams[p_team].m_formation : 0;
        }

        /// <summary>SetTeamFormation — copy slot vectors from the database; announced for the local star.</summary>
        public static void SetTeamFormation(World p_world, int p_team, int p_formation)
        {
            // A formation id of 32 or more is ignored entirely, but a negative id passes this
            // check and clears the offsets below.
            if (p_team >= World.c_maxTeams || p_formation >= 32) return;
            if (p_team == p_world.m_localStar) StarOrders.SayFormation(p_formation);
            p_world.m_teams[p_team].m_formation = p_formation;
            if (p_formation >= 0 && p_formation < p_world.m_formations.Count)
            {
                Formation formation = p_world.m_formations[p_formation];
                Array.Copy(formation.m_x, p_world.m_teams[p_team].m_x, 8);
                Array.Copy(formation.m_z, p_world.m_teams[p_team].m_z, 8);
                Array.Copy(formation.m_heading, p_world.m_teams[p_team].m_heading, 8);
            }
            else
            {
                // With no matching formation entry, all eight offsets and headings reset to zero,
                // so every slot sits at the leader's position.
                Array.Clear(p_world.m_teams[p_team].m_x, 0, 8);
                Array.Clear(p_world.m_teams[p_team].m_z, 0, 8);
                Array.Clear(p_world.m_teams[p_team].m_heading, 0, 8);
            }
        }

        /// <summary>AddNavPoint — owned (^player), radius 3000.</summary>
        public static int AddNavPoint(World p_world, int p_owner, int p_x, int p_y, int p_z)
        {
            List<NavPoint> navs = p_world.m_navs;
            // Returns -1 once 128 nav points exist; otherwise it returns the new point's index in
            // the list.
            if (navs.Count >= World.c_maxNavs) return -1;
            // The owner is stored with 0x0200 ORed in and the flags include bit 1; RemoveNavPoint
            // checks both, so only a point added this way for the same owner can be removed.
            NavPoint nav = new NavPoint
            {
                m_name = "!",
                m_position = new Vector3Int(p_x, p_y, p_z),
                m_used = 1,
                m_flags = 1 | 0x0400,
                m_owner = p_owner | 0x0200,
                m_team = p_owner >= 0 && p_owner < p_world.m_players.Count ? p_world.m_players[p_owner].m_team : 0,
                m_radius = 3000,
            };
            navs.Add(nav);
            return navs.Count - 1;
        }

        /// <summary>
        /// RemoveNavPoint: owner match → compact + shift mech nav ids; returns remaining count or -1.
        /// </summary>
        public static int RemoveNavPoint(World p_world, int p_owner, int p_nav)
        {
            List<NavPoint> navs = p_world.m_navs;
            // The nav id must carry bit 0x0100 and holds the list index in its low eight bits, so
            // 0x0103 names index 3; the index returned by AddNavPoint does not include that bit.
            if ((p_nav & 0x0100) == 0) return -1;
            int index = p_nav & 0x00FF;
            if (index >= navs.Count) return -1;
            if ((navs[index].m_flags & 1) == 0 || navs[index].m_owner != (p_owner | 0x0200)) return -1;
            // RemoveAt moves every later nav down one index, so each player's mech gets the
            // removed index to renumber its stored nav ids, along with a flag that is true for
            // every player except the local one.
            navs.RemoveAt(index);
            foreach (Player player in p_world.m_players)
                player.m_mech?.ShiftNavIds(index, player.m_index != SimMain.g_localPlayerId);
            return navs.Count;
        }
    }
}
