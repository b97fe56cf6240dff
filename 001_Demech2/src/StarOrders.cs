/*
 * Runs the AI squads, called stars, and the lancemate commands a player gives to their own star.
 * FirstAI clears the record of pilot-led stars, then assigns team slots and resets the orders of
 * each star index below the world's objective count. Each reset goes through HandleStarOrder to
 * AssignStarObjective, which picks a leader, derives an AI state and script track from the star's
 * current objective, and queues them on living members in Goals mode. LeadStar first handles any
 * message posted on the leader's mech, then sends one idle member after the first objective target
 * not yet covered. The lancemate half maps a star slot to a player through FindStarSlotPlayer,
 * turns a command into a target for OrderPlayers, and queues a spoken report; s_orderer and
 * s_pilotStarsAssigned are the shared state.
 */
using System.Collections.Generic;
using UnityEngine;
using Math = System.Math;

namespace Demech2
{
    // Squad orders for the stars: objectives, targets and lancemate commands.
    public static class StarOrders
    {
        /// <summary>
        /// Star indices whose pilot-led members already had their states queued. FirstAI clears it,
        /// AssignStarObjective fills it at its end and checks it per member, so later resets of
        /// such a star only refresh the script.
        /// </summary>
        private static readonly HashSet<int> s_pilotStarsAssigned = new HashSet<int>();

        /// <summary>
        /// s_orderer when it is zero or more, otherwise the local player id, so setting s_orderer
        /// back to -1 returns command to the local player.
        /// </summary>
        private static int Orderer
        {
            get
            {
                if (s_orderer < 0)
                {
                    return SimMain.g_localPlayerId;
                }
                return s_orderer;
            }
        }

        /// <summary>
        /// The set is cleared before the loop so that the resets below queue states again on
        /// pilot-led stars. With no world the method returns with the set already empty.
        /// </summary>
        public static void FirstAI()
        {
            s_pilotStarsAssigned.Clear();

            World world = SimMain.g_world;
            if (world == null)
            {
                return;
            }

            // star slots are wherever the joiners happaned to sit. Sort the
            // stars out before any of the AI gets as far as giving orders
            for (int i = 0; i < world.m_objectiveCount; i++)
            {
                // Slots are assigned before the reset of the same star, because the reset reads
                // that star's leader and members.
                Teams.AssignTeamSlots(world, i);
                ResetStarOrders(i);
            }
        }

        // The members of a star; dead members are included only when
        // p_aliveOnly is false
        public static List<Mech> GetTeamMembers(int p_team, bool p_aliveOnly)
        {
            List<Mech> members = new List<Mech>();
            World world = SimMain.g_world;
            if (world == null)
            {
                return members;
            }

            // Removed and surrendered players are always left out; ZeroHealth is added to the mask
            // only for alive-only calls.
            int excludeFlags = (int)(PlayerFlags.TeamRemoved | PlayerFlags.Surrendered);
            if (p_aliveOnly)
            {
                excludeFlags |= (int)PlayerFlags.ZeroHealth;
            }

            // Slots lacking a mech or a player are skipped. The result is empty, never null, when
            // there is no world or nobody qualifies.
            foreach (int team_slot in Teams.TeamMembers(world, p_team))
            {
                Mech mech = SimMain.MechOf(team_slot);
                Player player = SimMain.PlayerOf(team_slot);
                if (mech == null || player == null)
                {
                    continue;
                }

                if ((player.m_flags & excludeFlags) == 0)
                {
                    members.Add(mech);
                }
            }
            return members;
        }

        // Who is in charge of the star. Takes the first living star member
        // other than the current leader
        public static int ChooseTeamLeader(int p_team)
        {
            World world = SimMain.g_world;
            // Sets and returns the new leader index. The old leader is skipped even while alive,
            // so for living members at indices 3, 5 and 7 with leader 3 the new leader is 5.
            int old_leader = Teams.GetTeamLeader(world, p_team);
            int new_leader = -1;
            List<Mech> members = GetTeamMembers(p_team, true);
            // With no living members the method returns -1 without calling SetTeamLeader, so the
            // stored leader stays as it was.
            if (members.Count == 0)
            {
                return new_leader;
            }

            foreach (Mech candidate in members)
            {
                if (candidate.m_player.m_index == old_leader)
                {
                    continue;
                }

                if ((candidate.PlayerFlags & (int)(PlayerFlags.TeamRemoved | PlayerFlags.Surrendered)) == 0)
                {
                    new_leader = candidate.m_player.m_index;
                    break;
                }
            }
            // Runs even when new_leader is still -1, which happens when the old leader is the only
            // one alive, and then clears the star's leader.
            Teams.SetTeamLeader(world, p_team, new_leader);

            return new_leader;
        }

        // Every mech of the team whose goal is the game piece p_index gets
        // pointed at p_target instead
        public static void RetargetGoals(int p_team, int p_index, int p_target)
        {
            // Scans every player and keeps only the mechs on p_team.
            for (int i = 0; i < SimMain.PlayerCount; i++)
            {
                Mech mech = SimMain.MechOf(i);
                if (mech == null || mech.m_player.m_team != p_team)
                {
                    continue;
                }

                // Goals with any bit set in the top four bits are left untouched.
                if (((uint)mech.m_aiGoal & 0xF000) != 0)
                {
                    continue;
                }

                // Only goals of the Piece class are candidates.
                if (((uint)mech.m_aiGoal & (uint)TargetClass.Piece) == 0)
                {
                    continue;
                }

                // The low byte holds the piece index. A goal of Piece|4 with p_index 4 and
                // p_target 9 becomes Piece|9; p_target is ORed in as given, without masking.
                if ((mech.m_aiGoal & 0xFF) == p_index)
                {
                    mech.m_aiGoal = (ushort)(p_target | (int)TargetClass.Piece);
                }
            }
        }

        public static void ResetStarOrders(int p_team)
        {
            HandleStarOrder(p_team, (int)PostedMessage.None, 0);
        }

        private static void HandleStarOrder(int p_team, int p_message, int p_target)
        {
            // Only None and Target are handled; any other message does nothing, and the bool from
            // AssignStarTarget is dropped.
            switch (p_message)
            {
                case (int)PostedMessage.None:
                    AssignStarObjective(p_team);
                    break;
                case (int)PostedMessage.Target:
                    AssignStarTarget(p_team, p_target);
                    break;
            }
        }

        // The AI flags for a mission's engagement setting
        private static int GetEngagementAIFlags(int p_value)
        {
            // Engagement 2 gives Autonomous, 1 gives NoEngage, and any other value gives no flags.
            switch (p_value)
            {
                case 2:
                    return (int)AIFlags.Autonomous;
                case 1:
                    return (int)AIFlags.NoEngage;
                default:
                    return 0;
            }
        }

        // Hands the star's current objective to its AI members
        private static void AssignStarObjective(int p_team)
        {
            World world = SimMain.g_world;
            int leader = Teams.GetTeamLeader(world, p_team);
            // A missing leader is replaced with ChooseTeamLeader; the star gets no orders if none
            // can be found.
            if (leader == -1)
            {
                // nobody is left to lead
                leader = ChooseTeamLeader(p_team);
                if (leader == -1)
                {
                    return;
                }
            }

            List<Mech> members = GetTeamMembers(p_team, true);
            if (members.Count == 0)
            {
                return;
            }

            MissionObjective mission = Objectives.CurrentObjectiveOf(world, p_team);
            int type;
            // With no current objective the type is TaskFailed; with an objective index but no
            // record the type is EliminateAllThings.
            if (Objectives.CurrentObjective(world, p_team) != -1)
            {
                type = mission == null ? (int)MissionObjectiveType.EliminateAllThings : (ushort)mission.m_type;
            }
            else
            {
                type = (int)MissionObjectiveType.TaskFailed;
            }

            int state;
            // Types not listed here all make members wait.
            switch (type)
            {
                case (int)MissionObjectiveType.DestroyTargetFromAir:
                    state = (int)AIState.Refuel;
                    break;
                case (int)MissionObjectiveType.DestroyTargetWithNukes:
                case (int)MissionObjectiveType.AirDefense:
                    state = (int)AIState.Missile;
                    break;
                default:
                    state = (int)AIState.Wait;
                    break;
            }

            // Every member is made Cowardly, plus the engagement flags of the mission, or none
            // when there is no mission record.
            int aiFlags = (int)AIFlags.Cowardly | GetEngagementAIFlags(mission == null ? 0 : mission.m_engagement);

            // the lowest objective bit picks the script track
            int pilot = 0;
            // Finds the lowest set bit of type. For type 0x0C this gives 2, so track 3; a type of
            // 0 leaves pilot at 16 and gives track 17.
            while (pilot < 16 && ((1 << pilot) & type) == 0)
            {
                pilot++;
            }

            foreach (Mech pal in members)
            {
                // Only members in Goals mode take orders; others keep what they have.
                if (pal.m_player.m_aiMode != (int)AIMode.Goals)
                {
                    continue;
                }

                // The script and leader are set before the pilot-star check, so even stars already
                // assigned have them refreshed on every reset.
                pal.SetAIScript((int)AIScript.AIPilot, pilot + 1, leader);

                // a star led by a pilot gets its states only once
                if (SimMain.IsPilot(leader) && s_pilotStarsAssigned.Contains(p_team))
                {
                    continue;
                }

                // A waiting leader is made idle; everyone else gets the state with Goto as its
                // second value.
                if (pal.m_player.m_index == leader && state == (int)AIState.Wait)
                {
                    pal.QueueAIState((int)AIState.Idle, 0);
                }
                else
                {
                    pal.QueueAIState(state, (int)AIState.Goto);
                }

                // Both engagement bits are cleared before the new ones are ORed in, so an older
                // setting does not survive the reset.
                pal.m_aiFlags &= ~(int)(AIFlags.Autonomous | AIFlags.NoEngage);
                pal.m_aiFlags |= aiFlags;
                pal.ReleaseAnchorNav();
            }

            // Reads the leader again from Teams. AirDefense stars are never recorded, so their
            // members receive states on every reset.
            if (SimMain.IsPilot(Teams.GetTeamLeader(world, p_team)) && type != (int)MissionObjectiveType.AirDefense)
            {
                s_pilotStarsAssigned.Add(p_team);
            }
        }

        // Point the star at the game piece under the orderer's reticle
        private static bool AssignStarTarget(int p_team, int p_target)
        {
            World world = SimMain.g_world;
            int target_side = 0;
            // Targets with any of the top four bits set are refused.
            if (((uint)p_target & 0xF000) != 0)
            {
                return false;
            }

            int leader = Teams.GetTeamLeader(world, p_team);
            if (leader == -1)
            {
                return false;
            }

            List<Mech> members = GetTeamMembers(p_team, true);
            if (members.Count == 0)
            {
                return false;
            }

            // For a Piece target the target's m_aiValue is the side to match; other targets or a
            // missing mech use 0.
            if ((p_target & 0xF00) == (int)TargetClass.Piece)
            {
                Mech tg = SimMain.MechOf(p_target & 255);
                target_side = (tg == null) ? 0 : tg.m_aiValue;
            }

            // With objective index 4, every eligible member is sent until required runs out, and
            // required 0 means all members. With required 2 and four eligible members, the first
            // two in list order go.
            if (Objectives.CurrentObjective(world, p_team) == 4)
            {
                bool anyone_moved = false;

                MissionObjective objective = Objectives.CurrentObjectiveOf(world, p_team);
                int required = (objective == null) ? 0 : objective.m_requiredCount;
                if (required == 0)
                {
                    required = members.Count;
                }
                for (int i = 0; i < members.Count && required != 0; i++)
                {
                    Mech mech = members[i];
                    if (mech.m_aiState != (int)AIState.Goto &&
                        mech.m_aiState != (int)AIState.Goals &&
                        !mech.IsOutOfAmmo() &&
                        mech.m_engageAtWill != 0)
                    {
                        mech.SetAIState((int)AIState.Goto, p_target, true);
                        anyone_moved = true;
                        --required;
                    }
                }
                return anyone_moved;
            }
            else
            {
                // Otherwise one non-leader is sent: the eligible member whose m_aiValue is closest
                // to target_side. With target_side 10 and members at 7 and 12, the deltas are 3
                // and 2, so the member at 12 is chosen; ties keep the earlier member.
                int new_goto = -1;
                int closest_side = 32767;

                foreach (Mech mech in members)
                {
                    if (mech.m_player.m_index != leader &&
                        (mech.m_aiFlags & (int)(AIFlags.Autonomous | AIFlags.NoEngage)) == 0 &&
                        mech.m_aiState != (int)AIState.Goto &&
                        mech.m_aiState != (int)AIState.Goals &&
                        !mech.IsOutOfAmmo() &&
                        mech.m_engageAtWill != 0)
                    {
                        int side_delta = Math.Abs(mech.m_aiValue - target_side);
                        if (side_delta < closest_side)
                        {
                            closest_side = side_delta;
                            new_goto = mech.m_player.m_index;
                        }
                    }
                }

                Mech chosen;
                if (new_goto != -1)
                {
                    chosen = SimMain.MechOf(new_goto);
                }
                else
                {
                    // With no eligible member the leader is the fallback, under the same checks,
                    // including the engagement flags.
                    chosen = SimMain.MechOf(leader);
                    if (chosen != null &&
                        ((chosen.m_aiFlags & (int)(AIFlags.Autonomous | AIFlags.NoEngage)) != 0 ||
                         chosen.m_aiState == (int)AIState.Goto ||
                         chosen.m_aiState == (int)AIState.Goals ||
                         chosen.IsOutOfAmmo() ||
                         chosen.m_engageAtWill == 0))
                    {
                        chosen = null;
                    }
                }

                if (chosen == null)
                {
                    return false;
                }

                // The chosen mech goes to the target, follows and stops being Cowardly.
                chosen.SetAIState((int)AIState.Goto, p_target, true);
                chosen.m_aiFlags |= (int)AIFlags.Follow;
                chosen.m_aiFlags &= ~(int)AIFlags.Cowardly;
                return true;
            }
        }

        public static void LeadStar(int p_team)
        {
            World world = SimMain.g_world;
            int leader = Teams.GetTeamLeader(world, p_team);
            if (leader == -1)
            {
                return;
            }

            Mech mech = SimMain.MechOf(leader);
            if (mech == null)
            {
                return;
            }

            // A posted message is handled and cleared before the pilot check, so pilot-led stars
            // still react to posted orders.
            if (mech.m_postedMessage != (int)PostedMessage.None)
            {
                HandleStarOrder(p_team, mech.m_postedMessage, mech.m_postedTarget);
                mech.m_postedMessage = (int)PostedMessage.None;
            }

            // Stars led by a pilot get their orders in AssignStarObjective
            if (SimMain.IsPilot(leader))
            {
                return;
            }

            if (Objectives.CurrentObjective(world, p_team) == -1)
            {
                return;
            }

            MissionObjective mission = Objectives.CurrentObjectiveOf(world, p_team);
            if (mission == null)
            {
                return;
            }

            // Types with any bit of 0xE10 set, and EliminateAllThings, get no follow-up here.
            int type = (int)mission.m_type;
            if (type == (int)MissionObjectiveType.EliminateAllThings)
            {
                return;
            }
            if ((type & 0xE10) != 0)
            {
                return;
            }

            // Dead members are included here, so they count toward the default required number and
            // toward members already on a target.
            List<Mech> members = GetTeamMembers(p_team, false);
            if (members.Count == 0)
            {
                return;
            }

            // Find the first outstanding target described by this objective.
            int target = 0;
            // The loop stops at the first target left non-zero. Required is reset for each target
            // and defaults to the member count when the objective gives 0.
            for (int i = 0; i < mission.m_targetCount && target == 0; i++)
            {
                int required = mission.m_requiredCount;
                if (required == 0)
                {
                    required = members.Count;
                }
                target = (ushort)mission.m_targets[i];
                if (Mech.IsTargetDone(target, type))
                {
                    target = 0;
                }
                else
                {
                    // Counts members whose goal is this exact target and who are already in the
                    // state this type uses. Once required reaches 0 the target counts as covered
                    // and the next is tried. With required 1 and one member on the target in
                    // RunAttack for DestroyThing, the target is skipped.
                    for (int j = 0; j < members.Count && required != 0; j++)
                    {
                        Mech pal = members[j];
                        if (pal.m_aiGoal == target)
                        {
                            switch (type)
                            {
                                case (int)MissionObjectiveType.DetonateNuke:
                                    --required;
                                    break;
                                case (int)MissionObjectiveType.DestroyTargetTriggerBomb:
                                case (int)MissionObjectiveType.DestroyTargetSalvoMissiles:
                                    if (pal.m_aiState == (int)AIState.Goto ||
                                        pal.m_aiState == (int)AIState.Goals)
                                    {
                                        --required;
                                    }
                                    break;
                                case (int)MissionObjectiveType.OutAreaMechs:
                                    if (pal.m_aiState == (int)AIState.Plant)
                                    {
                                        --required;
                                    }
                                    break;
                                case (int)MissionObjectiveType.DefendObject:
                                    if (pal.m_aiState == (int)AIState.Goto)
                                    {
                                        --required;
                                    }
                                    break;
                                case (int)MissionObjectiveType.DestroyThing:
                                case (int)MissionObjectiveType.DestroyThingWithFist:
                                case (int)MissionObjectiveType.TaskFailed:
                                case (int)MissionObjectiveType.DestroyTargetFromAir:
                                    if (pal.m_aiState == (int)AIState.RunAttack)
                                    {
                                        --required;
                                    }
                                    break;
                                case (int)MissionObjectiveType.GrabThing:
                                    if (pal.m_aiState == (int)AIState.Fetch)
                                    {
                                        --required;
                                    }
                                    break;
                            }
                        }
                    }
                    if (required == 0)
                    {
                        target = 0;
                    }
                }
            }

            if (target == 0)
            {
                return;
            }

            // Find someone just sitting around.
            Mech goal_seeker = null;
            // Takes the first member other than the leader that is idle, or waiting with ammo
            // left.
            foreach (Mech pal in members)
            {
                if (pal.m_aiState == (int)AIState.Idle || (pal.m_aiState == (int)AIState.Wait && !pal.IsOutOfAmmo()))
                {
                    if (ReferenceEquals(mech, pal))
                    {
                        continue;
                    }
                    goal_seeker = pal;
                    break;
                }
            }
            if (goal_seeker == null)
            {
                // The leader is the fallback only when idle with ammo; a waiting leader is not
                // used.
                if (mech.m_aiState == (int)AIState.Idle && !mech.IsOutOfAmmo())
                {
                    goal_seeker = mech;
                }
                else
                {
                    return;
                }
            }

            // Send him off.
            for (int i = 0; i < 16; i++)
            {
                if ((type & (1 << i)) != 0)
                {
                    goal_seeker.SetAIScript((int)AIScript.AIPilot, i + 1, Teams.GetTeamLeader(world, p_team));
                    break;
                }
            }

            int aiFlags = (int)AIFlags.Cowardly | GetEngagementAIFlags(mission.m_engagement);
            int new_state = -1;
            switch (type)
            {
                // The nuke effect starts at once at the seeker's position, and the seeker is
                // queued idle.
                case (int)MissionObjectiveType.DetonateNuke:
                    new_state = (int)AIState.Idle;
                    Effects.StartNuke(goal_seeker.ObjectPosition);
                    break;
                case (int)MissionObjectiveType.DestroyTargetTriggerBomb:
                case (int)MissionObjectiveType.DestroyTargetSalvoMissiles:
                    new_state = (int)AIState.Goto;
                    break;
                case (int)MissionObjectiveType.OutAreaMechs:
                    new_state = (int)AIState.Plant;
                    break;
                case (int)MissionObjectiveType.DefendObject:
                    new_state = (int)AIState.Goto;
                    break;
                case (int)MissionObjectiveType.DestroyThing:
                case (int)MissionObjectiveType.DestroyThingWithFist:
                case (int)MissionObjectiveType.TaskFailed:
                case (int)MissionObjectiveType.DestroyTargetFromAir:
                    new_state = (int)AIState.RunAttack;
                    break;
                case (int)MissionObjectiveType.GrabThing:
                    new_state = (int)AIState.Fetch;
                    break;
                default:
                    break;
            }
            // Types not listed get neither a state nor flags; otherwise the flags are added to
            // what the seeker already has.
            if (new_state != -1)
            {
                goal_seeker.QueueAIState(new_state, target);
                goal_seeker.m_aiFlags |= aiFlags;
            }
        }

        // ----------------------------------------------------------------------
        // Lancemate commands, by star slot.

        // The player slot the orders come from
        public static int s_orderer = -1;

        // The number of members in the orderer's star
        public static int GetLocalStarSize()
        {
            // Returns 0 without an orderer or a world. The count is the raw team list, so removed,
            // surrendered and dead members are included.
            Player player = SimMain.PlayerOf(Orderer);
            if (player == null || SimMain.g_world == null)
            {
                return 0;
            }

            return Teams.TeamMembers(SimMain.g_world, player.m_team).Count;
        }

        // Order the pilot standing in the given slot alone.
        public static bool OrderStarSlot(int p_slot, int p_command)
        {
            // A speech value of -1 means no spoken report.
            int speech = -1;
            Mech orderer = SimMain.MechOf(Orderer);

            int player_index = FindStarSlotPlayer(p_slot);
            if (player_index == -1 || orderer == null)
            {
                return false;
            }

            // The target starts as TargetClass.None, so unlisted commands, and follow or target
            // commands while the orderer has no target, are refused below.
            int target = (int)TargetClass.None;
            switch (p_command)
            {
                case (int)PostedMessage.AllFollowMe:
                    if (orderer.m_targetInfo.m_target != (int)AIGoal.NoGoal)
                    {
                        target = (short)orderer.m_targetInfo.m_target;
                    }
                    // A nav point target turns into -1, which has every bit set and so fails the
                    // None test below.
                    if ((target & (int)TargetClass.NavPoint) != 0)
                    {
                        target = -1;
                    }
                    speech = (int)LancemateSpeech2.OnMyWayTo;
                    break;
                case (int)PostedMessage.RetreatToDockArea:
                    target = (int)AIGoal.DockArea;
                    speech = (int)LancemateSpeech2.RTB;
                    break;
                case (int)PostedMessage.Target:
                    if (orderer.m_targetInfo.m_target != (int)AIGoal.NoGoal)
                    {
                        target = (short)orderer.m_targetInfo.m_target;
                    }
                    speech = (int)LancemateSpeech2.Observe;
                    break;
                case (int)PostedMessage.Refuel:
                    target = (int)AIGoal.Refuel;
                    speech = (int)LancemateSpeech2.RTBToRefuel;
                    break;
                case (int)PostedMessage.AllGrabThing:
                    target = (int)AIGoal.NoGoal;
                    speech = (int)LancemateSpeech2.Escortspeech2;
                    break;
                case (int)PostedMessage.Patrol:
                    target = (int)AIGoal.NoGoal;
                    break;
            }

            if ((target & (int)TargetClass.None) != 0)
            {
                return false;
            }

            // When the slot holds the orderer, the fixed selector 16896 is used in place of a slot
            // code.
            if (player_index == Orderer)
            {
                orderer.OrderPlayers(16896, p_command, target);
            }
            else
            {
                orderer.OrderPlayers(p_slot | (int)TargetClass.Piece, p_command, target);
            }

            // Only a local orderer hears the report. The method returns true whether or not
            // anything is said.
            if (speech != -1 && orderer.IsLocal)
            {
                SayLancemateReport(speech, p_slot);
            }

            return true;
        }

        public static void SayLancemateReport(int p_message, int p_slot)
        {
            // mission hooks can replace the lancemate spoken commands
            if (Host.World.SquadEventSpeech(p_message, p_slot))
            {
                return;
            }

            // Runs after the mission hook; -1 or an index past LancemateSpeech says nothing.
            if (p_message == -1 || p_message >= LancemateSpeech.Length)
            {
                return;
            }

            // A slot outside SlotSpeech passes 0 as the first speech value.
            MissionSpeech.QueueSpeech(
                p_slot >= 0 && p_slot < SlotSpeech.Length ? SlotSpeech[p_slot] : 0,
                LancemateSpeech[p_message], -1, false);
        }

        // The lancemate standing in the given star position, -1 if the slot is empty
        public static int FindStarSlotPlayer(int p_slot)
        {
            // Returns the first player index on the orderer's team whose m_slot matches, so the
            // orderer's own slot returns the orderer.
            Player orderer = SimMain.PlayerOf(Orderer);
            if (orderer == null)
            {
                return -1;
            }

            for (int i = 0; i < SimMain.PlayerCount; i++)
            {
                Player player = SimMain.PlayerOf(i);
                if (player.m_team == orderer.m_team && player.m_slot == p_slot)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void SayFormation(int p_formation)
        {
            // The mission hook is asked with message 2 and slot 0; returning true suppresses the
            // line.
            if (Host.World.SquadEventSpeech(2, 0))
            {
                return;
            }

            // Index 0 is the lead line, so the bound is Length - 1: formation 0 plays entry 1
            // after entry 0, and formation 5 plays entry 6.
            if (p_formation >= 0 && p_formation < FormationSpeech.Length - 1)
            {
                MissionSpeech.QueueSpeech(FormationSpeech[0], FormationSpeech[p_formation + 1], -1, false);
            }
        }

        // Call signs of the star slots
        public static readonly int[] SlotSpeech =
        {
            2, 264, 265
        };

        /// <summary>
        /// Indexed by the LancemateSpeech2 values that OrderStarSlot passes as speech.
        /// </summary>
        public static readonly int[] LancemateSpeech =
        {
            0, 10, 180, 266, 113, 34, 35, 54, 12, 13, 42
        };

        // A lead line, then one line per formation
        private static readonly int[] FormationSpeech =
        {
            11, 79, 81, 82, 83, 86, 87
        };
    }
}
