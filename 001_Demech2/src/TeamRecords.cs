using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    // The `World` composition root: player teams, nav points, star sides,
    // missions, objectives and the formation database.
    // The frame-loop counters (`Clock`/`g_deltaTime`) are split out to `Clock.cs`.

    /// <summary>A player / team record.</summary>
    public sealed class Team
    {
        /// <summary>
        /// Indices into the world's player list; AssignTeamSlots walks them in this order to number
        /// slots.
        /// </summary>
        public readonly List<int> m_members = new();
        public int m_side;
        public int m_affiliation;
        public int m_leader;
        public int m_formation;
        /// <summary>
        /// Per-slot formation offsets, eight slots; slot 0 is the leader, and SetTeamLeader shifts
        /// all of them so the leader's slot sits at the origin.
        /// </summary>
        public int[] m_x = new int[8];
        public int[] m_z = new int[8];
        /// <summary>
        /// Slot heading returned as-is by GetTeamSlotPosition, not rotated by the leader's heading.
        /// </summary>
        public int[] m_heading = new int[8];
    }
    /// <summary>One formation entry in the shared formation table.</summary>
    public sealed class Formation
    {
        public string m_name;
        /// <summary>
        /// Copied whole into a team by SetTeamFormation, so all three arrays must hold at least
        /// eight entries.
        /// </summary>
        public int[] m_x = new int[8];
        public int[] m_z = new int[8];
        public int[] m_heading = new int[8];
    }
    /// <summary>
    /// Mission script table, built from one mission section.
    /// </summary>
    public sealed class MissionTable
    {
        /// <summary>
        /// -1 marks an unset start or end time.
        /// </summary>
        public int m_startTime = -1;
        public int m_endTime = -1;
        public string m_successSound = "";
        public string m_failSound = "";
        public int m_timeLimit;
        public readonly List<MissionObjective> m_objectives = new();
        public int m_status;
        public object m_ext;
    }

    /// <summary>
    /// The root world state: positions, teams, navs, Star maps, objectives, formations.
    /// </summary>
    public sealed class World
    {
        public const int c_maxNavs = 128;
        public const int c_maxPlayers = 60;      // MAXPLAYERS
        public const int c_maxTeams = 16;        // MAXTEAMS

        public readonly List<NavPoint> m_navs = new();
        public readonly List<Player> m_players = new();
        public readonly List<GameThing> m_gameThings = new();
        /// <summary>
        /// Entries may be null; ThingTeam and GetPlayerSide test for that, but most other team
        /// queries index it directly.
        /// </summary>
        public readonly Team[] m_teams = new Team[c_maxTeams];
        /// <summary>Formation table.</summary>
        public readonly List<Formation> m_formations = new();
        /// <summary>Per-star side ownership.</summary>
        public readonly int[] m_starSides = new int[c_maxTeams];
        /// <summary>
        /// -1 means no local star, so SetTeamFormation announces nothing.
        /// </summary>
        public int m_localStar = -1;
        // Per-star mission records and current objective ids.
        public readonly MissionTable[] m_missions = new MissionTable[c_maxTeams];
        public readonly int[] m_currentObjective = new int[c_maxTeams];
        /// <summary>
        /// Fixed capacity of 48 objective flags, separate from the per-star arrays.
        /// </summary>
        public readonly bool[] m_objectiveAnnounced = new bool[48];
        public int m_objectiveCount;             // ObjectiveCount
        public bool m_missionResultAnnounced;
        public object m_ext;
    }
}
