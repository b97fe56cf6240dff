/*
 * Tracks each star's mission table and advances it once per update. UpdateObjectives turns the
 * clock into g_missionTime and evaluates every objective of every star in table order. It then
 * settles each mission from its mandatory objectives and picks the star's current objective. An
 * objective first passes its condition list, which refers to other objectives' states. It then
 * either checks its targets, encoded ints naming a player, thing or nav point, or acts on another
 * objective or mission. A Host layer is consulted first at many points and can override states,
 * proximity and announcements.
 */
using System;
using UnityEngine;
namespace Demech2
{
	public static class Objectives
	{
		// ---------------------------------------------------------------------
		// Mission tables and objectives: each star's mission holds a list of
		// objectives, evaluated on every update until the mission resolves.
		// ---------------------------------------------------------------------

		private const int c_maxStars = 16;
		/// <summary>
		/// Clock ticks divided by this give g_missionTime, so 362 ticks make time 2; every start
		/// time, end time and time limit here is in these units.
		/// </summary>
		private const int c_ticksPerSecond = 181;
		/// <summary>
		/// Each objective holds up to this many condition slots, and the first slot of kind
		/// c_condNone ends the list.
		/// </summary>
		private const int c_maxConditions = 8;
		/// <summary>
		/// Default proximity radius for player and thing targets, and for nav points whose own
		/// radius is zero or less; IsWithin compares it squared.
		/// </summary>
		private const int c_objectiveRadius = 20000;

		// Objective types.
		private const int c_objHomebase = 0;
		private const int c_objGetItem = 1;
		private const int c_objEnterArea = 2;
		private const int c_objDestroyEntity = 4;
		private const int c_objReachTarget = 8;
		private const int c_objLeaveArea = 16;
		private const int c_objDefend = 32;
		private const int c_objVisitSystem = 256;
		private const int c_objDestroyPlayer = 512;
		private const int c_objGetMechPart = 1024;
		private const int c_objGetAudioLog = 2048;
		private const int c_objProtectionBonus = 8192;
		private const int c_objSucceedMission = 0x10000;
		private const int c_objFailMission = 0x20000;
		private const int c_objToggleObjective = 0x40000;
		private const int c_objRenounce = 0x80000;
		private const int c_objInvokeScript = 0x100000;
		private const int c_objEnableMission = 0x200000;
		private const int c_objEnableObjective = 0x400000;
		/// <summary>
		/// Covers the upper 16 bits, which hold every type from c_objSucceedMission up; these event
		/// types act on other objectives or missions and are never picked as the current objective.
		/// </summary>
		private const int c_objEventTypeMask = unchecked((int)0xffff0000);

		// Objective states.
		private const int c_objInactive = 0;
		private const int c_objInProgress = 3;
		private const int c_objSuccessful = 5;
		private const int c_objFailed = 6;
		private const int c_objBetrayed = 8;
		/// <summary>
		/// Event objectives record firing with the plain success state and a failure with the
		/// failed state, so conditions test them like any other objective.
		/// </summary>
		private const int c_objEventOccurred = c_objSuccessful;
		private const int c_objEventFailed = c_objFailed;

		// Mission states.
		private const int c_missionInProgress = 0;
		private const int c_missionSuccessful = 2;
		private const int c_missionFailed = 3;
		private const int c_missionBetrayed = 4;
		private const int c_missionTimedOut = 4;

		// Condition kinds.
		private const int c_condNone = 0;
		/// <summary>
		/// As TestObjectiveCondition reads them, occurred matches a referenced objective that
		/// succeeded or failed, finished matches only success, and failed matches only failure.
		/// </summary>
		private const int c_condEventOccurred = 1;
		private const int c_condEventFinished = 2;
		private const int c_condEventFailed = 3;

		private const int c_objPriorityUnknown = 2;

		// Player, thing and nav point flags.
		private const int c_flagHostCarried = 2;
		private const int c_flagOnTeam = 4;
		/// <summary>
		/// Covers flag bits 2, 4 and 8; a target whose masked flags are non-zero no longer counts
		/// as inactive in the objective checks.
		/// </summary>
		private const int c_flagStateMask = 14;
		private const int c_flagReached = 32;
		private const int c_flagScripted = 8192;

		/// <summary>
		/// Shared time base, rewritten from the clock at the start of each UpdateObjectives and
		/// RestartStarMission call.
		/// </summary>
		public static int g_missionTime = 0;
		// Debug override: every mission still in progress resolves as won.
		public static bool g_forceMissionSuccess = false;

		// A star's mission table.
		public static MissionTable MissionOf(World p_world, int p_star)
		{
			// An out-of-range star gives null instead of an index error; ObjectiveState and
			// TargetObjectiveOf treat null as no mission.
			if (p_star < 0 || p_star >= c_maxStars) {
				return null;
			}
			return p_world.m_missions[p_star];
		}

		// Index of the star's current mission objective.
		public static int CurrentObjective(World p_world, int p_star)
		{
			if (p_star < 0 || p_star >= c_maxStars) {
				return -1;
			}
			return p_world.m_currentObjective[p_star];
		}

		public static MissionObjective CurrentObjectiveOf(World p_world, int p_star)
		{
			MissionTable table = MissionOf(p_world, p_star);
			int index = CurrentObjective(p_world, p_star);
			// Both -1 from CurrentObjective (no objective in play) and an index past the list give
			// null.
			if (table == null || index < 0 || index >= table.m_objectives.Count) {
				return null;
			}
			return table.m_objectives[index];
		}

		// The first target of a team's defend objective, else of its first objective.
		public static int GetTeamHomeTarget(World p_world, int p_team)
		{
			// The team number is used directly as the star index into the mission tables.
			MissionTable table = MissionOf(p_world, p_team);
			if (table == null || table.m_objectives.Count == 0) {
				return 0;
			}
			foreach (MissionObjective objective in table.m_objectives) {
				if (objective.m_type == c_objDefend) {
					// A defend objective wins over list order; otherwise the first objective's
					// first target is returned.
					return objective.m_targets[0];
				}
			}
			return table.m_objectives[0].m_targets[0];
		}

		// The low byte of a target is its index, the next byte its kind (player or
		// thing); returns the target's state flags.
		private static int GetObjectiveTargetState(World p_world, int p_target)
		{
			// For example, target 0x0403 names thing 3 and 0x0205 names player 5; an index past
			// the list, or any other kind byte, reads as state 0.
			int id = p_target & 0xff;
			switch (p_target & 0xff00) {
				case 0x200:
					return id < p_world.m_players.Count ? p_world.m_players[id].m_flags & c_flagStateMask : 0;
				case 0x400:
					return id < p_world.m_gameThings.Count ? p_world.m_gameThings[id].m_flags & c_flagStateMask : 0;
				default:
					return 0;
			}
		}

		// Whether the team has reached the target (player, thing or nav point).
		private static bool HasTeamReachedTarget(World p_world, int p_target, int p_team)
		{
			int id = p_target & 0xff;
			// Teams are tracked as bits in per-target masks; team 2 gives 0x4.
			int teamBit = 1 << p_team;
			switch (p_target & 0xff00) {
				case 0x200:
					if (id >= p_world.m_players.Count) {
						return false;
					}
					Mech mech = p_world.m_players[id].m_mech;
					// The reached flag must be set and the team's bit must be in the mech's
					// inspected-by mask, so a player without a mech never counts.
					return (p_world.m_players[id].m_flags & c_flagReached) != 0
						&& mech != null
						&& (teamBit & mech.m_inspectedBy) != 0;
				case 0x400:
					return id < p_world.m_gameThings.Count
						&& (p_world.m_gameThings[id].m_flags & c_flagReached) != 0
						&& (teamBit & p_world.m_gameThings[id].m_teamsReached) != 0;
				// Kind byte 0x100 is a nav point, a kind that GetObjectiveTargetState does not
				// read.
				case 0x100:
					return id < p_world.m_navs.Count
						&& (p_world.m_navs[id].m_flags & c_flagReached) != 0
						&& (teamBit & p_world.m_navs[id].m_teamsReached) != 0;
				default:
					return false;
			}
		}

		// Whether any member of a team that has a leader is within the radius of
		// the target (player, thing or nav point).
		private static bool IsTeamNearTarget(World p_world, int p_target, int p_team)
		{
			// When the host answers, its answer is final and no positions are checked.
			if (Host.Objectives.TeamNearTarget(p_target, p_team, out bool host)) {
				return host;
			}
			// A team without a leader (negative index) is never near anything.
			if (Teams.GetTeamLeader(p_world, p_team) < 0) {
				return false;
			}
			int id = p_target & 0xff;
			switch (p_target & 0xff00) {
				case 0x200: { // player
					if (id >= p_world.m_players.Count) {
						return false;
					}
					Vector3Int targetPosition = PositionOf(p_world, id);
					foreach (Player member in p_world.m_players) {
						// Members carrying c_flagHostCarried or c_flagOnTeam are skipped for
						// player targets only; thing and nav targets count every team member.
						if (member.m_team == p_team
							&& (member.m_flags & (c_flagHostCarried | c_flagOnTeam)) == 0
							&& IsWithin(PositionOf(p_world, member.m_index) - targetPosition, c_objectiveRadius)) {
							return true;
						}
					}
					return false;
				}
				case 0x400: // thing
					if (id >= p_world.m_gameThings.Count) {
						return false;
					}
					// A thing's position comes from the host world; the things list only bounds
					// the index.
					Vector3Int thingPosition = Host.World.ThingPosition(id);
					foreach (Player member in p_world.m_players) {
						if (member.m_team == p_team
							&& IsWithin(PositionOf(p_world, member.m_index) - thingPosition, c_objectiveRadius)) {
							return true;
						}
					}
					return false;
				case 0x100: { // nav point
					if (id >= p_world.m_navs.Count) {
						return false;
					}
					NavPoint nav = p_world.m_navs[id];
					int radius = nav.m_radius;
					// A radius of zero or less falls back to the default, so radius 0 tests
					// against 20000.
					if (radius <= 0) {
						radius = c_objectiveRadius;
					}
					foreach (Player member in p_world.m_players) {
						if (member.m_team == p_team
							&& IsWithin(PositionOf(p_world, member.m_index) - nav.m_position, radius)) {
							// A pilot touching a used nav point marks it reached for
							// the team and plays a sound for the local player.
							if (SimMain.IsPilot(member.m_index) && (member.m_flags & c_flagScripted) != 0
								&& (nav.m_flags & c_flagReached) == 0 && nav.m_used != 0) {
								nav.m_flags |= c_flagReached;
								nav.m_teamsReached |= 1 << p_team;
								if (member.m_index == SimMain.g_localPlayerId) {
									CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(231), 100, 64, 5, 80);
								}
							}
							// The member counts as near whether or not the nav point was marked.
							return true;
						}
					}
					return false;
				}
				default:
					return false;
			}
		}

		// The position an objective compares a player against.
		public static Vector3Int PositionOf(World p_world, int p_index)
		{
			// A player with a mech is measured from the mech's object position, otherwise from its
			// stored position.
			Mech mech = p_world.m_players[p_index].m_mech;
			return mech != null ? mech.ObjectPosition : p_world.m_players[p_index].m_position;
		}

		public static bool IsWithin(Vector3Int p_d, long p_radius)
		{
			// Each square is widened to long before adding, so large coordinates do not overflow
			// int; offset (3,4,0) with radius 5 gives 25 <= 25, inside.
			return (long)p_d.x * p_d.x + (long)p_d.y * p_d.y + (long)p_d.z * p_d.z <= p_radius * p_radius;
		}

		// Announce an objective's state change once, for the local star only.
		private static void AnnounceObjective(World p_world, int p_star, int p_objective, int p_state,
			MissionObjective p_entry = null)
		{
			// The announced array is indexed by objective number alone, not by star. Other stars,
			// out-of-range indices and repeats are skipped.
			if (p_star != p_world.m_localStar || p_objective < 0 || p_objective >= p_world.m_objectiveAnnounced.Length
				|| p_world.m_objectiveAnnounced[p_objective]) {
				return;
			}
			// Callers that already hold the objective pass it in; otherwise the host resolves the
			// slot.
			MissionObjective objective = p_entry ?? Host.Objectives.Slot(p_world, p_star, p_objective);
			// When the host does not take the announcement, success and failure play the
			// objective's own lines, and other states play nothing.
			if (!Host.Objectives.Announce(objective, p_state)) {
				if (p_state == c_objSuccessful) {
					MissionSpeech.SayLine(objective.m_successSound);
				} else if (p_state == c_objFailed) {
					MissionSpeech.SayLine(objective.m_failSound);
				}
			}
			// This is set even when no line played, so an objective is announced at most once
			// until an enable action clears its flag.
			p_world.m_objectiveAnnounced[p_objective] = true;
		}

		// In a free-for-all network game whose only listed objective has the kill
		// priority, the winner is the player with the best kill score (kills of
		// others count, self-kills subtract); a tie gives no winner.
		public static void ChooseNetworkWinner(World p_world)
		{
			// Starting at -32767 lets the first player with a higher score take the lead.
			int bestScore = -0x7fff;
			bool killObjective = false;
			MissionTable table = MissionOf(p_world, p_world.m_localStar);
			if (!Host.Net.Active || !Host.Net.FreeForAll || table == null) {
				return;
			}
			int listedObjectives = 0;
			bool priorityObjective = false;
			for (int objective = 0; objective < table.m_objectives.Count; objective++) {
				MissionObjective entry = table.m_objectives[objective];
				listedObjectives += entry.m_listed ? 1 : 0;
				if (entry.m_listed && entry.m_priority == c_objPriorityUnknown) {
					priorityObjective = true;
				}
			}
			// Kill scoring applies only when exactly one objective is listed and a listed
			// objective has priority 2; two listed objectives turn it off.
			if (priorityObjective && listedObjectives == 1) {
				killObjective = true;
			}
			if (!killObjective) {
				return;
			}
			int[,] kills = Host.World.CareerKills;
			int winner = 0;
			// Scores sum over an 8 by 8 kill table whose diagonal holds self-kills, which are
			// subtracted.
			for (int killer = 0; killer < 8; killer++) {
				int score = 0;
				for (int victim = 0; victim < 8; victim++) {
					if (killer == victim) {
						score -= kills[killer, victim];
					} else {
						score += kills[killer, victim];
					}
				}
				if (score > bestScore) {
					bestScore = score;
					winner = killer;
				} else if (score == bestScore) {
					// A tie sets -2 for no winner, but a later higher score still replaces it:
					// scores 3, 3, 5 pick player 2, while 5, 5, 1 leave -2.
					winner = -2;
				}
			}
			Host.World.CareerWinner = winner;
		}

		// Announce the local star's mission result; in network play only once,
		// and a win is reported to the other players.
		private static void AnnounceMissionResult(World p_world, int p_star, int p_status)
		{
			if (p_star != p_world.m_localStar) {
				return;
			}
			// A true result means the host handled the announcement, so nothing happens locally.
			if (Host.Objectives.AnnounceMissionResult(p_world, p_star, p_status)) {
				return;
			}
			// Offline, the result can repeat on later calls; in network play this flag stops a
			// second announcement.
			if (p_world.m_missionResultAnnounced && Host.Net.Active) {
				return;
			}
			p_world.m_missionResultAnnounced = true;
			if (p_status == c_missionSuccessful) {
				MissionSpeech.SayLine(p_world.m_missions[p_star].m_successSound);
				if (Host.Net.Active) {
					// A network win makes the local player the career winner before the other
					// players are told.
					Host.World.CareerWinner = SimMain.g_localPlayerId;
					Host.Net.SendSuccessMsg();
				}
			} else if (p_status == c_missionFailed) {
				MissionSpeech.SayLine(p_world.m_missions[p_star].m_failSound);
			} else if (p_status == c_missionBetrayed) {
				MissionSpeech.SayLine("BET68");
			}
		}

		// Whether a condition's referenced objective is in the state it asks for.
		private static bool TestObjectiveCondition(World p_world, int p_star, int p_objective, int p_condition)
		{
			MissionObjective entry = p_world.m_missions[p_star].m_objectives[p_objective];
			int conditionKind = entry.m_conditionKinds[p_condition];
			// The referenced objective may belong to another star; ObjectiveState turns a missing
			// table or index into the inactive state, which matches no kind.
			int conditionResult = ObjectiveState(p_world, entry.m_conditionStars[p_condition], entry.m_conditionObjectives[p_condition]);
			return (conditionKind == c_condEventOccurred && (conditionResult == c_objSuccessful || conditionResult == c_objFailed))
				|| (conditionKind == c_condEventFinished && conditionResult == c_objSuccessful)
				|| (conditionKind == c_condEventFailed && conditionResult == c_objFailed);
		}

		// An objective's state, unless the host supplies it.
		private static int ObjectiveState(World p_world, int p_star, int p_objective)
		{
			MissionTable table = MissionOf(p_world, p_star);
			// A host-supplied state takes precedence even when the table is null.
			if (Host.Objectives.SpareState(table, p_objective, out int spareState)) {
				return spareState;
			}
			return table == null || p_objective < 0 || p_objective >= table.m_objectives.Count
				? c_objInactive : table.m_objectives[p_objective].m_state;
		}

		// ---------------------------------------------------------------------
		// Whether an unresolved objective's conditions hold: all of them, or any
		// one, as the objective asks. Leave-area objectives always hold.
		public static bool ObjectiveConditionsHold(World p_world, int p_star, int p_objective, bool p_frame = false)
		{
			MissionObjective objective = p_world.m_missions[p_star].m_objectives[p_objective];
			bool objectiveMet = true;
			// Resolved objectives never hold, so they are passed over when the current objective
			// is chosen.
			if (objective.m_state == c_objSuccessful || objective.m_state == c_objFailed) {
				return false;
			}
			// Leave-area objectives ignore their conditions entirely.
			if (objective.m_type == c_objLeaveArea) {
				return true;
			}
			int conditionIndex = 0;
			bool conditionDecided = false;
			while (conditionIndex < c_maxConditions) {
				if (objective.m_conditionKinds[conditionIndex] == c_condNone) {
					break;
				}
				bool conditionMet = TestObjectiveCondition(p_world, p_star, p_objective, conditionIndex);
				// In any-mode an unmet condition moves on and the first met one decides; in
				// all-mode the first unmet one decides.
				if (!objective.m_allConditions) {
					if (!conditionMet) {
						conditionIndex++;
						continue;
					}
					conditionDecided = true;
					break;
				}
				objectiveMet &= conditionMet;
				if (!objectiveMet) {
					conditionDecided = true;
					break;
				}
				conditionIndex++;
			}
			if (p_frame) {
				Host.Objectives.LoopEnded(p_world, conditionIndex);
			}
			// A decided loop returns the opposite of the mode, and an undecided loop returns the
			// mode. Any-mode with one met condition gives true, and all-mode with one unmet gives
			// false. With no conditions at all, only an all-mode objective holds.
			return conditionDecided ? !objective.m_allConditions : objective.m_allConditions;
		}

		// ---------------------------------------------------------------------
		// Evaluate one objective: its conditions, its targets, the actions it
		// triggers on other objectives and missions, and its time limit.
		private static void UpdateObjective(World p_world, int p_star, int p_objective)
		{
			MissionTable table = p_world.m_missions[p_star];
			MissionObjective objective = table.m_objectives[p_objective];
			bool conditionMet = true;
			bool conditionFailed = true;
			int eventState = c_objInProgress;
			// The host seeds the loop index. Event types run no target loop, so the
			// enable-objective case later uses this seeded value as its announced-array index.
			int entityIndex = Host.Objectives.LoopStart(p_world);
			// In network play, a won enter-area objective is reopened when any target's state has
			// dropped back to zero, so it must be won again.
			if (Host.Net.Active && objective.m_state == c_objSuccessful && objective.m_type == c_objEnterArea) {
				bool allTargetsReady = true;
				for (int target = 0; target < objective.m_targetCount; target++) {
					allTargetsReady = allTargetsReady
						&& GetObjectiveTargetState(p_world, objective.m_targets[target]) != c_objInactive;
				}
				if (!allTargetsReady) {
					objective.m_startTime = -1;
					objective.m_endTime = -1;
					objective.m_state = c_objInProgress;
				}
			}
			// A resolved objective, or one whose conditions fail, is marked inactive, and its
			// state is not written this update.
			if (objective.m_state == c_objSuccessful || objective.m_state == c_objFailed
				|| !ObjectiveConditionsHold(p_world, p_star, p_objective)) {
				objective.m_active = false;
				return;
			}
			// The start time is stamped on the first update that gets this far, and the time limit
			// counts from it.
			if (objective.m_startTime == -1) {
				objective.m_startTime = g_missionTime;
				objective.m_active = true;
			}
			switch (objective.m_type) {
				case c_objGetItem:
				case c_objEnterArea:
					// Every target must show a non-zero state; with no targets conditionMet stays
					// true.
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						conditionMet = conditionMet && GetObjectiveTargetState(p_world, objective.m_targets[entityIndex]) != c_objInactive;
					}
					break;
				case c_objDestroyEntity:
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						// A target counts as destroyed while its state is non-zero. conditionMet stays
						// true while every target is alive, and conditionFailed becomes true only
						// when every target is down.
						bool targetDestroyed = GetObjectiveTargetState(p_world, objective.m_targets[entityIndex]) != c_objInactive;
						conditionMet = conditionMet && !targetDestroyed;
						conditionFailed &= targetDestroyed;
					}
					break;
				case c_objReachTarget:
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						// The star number is tested as the team.
						conditionMet = conditionMet && HasTeamReachedTarget(p_world, objective.m_targets[entityIndex], p_star);
					}
					break;
				case c_objDefend:
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						conditionMet = conditionMet && HasTeamReachedTarget(p_world, objective.m_targets[entityIndex], p_star);
					}
					// Every other mandatory objective must have succeeded as well.
					for (entityIndex = 0; entityIndex < table.m_objectives.Count; entityIndex++) {
						if (table.m_objectives[entityIndex].m_mandatory && entityIndex != p_objective) {
							conditionMet = conditionMet && table.m_objectives[entityIndex].m_state == c_objSuccessful;
						}
					}
					break;
				case c_objVisitSystem:
					// For a non-pilot star the objective must also be the current one, which
					// UpdateObjectives picked on the previous update.
					if (!SimMain.IsPilotStar(p_star)) {
						conditionMet = conditionMet && p_world.m_currentObjective[p_star] == p_objective;
					}
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						conditionMet = conditionMet && IsTeamNearTarget(p_world, objective.m_targets[entityIndex], p_star);
					}
					break;
				case c_objProtectionBonus:
					for (entityIndex = 0; entityIndex < objective.m_targetCount; entityIndex++) {
						// The bonus holds only while the team stays away from every target.
						conditionMet = conditionMet && !IsTeamNearTarget(p_world, objective.m_targets[entityIndex], p_star);
					}
					break;
			}
			// The index handed to the host is the target count after a loop, or the seeded value
			// when no loop ran.
			Host.Objectives.LoopEnded(p_world, entityIndex);
			// The limit is strict: an objective started at 100 with limit 30 times out at 131. A
			// negative limit or an unstarted objective never times out.
			bool objectiveTimedOut = objective.m_timeLimit >= 0 && objective.m_startTime >= 0
				&& g_missionTime - objective.m_startTime > objective.m_timeLimit;
			switch (objective.m_type) {
				case c_objSucceedMission:
					// An action fires only when its target resolves; otherwise the state stays in
					// progress and it retries on the next update.
					if (objective.m_targetStar <= p_world.m_objectiveCount) {
						MissionTable targetTable = Host.Objectives.TargetMissionOf(p_world, objective);
						if (targetTable != null) {
							targetTable.m_status = c_missionSuccessful;
							// The result is announced against the target star, so it is heard only
							// when the target is the local star.
							AnnounceMissionResult(p_world, objective.m_targetStar, targetTable.m_status);
							targetTable.m_endTime = g_missionTime;
							eventState = c_objEventOccurred;
							AnnounceObjective(p_world, p_star, p_objective, eventState);
						}
					}
					break;
				case c_objFailMission:
					if (objective.m_targetStar <= p_world.m_objectiveCount) {
						MissionTable targetTable = Host.Objectives.TargetMissionOf(p_world, objective);
						if (targetTable != null) {
							targetTable.m_status = c_missionFailed;
							AnnounceMissionResult(p_world, objective.m_targetStar, targetTable.m_status);
							targetTable.m_endTime = g_missionTime;
							eventState = c_objEventOccurred;
							AnnounceObjective(p_world, p_star, p_objective, eventState);
						}
					}
					break;
				case c_objToggleObjective:
					MissionObjective toggledObjective = Host.Objectives.TargetObjectiveOf(p_world, objective);
					if (toggledObjective != null) {
						// Each firing flips the listing; RestartStarMission flips it back for
						// toggles that had succeeded.
						toggledObjective.m_listed = !toggledObjective.m_listed;
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
				case c_objRenounce:
					MissionObjective renouncedObjective = Host.Objectives.TargetObjectiveOf(p_world, objective);
					// A target that is already resolved is left alone, and the renounce does not
					// fire.
					if (renouncedObjective != null && renouncedObjective.m_state != c_objFailed && renouncedObjective.m_state != c_objSuccessful) {
						renouncedObjective.m_state = c_objFailed;
						renouncedObjective.m_endTime = g_missionTime;
						AnnounceObjective(p_world, objective.m_targetStar, objective.m_targetObjective, renouncedObjective.m_state, renouncedObjective);
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
				case c_objEnableMission:
					if (objective.m_targetStar <= p_world.m_objectiveCount) {
						MissionTable targetTable = Host.Objectives.TargetMissionOf(p_world, objective);
						if (targetTable != null) {
							// Every objective of the target mission is reopened with fresh timers,
							// and its announced flag is cleared by objective number, except for
							// leave-area objectives.
							for (int missionObjective = 0; missionObjective < targetTable.m_objectives.Count; missionObjective++) {
								MissionObjective target = targetTable.m_objectives[missionObjective];
								target.m_state = c_objInProgress;
								target.m_startTime = -1;
								target.m_endTime = -1;
								if (target.m_type != c_objLeaveArea && missionObjective < p_world.m_objectiveAnnounced.Length) {
									p_world.m_objectiveAnnounced[missionObjective] = false;
								}
							}
							targetTable.m_status = c_missionInProgress;
							targetTable.m_endTime = -1;
							eventState = c_objEventOccurred;
							AnnounceObjective(p_world, p_star, p_objective, eventState);
						}
					}
					break;
				case c_objEnableObjective:
					MissionObjective enabledObjective = Host.Objectives.TargetObjectiveOf(p_world, objective);
					if (enabledObjective != null) {
						enabledObjective.m_state = c_objInProgress;
						enabledObjective.m_startTime = -1;
						enabledObjective.m_endTime = -1;
						// The host gets the first chance to clear the flag; the local clear runs
						// only when the host declines and the index is in range.
						if (enabledObjective.m_type != c_objLeaveArea
							&& !Host.Objectives.ClearAnnounced(p_world, entityIndex)
							&& entityIndex >= 0 && entityIndex < p_world.m_objectiveAnnounced.Length) {
							p_world.m_objectiveAnnounced[entityIndex] = false;
						}
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
				case c_objInvokeScript:
					MissionObjective scriptObjective = Host.Objectives.TargetObjectiveOf(p_world, objective);
					if (scriptObjective != null && scriptObjective.m_state != c_objFailed && scriptObjective.m_state != c_objSuccessful) {
						scriptObjective.m_state = c_objSuccessful;
						scriptObjective.m_endTime = g_missionTime;
						AnnounceObjective(p_world, objective.m_targetStar, objective.m_targetObjective, scriptObjective.m_state, scriptObjective);
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
				case c_objHomebase:
				case c_objDestroyPlayer:
				case c_objGetMechPart:
				case c_objGetAudioLog:
					// These types resolve only by running out of time, and then as success.
					if (objectiveTimedOut) {
						if (Host.Net.Active) {
							int leader = Teams.GetTeamLeader(p_world, p_star);
							// In network play, a team whose leader carries the host-carried flag
							// returns early here, leaving the state unwritten.
							if (leader >= 0 && leader < p_world.m_players.Count && (p_world.m_players[leader].m_flags & c_flagHostCarried) != 0) {
								return;
							}
						}
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
				case c_objDestroyEntity:
					// Past the limit, the outcome depends on whether every target is still at
					// state zero.
					if (objectiveTimedOut) {
						if (conditionMet) {
							eventState = c_objEventOccurred;
							AnnounceObjective(p_world, p_star, p_objective, eventState);
						} else {
							eventState = c_objEventFailed;
						}
					} else {
						if (!conditionMet) {
							// While running, any target with a non-zero state fails the objective
							// for the local star and marks it betrayed for any other star. For the
							// local star, the failure is announced.
							eventState = p_world.m_localStar == p_star ? c_objEventFailed : c_objBetrayed;
							AnnounceObjective(p_world, p_star, p_objective, c_objEventFailed);
						}
						// With every target down, the state is failed for any star; zero targets
						// also end here, since conditionFailed starts true.
						if (conditionFailed) {
							eventState = c_objEventFailed;
						}
					}
					break;
				default:
					// The remaining types win as soon as their checks pass and fail only after the
					// limit. This includes leave-area, which ran no target loop and so succeeds on
					// its first pass.
					if (conditionMet) {
						eventState = c_objEventOccurred;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					} else if (objectiveTimedOut) {
						eventState = c_objEventFailed;
						AnnounceObjective(p_world, p_star, p_objective, eventState);
					}
					break;
			}
			// A fired event objective resolves as success here, which stops it from acting again
			// until it is re-enabled.
			objective.m_state = eventState;
			// In-progress objectives keep an end time of -1 until they resolve.
			if (eventState != c_objInProgress) {
				objective.m_endTime = g_missionTime;
			}
		}

		public static void RestartStarMission(World p_world, int p_star)
		{
			// Time is refreshed first so that the mission start below is stamped with the current
			// clock.
			g_missionTime = Clock.g_currentClock / c_ticksPerSecond;
			MissionTable table = MissionOf(p_world, p_star);
			if (table == null) {
				return;
			}
			foreach (MissionObjective objective in table.m_objectives) {
				// Succeeded toggles are undone first to restore their listings, because the reset
				// below lets them fire and flip again.
				if (objective.m_type == c_objToggleObjective && objective.m_state == c_objSuccessful) {
					MissionObjective toggledObjective = TargetObjectiveOf(p_world, objective);
					if (toggledObjective != null) {
						toggledObjective.m_listed = !toggledObjective.m_listed;
					}
				}
				// Every objective, resolved ones included, returns to in progress with unset
				// times; the announced flags are not cleared.
				objective.m_state = c_objInProgress;
				objective.m_startTime = -1;
				objective.m_endTime = -1;
			}
			table.m_status = c_missionInProgress;
			table.m_startTime = g_missionTime;
			table.m_endTime = -1;
		}

		// The objective another objective acts on.
		public static MissionObjective TargetObjectiveOf(World p_world, MissionObjective p_objective)
		{
			// The target star may equal the objective count, and MissionOf still rejects stars
			// outside 0 to 15.
			if (p_objective.m_targetStar > p_world.m_objectiveCount) {
				return null;
			}
			MissionTable targetTable = MissionOf(p_world, p_objective.m_targetStar);
			if (targetTable == null || targetTable.m_objectives.Count < p_objective.m_targetObjective) {
				return null;
			}
			// A negative or past-the-end index gives null, so callers must check.
			return p_objective.m_targetObjective < 0 || p_objective.m_targetObjective >= targetTable.m_objectives.Count
				? null : targetTable.m_objectives[p_objective.m_targetObjective];
		}

		// Evaluate every star's objectives, resolve its mission and pick its
		// current objective.
		public static void UpdateObjectives(World p_world)
		{
			// Only stars below the objective count are evaluated.
			g_missionTime = Clock.g_currentClock / c_ticksPerSecond;
			for (int star = 0; star < p_world.m_objectiveCount; star++) {
				// A star without a table gets an empty one, which has no current objective.
				MissionTable table = p_world.m_missions[star] ?? (p_world.m_missions[star] = new MissionTable());
				// Objectives run in table order. A condition on an earlier objective sees this
				// update's result, and one on a later objective sees the previous update's.
				for (int objective = 0; objective < table.m_objectives.Count; objective++) {
					UpdateObjective(p_world, star, objective);
				}
				// ---- resolve the mission ---------------------------------------
				if (table.m_status == c_missionInProgress) {
					// Only mandatory objectives count, so a table with none is won on its first
					// update.
					bool allObjectivesMet = true;
					bool objectiveFailed = false;
					foreach (MissionObjective missionObjective in table.m_objectives) {
						if (!missionObjective.m_mandatory) {
							continue;
						}
						switch (missionObjective.m_state) {
							case c_objSuccessful:
								continue; // done
							case c_objFailed:
							// A betrayed objective fails the mission just like a failed one.
							case c_objBetrayed:
								allObjectivesMet = false;
								objectiveFailed = true;
								continue;
						}
						allObjectivesMet = false; // inactive or in progress
					}
					// Success is checked first, so the debug override wins even over a failed
					// objective.
					if (allObjectivesMet || g_forceMissionSuccess) {
						table.m_status = c_missionSuccessful;
						AnnounceMissionResult(p_world, star, table.m_status);
						table.m_endTime = g_missionTime;
					} else if (objectiveFailed) {
						table.m_status = c_missionFailed;
						AnnounceMissionResult(p_world, star, table.m_status);
						table.m_endTime = g_missionTime;
					} else if (table.m_timeLimit > 0 && g_missionTime - table.m_startTime >= table.m_timeLimit) {
						table.m_status = c_missionTimedOut;
						AnnounceMissionResult(p_world, star, table.m_status);
						table.m_endTime = g_missionTime;
					}
				} else if (star == p_world.m_localStar && Host.World.MissionResolvable) {
					Host.World.ResolveMission();
				}
				// ---- pick the star's current objective -------------------------
				int currentObjective = -1;
				for (int objective = 0; objective < table.m_objectives.Count; objective++) {
					if (!ObjectiveConditionsHold(p_world, star, objective, p_frame: true) || (table.m_objectives[objective].m_type & c_objEventTypeMask) != 0) {
						continue; // objectives acting on other objectives or missions are skipped
					}
					currentObjective = objective; // the first objective in play
					break;
				}
				// Star orders are reset only when the current objective changes, including a
				// change to -1 when no objective qualifies.
				if (p_world.m_currentObjective[star] != currentObjective) {
					p_world.m_currentObjective[star] = currentObjective;
					Host.World.DebugDumpMechs($"ResetStarOrders star {star} -> objective {currentObjective}");
					StarOrders.ResetStarOrders(star);
					Host.Objectives.LoopEnded(p_world, star);
				}
			}
		}
	}
}
