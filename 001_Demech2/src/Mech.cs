/*
 * Simulates one player's machine each tick: AI decisions and maneuvers, movement with collisions,
 * damage, heat and power state, and weapons. UpdatePlayer and LateUpdatePlayer pick the code by
 * m_type: 3 is artillery, 7 a door, anything else a walking mech. Each late update calls UpdateAI,
 * which runs the rule list collected from up to three scripts. When no rule changes state, the
 * state's own behaviour runs, and Attack hands control to RunManeuver. Every state change goes
 * through SetAIState, which leaves the old state, resolves the target, enters the new state and
 * recollects rules, in that order. All mechs share the static rule table g_aiRules and
 * g_segmentNormal; the latest collision test writes g_segmentNormal and collision damage then
 * reads it.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Demech2
{
	/// <summary>
	/// Target codes used throughout keep an index in the low byte and a kind in bits 0xf00: 0x100
	/// nav, 0x200 player, 0x400 thing. Bit 0x1000 marks a code with nothing valid behind it. Bits
	/// 0x2000 or 0x4000 make a code a selector that NextTarget expands. Many fields hold unsigned
	/// 16-bit values that are read back through S16, so -1 is stored as 65535.
	/// </summary>
	public sealed class Mech
	{
		// ai states
		public const int c_aiStateIdle = 0;
		public const int c_aiStateAvoid = 1;
		public const int c_aiStateTarget = 2;
		public const int c_aiStateAttack = 3;
		public const int c_aiStateFlee = 4;
		public const int c_aiStateFollow = 5;
		public const int c_aiStateRecon = 6;
		public const int c_aiStatePatrol = 7;
		public const int c_aiStateGoDirect = 8;
		/// <summary>
		/// Value 9 has no constant, but RunAIState still sends it to AiStateMove along with the
		/// named movement states.
		/// </summary>
		public const int c_aiStateRest = 10;
		public const int c_aiStateShutdown = 11;
		public const int c_aiStateDead = 12;
		// targets
		public const int c_aiTargetNav = 0x100; // 256
		/// <summary>
		/// The selectors below combine these kind bits with 0x2000, which expands to one result, or
		/// 0x4000, which walks all players. NextTarget copies the kind bits onto each result, so
		/// Enemy (0x4201) turns player 3 into 0x203.
		/// </summary>
		public const int c_aiTargetPlayer = 0x200; // 512
		public const int c_aiTargetThing = 0x400; // 1024
		public const int c_aiTargetHome = 0x2100; // 8448
		public const int c_aiTargetRbAnchor = 0x2101; // 8449
		public const int c_aiTargetUser = 0x2200; // 8704
		public const int c_aiTargetMyLeader = 0x2201; // 8705
		public const int c_aiTargetMe = 0x2202; // 8706
		public const int c_aiTargetFriendly = 0x4200; // 16896
		public const int c_aiTargetEnemy = 0x4201; // 16897

		// maneuvers
		public const int c_maneuverStupid = 0;
		public const int c_maneuverBehind = 1;
		public const int c_maneuverAchick = 2;
		public const int c_maneuverAsrp = 3;
		public const int c_maneuverAjmpin = 4;
		public const int c_maneuverAdfa = 5;
		public const int c_maneuverKama = 6;
		public const int c_maneuverWchick = 7;
		public const int c_maneuverWbackp = 8;
		public const int c_maneuverWpeek = 9;
		public const int c_maneuverAvoid = 10;
		public const int c_maneuverSprint = 11;
		public const int c_maneuverCircle = 12;

		/// <summary>
		/// Start of this mech's slice in the shared g_aiRules table; InitializeAI sets it to the
		/// player index times 6. Rule(i) reads entry m_rules + i, and the list ends at the first
		/// null.
		/// </summary>
		public int m_rules;
		/// <summary>
		/// Number of saved state/goal pairs in m_stackStates and m_stackTargets, 0 to 2.
		/// AiTransitionPush only ever writes slot 0, while QueueAIState appends up to slot 1.
		/// </summary>
		public int m_stackCount;
		/// <summary>
		/// One-slot mailbox that PostAIMessage fills from another mech; 0 means empty. RunAIRules
		/// treats a rule with the same message and resolved target as fired and then clears the
		/// slot. m_postedTarget holds the target as an unsigned 16-bit code.
		/// </summary>
		public int m_postedMessage;
		public int m_postedTarget;

		/// <summary>
		/// Current AI state, one of the c_aiState values. EnterAIState writes it last, so the
		/// switch there still sees the previous state.
		/// </summary>
		public int m_aiState;
		/// <summary>
		/// Target the mech is steering toward right now. Maneuvers and patrols point it at nav
		/// points while m_aiGoal keeps the state's real objective, and EndManeuver copies the goal
		/// back.
		/// </summary>
		public int m_aiTarget;
		/// <summary>
		/// Objective of the current state, stored as an unsigned 16-bit target code. FindAttacker
		/// on other mechs compares it with their own player code to learn who is attacking them.
		/// </summary>
		public int m_aiGoal;
		public int m_aiValue;
		/// <summary>
		/// Bit flags read in this class. Bit 1 stops TargetAttacker from switching targets, and
		/// bits 1 or 2 block AiMessageTargetable. Bit 16 asks for a lancemate report when the state
		/// is left. Bit 64 on another mech stops TargetAttacker from taking that mech's target
		/// away.
		/// </summary>
		public int m_aiFlags;
		/// <summary>
		/// InitializeAI sets this and an Attack order in OrderPlayers flips it; a Follow order
		/// clears it.
		/// </summary>
		public int m_engageAtWill;
		/// <summary>
		/// Upper bound for the random firing gap in RunAIWeapons and for the lock roll in
		/// DecideAIFire. InitializeAI reads it as a signed byte, turns 0 into 1 and then adds 1, so
		/// a parameter of 3 becomes 4.
		/// </summary>
		public int m_gunnery;
		public int m_piloting;
		/// <summary>
		/// Clock tick from which RunAIWeapons may roll to fire again.
		/// </summary>
		public int m_nextFireTime;

		/// <summary>
		/// These three ranges are read from m_aiParams in hundreds and multiplied by 100 in
		/// InitializeAI, with 0 meaning 250 before scaling, so the default ends up as 25000.
		/// Message arguments -4, -2 and -1 select them.
		/// </summary>
		public int m_restAlertRange;
		public int m_alertRange;
		public int m_leashRange;
		/// <summary>
		/// This is static, so the AiStateMove and EnterAIState of every mech overwrite the same
		/// value. Moving states leave it one second ahead of the clock.
		/// </summary>
		public static int g_aiStateTime;
		/// <summary>
		/// Three script slots. CollectAIRules reads slot 2 first, so its rules win duplicates, and
		/// ResetAI clears all three.
		/// </summary>
		public readonly AiScripts.Script[] m_ruleSets = new AiScripts.Script[3];
		public readonly int[] m_stackStates = new int[2];
		public readonly int[] m_stackTargets = new int[2];

		/// <summary>
		/// The rule lists of all mechs share this array, each list null-terminated from its own
		/// m_rules. Rule returns null and SetRule does nothing for indices past the end.
		/// </summary>
		public static readonly AiRule[] g_aiRules = new AiRule[361];

		/// <summary>
		/// When set, NextTarget's Friendly selector also accepts players on side 0.
		/// </summary>
		public static bool g_lairdoCheat;
		/// <summary>
		/// When set, UpdateAI zeroes every driving input of an AI-controlled mech and skips its
		/// rules.
		/// </summary>
		public static bool g_zombieCheat;

		/// <summary>
		/// When set, AI mechs prefer a target no teammate has claimed (the nearest output of
		/// FindNearestTarget) over the plain nearest one.
		/// </summary>
		public static bool g_aiSpreadTargets = true;

		/// <summary>
		/// Truncates to a signed 16-bit value: 65535 becomes -1 and 0x8100 becomes -32512. U16 does
		/// the reverse and turns -1 into 65535. Target codes pass between these forms many times,
		/// so keep the casts when editing.
		/// </summary>
		public static int S16(int p_value) { return (short)p_value; }

		public static int U16(int p_value) { return (ushort)p_value; }

		/// <summary>
		/// Returns null at the list terminator and also when the index runs past the shared table;
		/// either case ends the RunAIRules loop.
		/// </summary>
		public AiRule Rule(int p_index)
		{
			if (m_rules + p_index >= g_aiRules.Length) return null;
			return g_aiRules[m_rules + p_index];
		}

		public void SetRule(int p_index, AiRule p_rule)
		{
			if (m_rules + p_index < g_aiRules.Length) g_aiRules[m_rules + p_index] = p_rule;
		}

		public Player PlayerAt(int p_index) { return SimMain.PlayerOf(p_index); }

		public static Mech MechAt(int p_index) { return SimMain.MechOf(p_index); }

		/// <summary>
		/// Per-tick AI entry point, called from the late updates. Nothing runs while the mech
		/// follows a network host, in aiMode 1, or when dead. A team leader issues star orders
		/// first. A mech not in aiMode 2 only records a ram into a hostile mech as an attack. A
		/// mech in aiMode 2 runs its rules, and when no rule changes state, its state behaviour.
		/// </summary>
		public void UpdateAI()
		{
			if (Host.Net.FollowsHost) return;
			if (m_player.m_aiMode == 1) return;
			if (m_aiState == c_aiStateDead) return;

			if (Teams.GetTeamLeader(SimMain.g_world, m_player.m_team) == m_player.m_index)
				StarOrders.LeadStar(m_player.m_team);

			if (m_player.m_aiMode != 2)
			{
				// CollideWithMechs sets m_collidedWith during the last movement step, and each
				// step resets it to -1 first. RecordAttack acts only when this mech is the pilot.
				if (m_collisionTicks != 0 && m_collidedWith != -1
					&& SimMain.SideOf(m_player.m_index, m_collidedWith) == 1)
				{
					RecordAttack(m_player.m_index, m_collidedWith);
				}
			}
			else
			{
				// ai in control
				if (g_zombieCheat)
				{
					// Every drive, turn, fire and jet input is forced to 0 and the rules are
					// skipped, so the mech stands inert.
					m_steering["drive.throttle"] = 0;
					m_steering["turn"] = 0;
					m_steering["arms.fire"] = 0;
					m_steering["jets.fore"] = 0;
					m_steering["jets.aft"] = 0;
					m_steering["jets.left"] = 0;
					m_steering["jets.right"] = 0;
					return;
				}
				// run rules to adjust state, target and message
				if (!RunAIRules()) RunAIState(m_aiState, m_aiTarget);
				// The state and maneuver code move m_targetInfo between nav points and targets.
				// Pointing it back at the goal leaves it describing the goal at the end of the
				// tick.
				SetTarget(S16(m_aiGoal));
			}
		}

		/// <summary>
		/// Maps a state to its per-tick behaviour. AiStateMove switches on m_aiState rather than
		/// p_state, so the two must agree. Dead and unknown states do nothing.
		/// </summary>
		public void RunAIState(int p_state, int p_target)
		{
			switch (p_state)
			{
			case c_aiStateIdle:
			case c_aiStateShutdown: AiStateIdle(); break;
			case c_aiStateAttack: AiStateAttack(p_target); break;
			case c_aiStateAvoid:
			case c_aiStateTarget:
			case c_aiStateFlee:
			case c_aiStateFollow:
			case c_aiStateRecon:
			case c_aiStatePatrol:
			case c_aiStateGoDirect:
			case 9:
			case c_aiStateRest:
				AiStateMove(p_target);
				break;
			default: break;
			}
		}

		/// <summary>
		/// Walks this mech's rule list in order and applies the first rule whose message fires and
		/// whose transition allows a state change. TargetAttacker runs first and may already switch
		/// to Target and rebuild the list. Each rule's target and argument go through
		/// ResolveRuleTarget with found = 0. The target a message returns becomes the found value,
		/// code 37, when the rule's new target is resolved. Returns false when no rule changed
		/// state.
		/// </summary>
		public bool RunAIRules()
		{
			int rule = 0;
			bool handled = false;

			// search for new target
			TargetAttacker();
			AiRule rec;
			while ((rec = Rule(rule)) != null)
			{
				rule++;
				// m_target is passed as stored while m_arg goes through U16 first.
				// ResolveRuleTarget compares the raw value with its placeholder codes before
				// sign-extending it.
				int target = ResolveRuleTarget(rec.m_target, S16(m_aiGoal), 0, S16(m_aiTarget));
				int arg = ResolveRuleTarget(U16(rec.m_arg), S16(m_aiGoal), 0, S16(m_aiTarget));

				// posted message
				if (rec.m_message == m_postedMessage && m_postedTarget == target)
				{
					// handled is never reset inside the loop. Once a posted message has matched,
					// every later rule also goes straight to its transition.
					handled = true;
					m_postedMessage = 0;
				}

				// Only messages 1 to 7 are evaluated. A fired message replaces target with its
				// result, which is nonzero whenever the message fires.
				if (handled || (rec.m_message > 0 && rec.m_message < 8
					&& (target = RunAIMessage(rec.m_message, target, arg)) != 0))
				{
					// A false transition leaves the state alone and the scan moves on to the next
					// rule. This happens for a pop that restored a saved state, for notify, and
					// for unknown transitions.
					if (RunAITransition(rec.m_transition, rec))
					{
						SetAIState(rec.m_newState,
							ResolveRuleTarget(U16(rec.m_newTarget), S16(m_aiGoal), target, S16(m_aiTarget)), false);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Evaluates one rule message and returns the matched target code, where 0 means the
		/// condition is false. Message 4 passes its target through, so it fires whenever the target
		/// is nonzero. Message 5 and unknown values never fire.
		/// </summary>
		public int RunAIMessage(int p_message, int p_target, int p_arg)
		{
			switch (p_message)
			{
			case 1: return AiMessageProx(p_target, p_arg);
			case 2: return AiMessageDist(p_target, p_arg);
			case 3: return AiMessageReach(p_target, p_arg);
			case 4: return S16(p_target);
			case 6: return AiMessageDestroy(p_target);
			case 7: return AiMessageTargetable(p_target, p_arg);
			default: return 0;
			}
		}

		/// <summary>
		/// Decides whether a fired rule may change state. 0 and 1 always allow it, and 1 also
		/// empties the stack. Push allows it after saving the current state, pop allows it only on
		/// an empty stack, and notify never does.
		/// </summary>
		public bool RunAITransition(int p_transition, AiRule p_rule)
		{
			switch (p_transition)
			{
			case 0: // normal
				return true;
			case 1: // reset
				m_stackCount = 0;
				return true;
			case 2: // push
				return AiTransitionPush();
			case 3: // pop
				return AiTransitionPop();
			case 4: // notify
				return AiTransitionNotify(p_rule);
			default: return false;
			}
		}

		/// <summary>
		/// Rebuilds this mech's rule list for the current m_aiState. Each script starts with a
		/// block count N followed by N pairs of state and rule count. The scan adds up the counts
		/// of the blocks before the matching one into offset. Rules whose message and target equal
		/// an entry already collected are skipped, so earlier slots and earlier rules win.
		/// </summary>
		public void CollectAIRules()
		{
			SetRule(0, null);
			// global state added first for precedence
			for (int script = 2; script >= 0; script--)
			{
				AiScripts.Script ruleSet = m_ruleSets[script];
				if (ruleSet == null) continue;
				int index = 0;
				int blocks = ruleSet.Word(index++);
				int offset = 0;
				int count = 0;
				bool found = false;
				while (blocks-- > 0)
				{
					// A matching block ends the scan with its rule count. Otherwise its count is
					// added to offset and index steps past the pair.
					found = ruleSet.Word(index++) == m_aiState;
					if (found)
					{
						count = ruleSet.Word(index);
						break;
					}
					offset += ruleSet.Word(index);
					index++;
				}
				if (!found) continue;
				// Rule records are addressed from Word(0) * 4 + 2 plus 12 for each earlier rule.
				// With 3 blocks and 5 rules before the match that is 12 + 2 + 60 = 74, and each
				// following rule lies 12 further on.
				int start = S16(ruleSet.Word(0) * 4 + 2 + offset * 12);
				for (int rule = 0; rule < count; rule++)
				{
					AiRule rec = ruleSet.RuleAt(start + rule * 12);
					// A null record, or one with message 0, ends this block early even when count
					// is larger.
					if (rec == null || rec.m_message == 0) break;
					// first matching message/target pair wins
					int slot = 0;
					bool exists = false;
					// Linear search of the rules collected so far. When there is no duplicate,
					// slot ends up at the terminator.
					while (!exists && Rule(slot) != null)
					{
						if (Rule(slot).m_target == rec.m_target && Rule(slot).m_message == rec.m_message) exists = true;
						else slot++;
					}
					if (exists) continue;
					// Writing a null after the new entry keeps the list terminated as it grows.
					SetRule(slot, rec);
					SetRule(slot + 1, null);
				}
			}
		}

		/// <summary>
		/// Prepares the AI of a fresh or respawned machine. After ResetAI has cleared scripts and
		/// rules, an aiMode 2 mech loads script 0 for its team role and reads five parameters,
		/// replacing each 0 with a default. Host.Ai.InitPersonality runs twice: once on the raw
		/// values, and once after gunnery is raised by 1 and the ranges are multiplied by 100.
		/// Maneuver state is reset last.
		/// </summary>
		public void InitializeAI()
		{
			// Slice of the shared rule table; player 2 starts at entry 12.
			m_rules = m_player.m_index * 6;
			m_aiState = 0;
			// 4096 sets bit 0x1000, the marker for holding no anchor nav.
			m_nav = 4096;
			ResetAI();
			m_engageAtWill = SimMain.HasPilot && !SimMain.IsPilotStar(m_player.m_team) ? 1 : 0;
			if (m_player.m_aiMode == 2)
			{
				int leader = Teams.GetTeamLeader(SimMain.g_world, m_player.m_team);
				SetAIScript(0, 0, leader);
				// The sbyte cast reads the parameter as a signed byte before the zero check.
				m_gunnery = (sbyte)m_player.m_aiParams[0];
				if (m_gunnery == 0) m_gunnery = 1;
				m_leashRange = m_player.m_aiParams[1];
				if (m_leashRange == 0) m_leashRange = 250;
				m_restAlertRange = m_player.m_aiParams[2];
				if (m_restAlertRange == 0) m_restAlertRange = 250;
				m_alertRange = m_player.m_aiParams[3];
				if (m_alertRange == 0) m_alertRange = 250;
				m_piloting = (sbyte)m_player.m_aiParams[4];
				if (m_piloting == 0) m_piloting = 1;
				Host.Ai.InitPersonality(this, 0);
				m_gunnery = (sbyte)(m_gunnery + 1);
				m_leashRange *= 100;
				m_restAlertRange *= 100;
				m_alertRange *= 100;
				Host.Ai.InitPersonality(this, 1);
			}
			InitializeManeuvers();
		}

		/// <summary>
		/// Returns the AI to Idle, or to Dead when PlayerFlags has bit 2 or 4. LeaveAIState runs
		/// first so the old state can still report and release its nav points. With every script
		/// slot cleared, the closing CollectAIRules leaves the rule list empty until a script is
		/// set and the list is rebuilt.
		/// </summary>
		public void ResetAI()
		{
			LeaveAIState();
			m_aiTarget = 0;
			m_aiGoal = 0;
			m_aiFlags = 0;
			m_aiState = (PlayerFlags & 6) != 0 ? c_aiStateDead : c_aiStateIdle;
			for (int index = 0; index < 3; index++) SetAIScript(index, -1, 0);
			SetRule(0, null);
			m_stackCount = 0;
			m_postedMessage = 0;
			m_nextFireTime = 0;
			ReleaseAnchorNav();
			CollectAIRules();
		}

		/// <summary>
		/// Loads a rule script into slot p_slot, or clears the slot for -1. The script depends on
		/// m_type and on whether this mech is the given leader (0) or not (1). Type 7, which
		/// UpdatePlayer treats as a door, never gets one.
		/// </summary>
		public void SetAIScript(int p_slot, int p_script, int p_leader)
		{
			if (p_script == -1) { m_ruleSets[p_slot] = null; return; }
			int me = (m_player.m_index == p_leader) ? 0 : 1;
			if (m_type == 7) return;
			m_ruleSets[p_slot] = AiScripts.Get(AiScripts.ScriptFor(m_type, p_script, me));
		}

		/// <summary>
		/// Reacts to the first hostile mech found attacking this one by pushing into the Target
		/// state against it. Nothing changes when flag 1 is set, when there is no attacker, while
		/// going directly to the own anchor, or when already targeting or attacking that attacker.
		/// If a teammate already engages the attacker, that teammate is sent back to Idle. If the
		/// teammate has flag 64 instead, this mech leaves the attacker to it.
		/// </summary>
		public void TargetAttacker()
		{
			if ((m_aiFlags & 1) != 0) return;
			int attacker = S16(FindAttacker());
			if (attacker == -1) return;
			if (m_aiGoal == m_nav && m_aiState == c_aiStateGoDirect) return;
			if ((m_aiState == c_aiStateTarget || m_aiState == c_aiStateAttack)
				&& m_aiGoal == U16(attacker)) return;
			int player_nearest, player_best;
			// Only the returned teammate matters here; the nearest and best outputs are ignored.
			Mech other = FindNearestTarget(attacker, -3,
				out player_nearest, out player_best);
			if (other != null)
			{
				if ((other.m_aiFlags & 64) != 0)
				{
					attacker = -1;
				}
				else
				{
					other.SetAIState(c_aiStateIdle, 0, false);
				}
			}
			if (attacker == -1) return;
			// set a new attacker
			SetAIState(c_aiStateTarget, attacker, true);
		}

		/// <summary>
		/// Scans players in index order for a living mech that is not on this mech's side, is in
		/// the Attack state and has this player's code as its goal. Returns that mech's player code
		/// (index | 0x200), or 65535 when there is none; the caller turns 65535 back into -1 with
		/// S16.
		/// </summary>
		public int FindAttacker()
		{
			int player = m_player.m_index;
			for (int index = 0; index < SimMain.PlayerCount; index++)
			{
				Mech mech = MechAt(index);
				if (mech == null) continue;
				if ((mech.PlayerFlags & 6) != 0) continue;
				if (mech.m_aiGoal != U16(player | c_aiTargetPlayer)) continue;
				if (Teams.OnSameSide(SimMain.g_world, mech.m_player.m_index, player)) continue;
				if (mech.m_aiState != c_aiStateAttack) continue;
				return mech.m_player.m_index | c_aiTargetPlayer;
			}
			return U16(-1);
		}

		/// <summary>
		/// Replaces the placeholder codes found in scripts: 64 becomes the goal, 37 the target a
		/// message found, and 42 the current target. Any other value is sign-extended, so 65535
		/// gives -1.
		/// </summary>
		public static int ResolveRuleTarget(int p_value, int p_goal, int p_found, int p_target)
		{
			int value = S16(p_value);
			if (p_value == 64) value = p_goal;
			else if (p_value == 37) value = p_found;
			else if (p_value == 42) value = p_target;
			return value;
		}

		/// <summary>
		/// Turns a target code into one concrete target. Codes without bits 0xf000 are already
		/// concrete. Selectors pick from FindNearestTarget with argument -3, which means no range
		/// limit. In the Target state the nearest unclaimed candidate wins; failing that, the
		/// nearest overall without spreading and 0 with spreading. Other states take the nearest
		/// overall. SetAIState calls this before EnterAIState, so m_aiState is still the old state
		/// here.
		/// </summary>
		public int ResolveTarget(int p_target)
		{
			if ((p_target & 0xf000) == 0) return p_target;
			int player_nearest, player_best;
			FindNearestTarget(p_target, -3, out player_nearest, out player_best);
			if (m_aiState == c_aiStateTarget)
			{
				if (player_nearest != 0) return player_nearest;
				if (!g_aiSpreadTargets) return player_best;
				return 0;
			}
			return player_best;
		}

		/// <summary>
		/// Returns the closest candidate of p_target's set that is not done (check 2), that
		/// Targeting can update, and that is nearer than p_arg * 100; otherwise 0. An argument of
		/// -3 lifts the limit to 100000000. With p_arg 50 and candidates at 3000 and 4000, the
		/// limit is 5000 and the one at 3000 is returned. m_targetInfo is left on the last
		/// candidate examined.
		/// </summary>
		public int AiMessageProx(int p_target, int p_arg)
		{
			int result = 0;
			int found = -1;
			int target = -1;
			int limit = p_arg == -3 ? 100000000 : p_arg * 100;
			int distance = limit;
			while ((target = NextTarget(p_target, target)) != -1)
			{
				if (!IsTargetDone(target, 2) && SetTarget(target)
					&& m_targetInfo.m_distance < distance)
				{
					distance = m_targetInfo.m_distance;
					found = target;
				}
			}
			if (distance < limit && found != -1) result = found;
			return S16(result);
		}

		/// <summary>
		/// Mirror of AiMessageProx: returns the farthest live candidate whose distance is above a
		/// threshold, or 0. The threshold is 0 for -3, the leash range for -4, the alert range for
		/// -2, the target's own range for 0, and p_arg * 100 otherwise. With a threshold of 5000
		/// and candidates at 4000 and 7000, the one at 7000 is returned.
		/// </summary>
		public int AiMessageDist(int p_target, int p_arg)
		{
			int result = 0;
			int found = -1;
			int target = -1;
			int distance;
			if (p_arg == -3) distance = 0;
			else if (p_arg == -4) distance = m_leashRange;
			else if (p_arg == -2) distance = m_alertRange;
			else if (p_arg == 0) distance = GetTargetRange(p_target);
			else distance = p_arg * 100;
			int limit = distance;
			while ((target = NextTarget(p_target, target)) != -1)
			{
				if (!IsTargetDone(target, 2) && SetTarget(target)
					&& limit < m_targetInfo.m_distance)
				{
					limit = m_targetInfo.m_distance;
					found = target;
				}
			}
			if (distance < limit && found != -1) result = found;
			return S16(result);
		}

		/// <summary>
		/// Fires when p_target is within reach. With p_arg 0 the reach is the target's own range,
		/// cut to whole hundreds for AiMessageProx, so a nav radius of 2550 is checked as 2500.
		/// Reaching a nav also advances the nav target, and the own anchor is released when it is
		/// the nav reached. In Patrol, m_aiTarget follows the cycle and restarts from the first nav
		/// when the result carries bit 0x1000.
		/// </summary>
		public int AiMessageReach(int p_target, int p_arg)
		{
			if (p_arg == 0)
			{
				int result = AiMessageProx(p_target, S16(GetTargetRange(p_target) / 100));
				if (result != 0 && (p_target & c_aiTargetNav) != 0)
				{
					if (m_nav == p_target) ReleaseAnchorNav();
					if (m_aiState == c_aiStatePatrol)
					{
						AdvanceNavTarget(p_target);
						m_aiTarget = U16(m_targetInfo.m_target);
						if ((m_targetInfo.m_target & 0x1000) != 0) AdvanceNavTarget(c_aiTargetNav);
					}
					else AdvanceNavTarget(p_target);
				}
				return result;
			}
			return AiMessageProx(p_target, p_arg);
		}

		/// <summary>
		/// Looks for an engageable target of p_target's set within range, and returns 0 when flag 1
		/// or 2 forbids engaging. Arguments -2 and -1 select the alert and rest alert ranges and 0
		/// the target's own range, each converted to hundreds. With spreading on it returns the
		/// nearest unclaimed candidate, otherwise the nearest one.
		/// </summary>
		public int AiMessageTargetable(int p_target, int p_arg)
		{
			if ((m_aiFlags & 3) != 0) return 0;
			if (p_arg == -2) p_arg = S16(m_alertRange / 100);
			else if (p_arg == -1) p_arg = S16(m_restAlertRange / 100);
			else if (p_arg == 0) p_arg = S16(GetTargetRange(p_target) / 100);
			int player_nearest, player_best;
			FindNearestTarget(p_target, p_arg, out player_nearest, out player_best);
			if (!g_aiSpreadTargets) return player_best;
			return player_nearest;
		}

		/// <summary>
		/// Fires, returning the target, once the target counts as done under check 2. Navs never
		/// do, while selectors always do. When it fires and this team's leader is the local player,
		/// a lancemate report is spoken.
		/// </summary>
		public int AiMessageDestroy(int p_target)
		{
			if (!IsTargetDone(U16(p_target), 2)) { p_target = 0; }
			else if (Teams.GetTeamLeader(SimMain.g_world, m_player.m_team) == SimMain.g_localPlayerId)
				StarOrders.SayLancemateReport(5, m_player.m_slot);
			return S16(p_target);
		}

		/// <summary>
		/// Fills p_best with the nearest candidate of p_target and p_nearest with the nearest one
		/// no teammate has claimed. A teammate claims a player target when it is alive, not flagged
		/// 16, and targeting or attacking that exact target. Objective type 4 turns claiming off.
		/// Returns the last claiming teammate found, or null. With no team members or no current
		/// objective it yields nothing. Both outputs are dropped when AiMessageProx finds them
		/// outside p_arg's range.
		/// </summary>
		public Mech FindNearestTarget(int p_target, int p_arg, out int p_nearest, out int p_best)
		{
			Mech attacker = null;
			int limit = 100000000;
			int target = -1;
			p_nearest = p_best = 0;
			List<Mech> members = StarOrders.GetTeamMembers(m_player.m_team, true);
			if (members.Count == 0) return null;
			MissionObjective objective = Objectives.CurrentObjectiveOf(
				SimMain.g_world, m_player.m_team);
			if (Objectives.CurrentObjective(SimMain.g_world, m_player.m_team) == -1) return null;
			int mission = objective == null ? 0 : (ushort)objective.m_type;
			while ((target = NextTarget(p_target, target)) != -1)
			{
				bool ally = false;
				if (SetTarget(target))
				{
					// ally marks a candidate that set a new minimum. p_nearest changes only on a
					// new minimum, so an unclaimed player farther away than an earlier candidate
					// is never chosen. Non-player candidates count as unclaimed straight away.
					if (m_targetInfo.m_distance < limit)
					{
						limit = m_targetInfo.m_distance;
						p_best = target;
						ally = true;
						if ((target & c_aiTargetPlayer) == 0)
							p_nearest = target;
					}
					if ((target & c_aiTargetPlayer) != 0)
					{
						// search for a mech in the passed groups
						foreach (Mech mech in members)
						{
							if (m_player.m_index == mech.m_player.m_index) continue;
							if ((mech.PlayerFlags & 22) != 0) continue;
							// Teammates whose goal is still a selector cannot claim anything.
							if ((mech.m_aiGoal & 0xf000) != 0) continue;
							if ((mech.m_aiGoal == U16(target)
								&& (mech.m_aiState == c_aiStateAttack
								|| mech.m_aiState == c_aiStateTarget))
								&& ally && mission != 4)
							{
								attacker = mech;
								ally = false;
								break;
							}
						}
						if (ally) p_nearest = target;
					}
				}
			}
			// AiMessageProx also moves m_targetInfo, so its contents after this call describe
			// whatever was checked last.
			if (p_nearest != 0 && AiMessageProx(p_nearest, p_arg) == 0) p_nearest = 0;
			if (p_best != 0 && AiMessageProx(p_best, p_arg) == 0) p_best = 0;
			return attacker;
		}

		/// <summary>
		/// Iterator over the targets a code stands for. Start with p_previous = -1 and call again
		/// with the last result until -1 comes back. 0x2000 selectors (home, anchor, user, leader,
		/// me) yield one result. 0x4000 selectors walk the players after p_previous's low byte.
		/// Friendly takes players whose team leader is the pilot; Enemy takes players not on this
		/// side whose side is not 2.
		/// </summary>
		public int NextTarget(int p_target, int p_previous)
		{
			int result = -1;
			int index = m_player.m_index;
			p_target = S16(p_target);
			// A concrete code is returned once. The second call passes it back as p_previous, the
			// low 12 bits match, and -1 ends the loop.
			if ((p_target & 0x6000) == 0)
			{
				// single target
				if ((p_target & 0xfff) == (p_previous & 0xfff)) return -1;
				return p_target;
			}
			// multiple targets
			if (p_previous != -1)
			{
				if ((p_target & 0x2000) != 0) return -1;
				// Results carry kind bits, so only the player index is kept before advancing.
				p_previous &= 0xff;
			}
			if ((p_target & c_aiTargetPlayer) != 0)
			{
				if ((p_target & 0x4000) != 0)
				{
					switch (p_target)
					{
					case c_aiTargetFriendly:
						while (++p_previous < SimMain.PlayerCount)
						{
							if (SimMain.IsPilot(Teams.GetTeamLeader(SimMain.g_world, PlayerAt(p_previous).m_team))
								|| g_lairdoCheat && SimMain.PlayerSide(p_previous) == 0)
							{ result = p_previous; break; }
						}
						break;
					case c_aiTargetEnemy:
						while (++p_previous < SimMain.PlayerCount)
						{
							if (!Teams.OnSameSide(SimMain.g_world, p_previous, index)
								&& SimMain.PlayerSide(p_previous) != 2)
							{ result = p_previous; break; }
						}
						break;
					}
				}
				else
				{
					switch (p_target)
					{
					case c_aiTargetUser: result = SimMain.UserId; break;
					case c_aiTargetMyLeader: result = Teams.GetTeamLeader(SimMain.g_world, m_player.m_team); break;
					case c_aiTargetMe: result = m_player.m_index; break;
					}
				}
			}
			else if ((p_target & c_aiTargetThing) == 0 && (p_target & c_aiTargetNav) != 0)
			{
				switch (p_target)
				{
				case c_aiTargetHome:
					result = S16(Objectives.GetTeamHomeTarget(
						SimMain.g_world, m_player.m_team));
					break;
				// With no anchor m_nav is 4096, so the result becomes 0x1100: the nav kind plus
				// the 0x1000 no-target marker.
				case c_aiTargetRbAnchor: result = S16(m_nav); break;
				}
			}
			// A selector that matches no case leaves result at -1, which is returned unchanged.
			if (result != -1 && (result & 0xf00) == 0)
				result = (p_target & 0xf00) | result;
			return S16(result);
		}

		/// <summary>
		/// Idle and Shutdown only zero the reported distance; the steering set by EnterAIState
		/// stays as it is.
		/// </summary>
		public void AiStateIdle()
		{
			m_targetInfo.m_distance = 0;
		}

		/// <summary>
		/// Per-tick behaviour of every non-attack state, chosen by m_aiState. Each tick the target
		/// is refreshed, falls are braked, and the approach range comes from the target's own
		/// range. Unless AvoidObstacles is steering, GetApproachThrottle sets the throttle and
		/// SteerToTarget the heading. Target also fires along the bearing. Recon, Patrol and
		/// GoDirect sweep the torso. Follow places its formation nav again every tick.
		/// </summary>
		public void AiStateMove(int p_target)
		{
			SetTarget(S16(p_target));
			BrakeFall();
			int range = GetTargetRange(S16(p_target));
			g_aiStateTime = Clock.g_currentClock;
			switch (m_aiState)
			{
			case c_aiStateTarget:
				ClearAIFire();
				int heading;
				if (!AvoidObstacles())
				{
					m_steering["drive.throttle"] = GetApproachThrottle(range);
					heading = SteerToTarget();
				}
				else heading = GetTargetBearing();
				RunAIWeapons(heading);
				break;
			case c_aiStateRecon:
			case c_aiStatePatrol:
			case c_aiStateGoDirect:
				SweepTorso();
				if (!AvoidObstacles())
				{
					m_steering["drive.throttle"] = GetApproachThrottle(range);
					SteerToTarget();
				}
				// Moving states leave the shared g_aiStateTime one second ahead of the clock.
				g_aiStateTime += Clock.TicksPerSecond;
				break;
			case c_aiStateFollow:
				SweepTorso();
				if (!AvoidObstacles())
				{
					m_steering["drive.throttle"] = GetApproachThrottle(range);
					SteerToTarget();
				}
				PlaceFormationNav();
				g_aiStateTime += Clock.TicksPerSecond;
				break;
			case c_aiStateFlee:
				// turn away from the target
				m_targetInfo.m_heading = (m_targetInfo.m_heading + Fixed.Deg180) % Fixed.Deg360;
				if (!AvoidObstacles())
				{
					m_steering["drive.throttle"] = 1024;
					SteerToTarget();
				}
				g_aiStateTime += Clock.TicksPerSecond;
				break;
			default:
				// Avoid, Rest and state 9 end up here, and an aiMode 2 mech gets throttle 819.
				if (m_player.m_aiMode == 2) m_steering["drive.throttle"] = 819;
				break;
			}
		}

		public void AiStateAttack(int p_target)
		{
			ClearAIFire();
			RunManeuver(p_target);
		}

		/// <summary>
		/// Releases the fire trigger; the group trigger is released only when the host asks for it.
		/// </summary>
		public void ClearAIFire()
		{
			m_steering["arms.fire"] = 0;
			if (Host.Ai.ClearsGroupTrigger(this))
				m_steering["arms.fire.group"] = 0;
		}

		/// <summary>
		/// Saves the current state and goal in slot 0. The first push raises m_stackCount to 1, and
		/// later pushes overwrite the same slot, so only one pushed state is kept. Always returns
		/// true, so the caller goes on to the rule's new state.
		/// </summary>
		public bool AiTransitionPush()
		{
			if (m_stackCount == 0)
			{
				m_stackStates[0] = m_aiState;
				m_stackTargets[0] = m_aiGoal;
				m_stackCount++;
			}
			else
			{
				m_stackStates[0] = m_aiState;
				m_stackTargets[0] = m_aiGoal;
			}
			return true;
		}

		/// <summary>
		/// Restores the most recent saved state and goal through SetAIState. It then returns false
		/// so the rule's own new state is not applied on top. With an empty stack it returns true
		/// instead.
		/// </summary>
		public bool AiTransitionPop()
		{
			if (m_stackCount == 0) return true;
			m_stackCount--;
			SetAIState(m_stackStates[m_stackCount], S16(m_stackTargets[m_stackCount]), false);
			return false;
		}

		/// <summary>
		/// Forwards the rule's message, the current target and the rule's argument to the team
		/// leader's mailbox, where PostAIMessage drops it if another message is waiting. A leader
		/// forwards to itself. Returns false, so the sender keeps its state.
		/// </summary>
		public bool AiTransitionNotify(AiRule p_rule)
		{
			int player = Teams.GetTeamLeader(SimMain.g_world, m_player.m_team);
			Mech mech = player != -1 ? MechAt(player) : null;
			if (mech != null)
				mech.PostAIMessage(p_rule.m_message, U16(m_targetInfo.m_target), p_rule.m_arg);
			return false;
		}

		/// <summary>
		/// Points m_targetInfo at a target code and lets Targeting.UpdateTarget refresh it; the
		/// result reports whether that worked. Many methods call this only to read distance or
		/// bearing, so m_targetInfo changes as a side effect.
		/// </summary>
		public bool SetTarget(int p_target)
		{
			m_targetInfo.m_target = S16(p_target);
			return Targeting.UpdateTarget(this);
		}

		/// <summary>
		/// Arrival radius for a target. A nav uses its own radius, or 0 when the index is out of
		/// range; players and things use 10000; anything else 100. The result is never below 100,
		/// so a nav with radius 40 counts as 100.
		/// </summary>
		public int GetTargetRange(int p_target)
		{
			int range;
			switch (p_target & 0xf00)
			{
			case c_aiTargetNav: // waypoint, get radius
				int value = p_target & 0xff;
				range = value < SimMain.g_world.m_navs.Count
					? SimMain.g_world.m_navs[value].m_radius : 0;
				break;
			case c_aiTargetPlayer: // player
			case c_aiTargetThing: // gamething
				range = 10000;
				break;
			default: // home base or anything else
				range = 100;
				break;
			}
			if (range < 100) range = 100;
			return range;
		}

		/// <summary>
		/// AI throttle for approaching within a given range: 1024 beyond twice the range, 0 inside
		/// it, 819 in between. With range 10000, a distance of 25000 gives 1024, 15000 gives 819
		/// and 8000 gives 0. Sharp turns and heat then reduce it, and anything under 102 becomes 0.
		/// </summary>
		public int GetApproachThrottle(int p_range)
		{
			int throttle;
			// The 2L keeps the doubled range from overflowing.
			if (p_range * 2L < m_targetInfo.m_distance) throttle = 1024;
			else if (m_targetInfo.m_distance < p_range) throttle = 0;
			else throttle = 819;
			// force slower speed while correcting trajectory
			int steer = Math.Abs(m_steering["turn"]);
			if (throttle != 0 && steer >> 16 > 45)
			{
				// Subtraction binds tighter than >>, so this is ((1024 << 16) minus two thirds of
				// the turn) >> 16. A turn of 300 << 16 gives 1024 - 200 = 824.
				throttle = 67108864 - (int)((steer * 2L) / 3) >> 16;
				if (throttle < 102) throttle = 102;
			}
			// halve ai throttle if overheating
			if (m_heat >> 16 > 65) throttle >>= 1;
			// This check comes after halving, so a halved value under 102 stops the mech.
			if (throttle < 102) throttle = 0;
			return throttle;
		}

		/// <summary>
		/// Torso yaw in steps of 11520: the current pan angle plus jitter of twice the firing gap,
		/// clamped to ±1024 steps. RunAIWeapons multiplies the result back by 11520, so the limit
		/// is ±(180 &lt;&lt; 16).
		/// </summary>
		public int AimTorsoPan(int p_angle, int p_delta)
		{
			return AddClamped(p_angle / 11520, p_delta * 2, true);
		}

		/// <summary>
		/// The same for pitch in steps of 3840, so ±1024 steps span ±(60 &lt;&lt; 16).
		/// </summary>
		public int AimTorsoTilt(int p_delta)
		{
			return AddClamped(m_targetInfo.m_pitch / 3840, p_delta * 2, true);
		}

		/// <summary>
		/// Adds p_delta and clamps the sum to ±1024. With p_sameSign the delta first takes the sign
		/// of the value, with zero counting as positive, so jitter always pushes away from centre:
		/// value -5 and delta 4 give -9.
		/// </summary>
		public static int AddClamped(int p_value, int p_delta, bool p_sameSign)
		{
			if (p_sameSign)
			{
				if ((p_value < 0 ? -1 : 1) != (p_delta < 0 ? -1 : 1))
					p_delta = -p_delta;
			}
			p_value += p_delta;
			if (p_value > 1024) p_value = 1024;
			else if (p_value < -1024) p_value = -1024;
			return p_value;
		}

		/// <summary>
		/// Sets the AI turn input toward m_targetInfo and returns the bearing. Bearings beyond ±45
		/// whole units saturate the turn at ±53687091. Smaller ones scale linearly: a bearing of 9
		/// gives (9 &lt;&lt; 16) / 45 = 13107, about a fifth of the maximum turn.
		/// </summary>
		public int SteerToTarget()
		{
			int heading = GetTargetBearing();
			int turn = (heading >> 16) % 360;
			if (turn > 45) { m_steering["turn"] = 53687091; return heading; }
			if (turn < -45) { m_steering["turn"] = -53687091; return heading; }
			int value = turn << 16;
			value /= 45;
			m_steering["turn"] = Fixed.Mul16(53687091L, value);
			return heading;
		}

		/// <summary>
		/// Bearing from the mech's heading to the target heading, wrapped once into ±Fixed.Deg180.
		/// A pilot on autopilot uses the route from Host.Mechs.Route instead of m_targetInfo.
		/// </summary>
		public int GetTargetBearing()
		{
			int heading = ((IsPilot && m_autopilot != 0)
				? Host.Mechs.Route(this) : m_targetInfo).m_heading - m_heading;
			// This wraps into ±180 degrees.
			if (heading > Fixed.Deg180) heading -= Fixed.Deg360;
			else if (heading < -Fixed.Deg180) heading += Fixed.Deg360;
			return heading;
		}

		/// <summary>
		/// Tells whether a target no longer needs attention. Selectors, and codes whose index or
		/// kind matches nothing, count as done. Checks 1, 2, 4 and 0x1000 never finish a nav, and
		/// finish players and things that have flag bit 4. Checks 8 and 256 finish any kind with
		/// bit 32. Other checks never finish. So a nav marked reached by RunAutopilot (bit 32) is
		/// done under check 8 but not under check 2.
		/// </summary>
		public static bool IsTargetDone(int p_target, int p_check)
		{
			int type = p_target & 0xff00;
			int index = p_target & 0xff;
			if ((type & 0xf000) != 0) return true;
			int flags = 0;
			bool found = false;
			switch (type)
			{
			case c_aiTargetPlayer: // player
				if (index < SimMain.PlayerCount)
				{
					flags = SimMain.PlayerOf(index).m_flags;
					found = true;
				}
				break;
			case c_aiTargetThing: // gamething
				if (index < SimMain.g_world.m_gameThings.Count)
				{
					flags = SimMain.g_world.m_gameThings[index].m_flags;
					found = true;
				}
				break;
			case c_aiTargetNav: // nav
				if (index < SimMain.g_world.m_navs.Count)
				{
					flags = SimMain.g_world.m_navs[index].m_flags;
					found = true;
				}
				break;
			}
			if (!found) return true;
			int required = 0;
			switch (p_check)
			{
			case 1:
			case 2:
			case 4:
			case 0x1000:
				if (type == c_aiTargetNav) return false;
				required = 4;
				break;
			case 8:
			case 256:
				required = 32;
				break;
			}
			return (required & flags) != 0;
		}

		/// <summary>
		/// Cleans up the state being left. Patrol and Follow release their owned nav points. Attack
		/// ends its maneuver and centres the turn and torso inputs. A state whose goal is done
		/// reports to the player when flag 16 is set. Flag 16 is then cleared. The exception is
		/// leaving Target with a goal not yet done, where all flags, 16 included, are put back.
		/// </summary>
		public void LeaveAIState()
		{
			int flags = 0;
			ClearAIFire();
			switch (m_aiState)
			{
			case c_aiStatePatrol:
				if (IsTargetDone(m_aiGoal, 4) && (m_aiFlags & 16) != 0)
					StarOrders.SayLancemateReport(10, m_player.m_slot);
				ReleaseNavPoints();
				break;
			case c_aiStateFollow:
				ReleaseNavPoints();
				break;
			case c_aiStateAttack:
				EndManeuver();
				m_steering["turn"] = 0;
				m_steering["torso.pitch"] = 0;
				m_steering["torso.yaw"] = 0;
				if (IsTargetDone(m_aiGoal, 8) && (m_aiFlags & 16) != 0)
					StarOrders.SayLancemateReport(10, m_player.m_slot);
				break;
			case c_aiStateRecon:
				if (IsTargetDone(m_aiGoal, 8) && (m_aiFlags & 16) != 0)
					StarOrders.SayLancemateReport(10, m_player.m_slot);
				break;
			case c_aiStateTarget:
				if (!IsTargetDone(m_aiGoal, 2)) flags = m_aiFlags;
				else if ((m_aiFlags & 16) != 0)
					StarOrders.SayLancemateReport(10, m_player.m_slot);
				break;
			}
			m_aiFlags = S16(m_aiFlags & ~16);
			// save flags made by leaving state
			m_aiFlags = S16(m_aiFlags | flags);
		}

		/// <summary>
		/// Applies the entry effects of a state and records it. A mech woken from shutdown
		/// (PlayerFlags bit 16) restarts from power state 0 and logs diagnostics when they are
		/// enabled. Mechs on the pilot's star keep only flags 1 and 2 unless they are entering
		/// Attack. m_aiState is written last, so the Target case below still sees the previous
		/// state.
		/// </summary>
		public void EnterAIState(int p_state)
		{
			p_state = U16(p_state);
			if ((PlayerFlags & 16) != 0)
			{
				PlayerFlags &= ~16;
				PowerState = 0;
				m_wokeFromShutdown = true;
				if (Host.World.InertDiagEnabled)
					Debug.Log(string.Format(
						"[InertDiag] #{0} team {1} wakes: AI state {2} -> {3} at mission time {4} objective {5}\n{6}",
						m_player.m_index, m_player.m_team, m_aiState, p_state,
						Objectives.g_missionTime,
						Objectives.CurrentObjective(SimMain.g_world, m_player.m_team),
						Environment.StackTrace));
			}
			if (p_state != c_aiStateAttack && SimMain.IsPilotStar(m_player.m_team)) m_aiFlags &= 3;
			switch (p_state)
			{
			case c_aiStateTarget:
				// The first shot comes 0 to 9 steps of 22 ticks after acquiring, that is 0 to 198
				// ticks.
				m_nextFireTime = SimRandom.RandomIntBelow(10) * 22 + Clock.g_currentClock;
				// The leader looked up is that of team 0 or 1, chosen by SimMain.IsPilot applied
				// to this team number. When that leader is nonzero and a patrolling mech with no
				// anchor starts targeting, it drops an anchor nav where it stands.
				if (Teams.GetTeamLeader(SimMain.g_world, SimMain.IsPilot(m_player.m_team) ? 0 : 1) != 0
					&& m_aiState == c_aiStatePatrol && (m_nav & 4096) != 0)
				{
					// claim an anchor point at the current position
					int result = Teams.AddNavPoint(SimMain.g_world, m_player.m_index,
						(int)m_positionX, (int)m_positionY, (int)m_positionZ);
					if (result != -1)
					{
						// Flag 1 and this owner code let ReleaseNavPoints find the point later.
						// Clearing 0x1000 in m_nav marks the anchor as held, so ReleaseAnchorNav
						// will remove it.
						SimMain.g_world.m_navs[result].m_flags |= 1;
						SimMain.g_world.m_navs[result].m_owner = m_player.m_index | c_aiTargetPlayer;
						m_nav = result | c_aiTargetNav;
					}
				}
				break;
			case c_aiStateFlee:
				// Flag 1 keeps TargetAttacker from pulling a fleeing mech back into combat.
				m_aiFlags = 1;
				break;
			case c_aiStateFollow:
				PlaceFormationNav();
				break;
			case c_aiStatePatrol:
				PlacePatrolNavs();
				break;
			case c_aiStateShutdown:
				m_aiFlags = 1;
				// PlayerFlags bit 16 is what a later EnterAIState checks to wake the mech. OR-ing
				// 3 into a running power state (2) gives 3, shut down.
				PlayerFlags |= 16;
				PowerState |= 3;
				m_steering["drive.throttle"] = 0;
				m_targetInfo.m_distance = 0;
				break;
			case c_aiStateRest:
				PlayerFlags |= 16;
				PowerState |= 3;
				m_steering["drive.throttle"] = 0;
				m_targetInfo.m_distance = 0;
				break;
			case c_aiStateIdle:
				m_steering["drive.throttle"] = 0;
				m_targetInfo.m_distance = 0;
				break;
			}
			g_aiStateTime = Clock.g_currentClock;
			m_aiState = S16(p_state);
		}

		/// <summary>
		/// With an empty stack the state applies at once. Otherwise it is appended for a later pop,
		/// at most two deep, and dropped when the stack is full.
		/// </summary>
		public void QueueAIState(int p_state, int p_target)
		{
			if (m_stackCount == 0) { SetAIState(p_state, S16(p_target), false); return; }
			if (m_stackCount < 2)
			{
				m_stackStates[m_stackCount] = p_state;
				m_stackTargets[m_stackCount] = U16(p_target);
				m_stackCount++;
			}
		}

		/// <summary>
		/// True when any loaded script has a block for this state. It reads the state word of each
		/// of the N header pairs, at words 1, 3, 5 and so on.
		/// </summary>
		public bool HasAIState(int p_state)
		{
			for (int script = 0; script <= 2; script++)
			{
				AiScripts.Script ruleSet = m_ruleSets[script];
				if (ruleSet == null) continue;
				int count = ruleSet.Word(0);
				for (int index = 0; index < count; index++)
				{
					if (ruleSet.Word(index * 2 + 1) == p_state) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Central state change; -1 and states no loaded script handles are ignored. The stack is
		/// pushed or emptied and the old state is left. The target is then resolved while m_aiState
		/// is still the old state, and goal and current target are both set to it. Finally the new
		/// state is entered and the rule list rebuilt for it. A leader told to follow its own
		/// leader idles instead.
		/// </summary>
		public void SetAIState(int p_state, int p_target, bool p_push)
		{
			if (p_state == -1 || !HasAIState(p_state)) return;
			// change ai state
			if (p_push) AiTransitionPush();
			else m_stackCount = 0;
			LeaveAIState();
			if (p_state == c_aiStateFollow && p_target == c_aiTargetMyLeader
				&& Teams.GetTeamLeader(SimMain.g_world, m_player.m_team) == m_player.m_index)
			{ p_state = c_aiStateIdle; p_target = 0; }
			m_aiTarget = U16(ResolveTarget(S16(p_target)));
			m_aiGoal = m_aiTarget;
			EnterAIState(p_state);
			CollectAIRules();
		}

		/// <summary>
		/// Keeps nav codes valid after nav point p_index is removed and later points move down one
		/// index. With p_index 3, the code 0x105 becomes 0x104, while 0x103 and lower stay as they
		/// are.
		/// </summary>
		public void ShiftNavIds(int p_index, bool p_target)
		{
			if ((m_aiTarget & c_aiTargetNav) != 0 && (m_aiTarget & 0xff) > p_index)
				m_aiTarget--;
			if ((m_aiGoal & c_aiTargetNav) != 0 && (m_aiGoal & 0xff) > p_index)
				m_aiGoal--;
			if (p_target && (m_targetInfo.m_target & c_aiTargetNav) != 0 && (m_targetInfo.m_target & 0xff) > p_index)
				m_targetInfo.m_target--;
			if ((m_nav & c_aiTargetNav) != 0 && (m_nav & 0xff) > p_index)
				m_nav--;
		}

		/// <summary>
		/// Removes every nav point flagged 1 and owned by this player, except the held anchor. When
		/// m_nav has bit 0x1000 clear, the point at its index stays.
		/// </summary>
		public void ReleaseNavPoints()
		{
			int owner = m_player.m_index;
			for (int index = 0; index < SimMain.g_world.m_navs.Count; index++)
			{
				NavPoint nav = SimMain.g_world.m_navs[index];
				if ((nav.m_flags & 1) == 0) continue;
				if (nav.m_owner != (owner | c_aiTargetPlayer)) continue;
				if ((m_nav & 0x1000) == 0)
				{
					if ((m_nav & 0xff) != index)
						Teams.RemoveNavPoint(SimMain.g_world, owner, index | c_aiTargetNav);
				}
				else Teams.RemoveNavPoint(SimMain.g_world, owner, index | c_aiTargetNav);
			}
		}

		/// <summary>
		/// Surrounds the current target with four nav points on -X, -Z, +X and +Z, at a distance
		/// equal to its range, and points m_aiTarget at the next nav. Players and navs use
		/// GetTargetRange, which is 10000 for a player; things use a fixed 25000. Other target
		/// kinds, or a missing player or nav, add nothing.
		/// </summary>
		public void PlacePatrolNavs()
		{
			int range = GetTargetRange(S16(m_aiTarget));
			int value = m_aiTarget & 0xff;
			int x, y, z;
			switch (m_aiTarget & 0xf00)
			{
			case c_aiTargetPlayer:
				Mech mech = MechAt(value);
				if (mech == null) return;
				x = (int)mech.m_positionX; y = (int)mech.m_positionY; z = (int)mech.m_positionZ;
				break;
			case c_aiTargetNav:
				if (value >= SimMain.g_world.m_navs.Count) return;
				Vector3Int position = SimMain.g_world.m_navs[value].m_position;
				x = position.x; y = position.y; z = position.z;
				break;
			case c_aiTargetThing:
				Vector3Int position2 = Host.World.ThingPosition(value);
				x = position2.x; y = position2.y; z = position2.z;
				range = 25000;
				break;
			default: return;
			}
			Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x - range, y, z);
			Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x, y, z - range);
			Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x + range, y, z);
			Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x, y, z + range);
			AdvanceNavTarget(c_aiTargetNav);
		}

		/// <summary>
		/// Cycles the nav target forward from p_target and stores the result in m_aiTarget. A
		/// second cycle skips the mech's own anchor.
		/// </summary>
		public void AdvanceNavTarget(int p_target)
		{
			m_targetInfo.m_target = S16(p_target);
			Targeting.CycleNavTarget(this, 1, true);
			if (m_nav == m_targetInfo.m_target)
				Targeting.CycleNavTarget(this, 1, true);
			m_aiTarget = U16(m_targetInfo.m_target);
		}

		/// <summary>
		/// Replaces any owned nav points with one at this mech's team slot and makes it the current
		/// target. If there is no slot or no free nav point, m_aiTarget keeps its old value.
		/// </summary>
		public void PlaceFormationNav()
		{
			ReleaseNavPoints();
			int x, y, z;
			if (Teams.GetTeamSlotPosition(
				SimMain.g_world, m_player.m_index, out x, out z, out y))
			{
				int result = Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x, y, z);
				if (result != -1)
				{
					SimMain.g_world.m_navs[result].m_flags |= 1;
					SimMain.g_world.m_navs[result].m_owner = m_player.m_index | c_aiTargetPlayer;
					m_aiTarget = result | c_aiTargetNav;
				}
			}
		}

		public void ReleaseAnchorNav()
		{
			// Only a held anchor (bit 4096 clear) is released here, and the slot is then reset to
			// 4096, meaning no anchor.
			if ((m_nav & 0x1000) != 0) return;
			Teams.RemoveNavPoint(SimMain.g_world, m_player.m_index, m_nav);
			m_nav = 4096;
		}

		/// <summary>
		/// Marks the pilot as attacking p_target directly, without SetAIState. FindAttacker on the
		/// rammed mech then sees the pilot's goal and Attack state and can strike back. Mechs other
		/// than the pilot are ignored.
		/// </summary>
		public static void RecordAttack(int p_index, int p_target)
		{
			if (!SimMain.IsPilot(p_index)) return;
			Mech mech = MechAt(p_index);
			if (mech == null) return;
			mech.m_aiGoal = U16(p_target | c_aiTargetPlayer);
			mech.m_aiState = c_aiStateAttack;
		}

		/// <summary>
		/// Only one message can wait; later ones are dropped until RunAIRules takes the pending
		/// one.
		/// </summary>
		public void PostAIMessage(int p_message, int p_target, int p_arg)
		{
			if (m_postedMessage != 0) return; // too busy
			m_postedMessage = p_message;
			m_postedTarget = U16(p_target);
		}

		/// <summary>
		/// Gives an order to every player in p_targets and returns how many refused. The order's
		/// own target, dead mechs and mechs whose scripts lack the state count as refusals; missing
		/// mechs and the pilot are skipped silently. Attack only toggles engage-at-will and clears
		/// flags 1 and 2. Other states are set with a push, except Patrol, and then flagged 16 plus
		/// 1 for Target or 16 plus 2 otherwise. Follow also clears engage-at-will.
		/// </summary>
		public int OrderPlayers(int p_targets, int p_state, int p_target)
		{
			int refused = 0;
			int player = -1;
			while ((player = NextTarget(p_targets, player)) != -1)
			{
				if ((player & c_aiTargetPlayer) == 0) continue;
				if (S16(p_target) == player)
				{
					// leave self out of order
					refused++;
					continue;
				}
				Mech mech = MechAt(player & 0xff);
				if (mech == null || mech.IsPilot) continue;
				if (mech.m_aiState == c_aiStateDead || !mech.HasAIState(p_state))
				{
					refused++;
					continue;
				}
				if (p_state == c_aiStateAttack)
				{
					mech.m_engageAtWill = (mech.m_engageAtWill == 0) ? 1 : 0;
					mech.m_aiFlags = S16(mech.m_aiFlags & ~3);
				}
				else
				{
					mech.m_aiFlags = 0;
					mech.SetAIState(p_state, p_target, p_state != c_aiStatePatrol);
					if (p_state == c_aiStateTarget) mech.m_aiFlags |= 16 + 1;
					else
					{
						if (p_state == c_aiStateFollow) mech.m_engageAtWill = 0;
						mech.m_aiFlags |= 16 + 2;
					}
				}
			}
			return refused;
		}

		/// <summary>
		/// Swings the torso of a type 1 mech back and forth while it travels. m_maneuverEnd serves
		/// as the step timer and m_maneuverParam as the direction. A step of 327680 comes every 32
		/// ticks when moving and every 64 when stopped, and the direction reverses past 45 &lt;&lt;
		/// 16. A timer left further out by another maneuver is pulled in first.
		/// </summary>
		public void SweepTorso()
		{
			int seconds = m_steering["drive.throttle"] == 0 ? 64 : 32;
			if (m_type != 1) return;
			if (m_maneuverEnd > seconds + Clock.g_currentClock)
				m_maneuverEnd = seconds + Clock.g_currentClock;
			if (m_maneuverEnd > Clock.g_currentClock) return;
			if (m_maneuverParam != 0) m_steering["torso.yaw"] += 327680;
			else m_steering["torso.yaw"] -= 327680;
			if (Math.Abs(m_steering["torso.yaw"]) > 45 * 65536)
				m_maneuverParam = (m_maneuverParam != 0) ? 0 : 1;
			m_maneuverEnd = seconds + Clock.g_currentClock;
		}

		/// <summary>
		/// AI firing and torso aim for one tick; the host may take over completely. When the fire
		/// timer has passed, a gap from 0 to gunnery - 1 is rolled and the next chance is set gap *
		/// 22 ticks ahead. To fire, the torso must be within 10 &lt;&lt; 16 of the bearing with an
		/// acceptable pitch. The goal must be a pilot or pass a 1-in-3 roll, the gap must be 0, and
		/// DecideAIFire must agree. Skill flag 4 also requires line of sight.
		/// </summary>
		public bool RunAIWeapons(int p_heading)
		{
			bool held;
			if (Host.Ai.RunWeapons(this, p_heading, out held)) return held;
			bool fire = false;
			int gap = 0;
			if (m_nextFireTime <= Clock.g_currentClock)
			{
				gap = SimRandom.RandomIntBelow(m_gunnery);
				m_nextFireTime = gap * 22 + Clock.g_currentClock;
				// ensure torso can fire
				int value = p_heading - TorsoTwist;
				if (value < 10 * 65536 && value > -10 * 65536
					&& Host.Ai.AimPitchOk(this))
				{
					if (SimMain.IsPilot(m_aiGoal & 0xff) || SimRandom.RandomIntBelow(3) == 0)
					{
						SetTarget(S16(m_aiGoal));
						if (!Host.Ai.Fire(this, gap, ref fire)
							&& gap == 0 && DecideAIFire())
						{
							if (!m_skillFlags[4] || CanSeeTarget(true))
							{
								m_steering[Host.Ai.FireKey(this)] = 1;
								fire = true;
							}
						}
					}
				}
			}
			// The gap jitters the aim only on ticks that fired; otherwise the torso follows the
			// bearing exactly.
			if (!fire) gap = 0;
			m_steering["torso.yaw"] = AimTorsoPan(p_heading, gap) * 11520;
			m_steering["torso.pitch"] = -(AimTorsoTilt(gap) * 3840);
			return fire;
		}

		/// <summary>
		/// Decides whether the AI fires its selected weapon, trying at most m_weaponCount slots. A
		/// slot qualifies when the target is in band 1 or 2, heat stays below 65, and the weapon is
		/// ready with ammo. It must also pass a 1-in-(recycle / 90 + 1) roll, so recycle 270 fires
		/// one time in four. Each failure moves to the next slot in the group, wrapping to the next
		/// group. A guided shot may set lock flag 128 at low gunnery.
		/// </summary>
		public bool DecideAIFire()
		{
			if (m_config == null || m_selectedWeapon < 0) return false;
			bool shouldFire = false;
			int type = 0;
			for (int index = 0; index < m_config.m_weaponCount && !shouldFire; index++)
			{
				shouldFire = true;
				WeaponSlot slot = m_config.m_weapons[m_selectedWeapon];
				type = slot.m_type;
				WeaponDef def = WeaponDef.Of(type);
				int range = GetTargetRangeBand(def);
				if (range != 1 && range != 2) shouldFire = false;
				if (shouldFire)
				{
					shouldFire = false;
					// The sum is shifted after the addition, so weapon heat plus current heat must
					// stay under 65 whole units.
					if (!Host.Ai.DecideFire(this, slot, def, ref shouldFire)
						&& (def.m_heatFx + m_heat >> 16) < 65
						&& IsSelectedWeaponReady() == 1 && slot.m_ammo != 0
						&& SimRandom.RandomIntBelow(def.m_recycle / 90 + 1) == 0) shouldFire = true;
				}
				if (!shouldFire) SelectNextWeaponInGroup(true);
			}
			if (shouldFire)
			{
				// aim up (hack)
				if (type == 0) m_steering["torso.pitch"] += 122880;
				else if (type == 4) m_steering["torso.pitch"] += 245760;
				if (WeaponDef.Of(type).m_guided != 0)
				{
					if (m_gunnery <= 4
						&& SimRandom.RandomIntBelow(m_gunnery + 1) == 0)
						m_flags |= 128;
					if (m_aiGoal == (SimMain.g_localPlayerId | c_aiTargetPlayer))
						CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(111), 100, 64, 5, 50);
				}
			}
			return shouldFire;
		}

		/// <summary>
		/// Band 1 occurs only at exactly long range. With short range 1000 and long range 5000, a
		/// distance of 500 gives 3, 3000 gives 2, 5000 gives 1 and 6000 gives 0.
		/// </summary>
		public int GetTargetRangeBand(WeaponDef p_weapon)
		{
			// 0 = too far, 1 = good, 2 = ok, 3 = too close
			if (m_targetInfo.m_distance < p_weapon.m_shortRange) return 3;
			if (m_targetInfo.m_distance < p_weapon.m_longRange) return 2;
			if (m_targetInfo.m_distance > p_weapon.m_longRange) return 0;
			return 1;
		}

		/// <summary>
		/// With p_ahead the target must lie in the front half relative to heading plus torso twist.
		/// An angle strictly between 90 &lt;&lt; 16 and 270 &lt;&lt; 16 counts as behind. Line of
		/// sight is then tested from the mech's own height.
		/// </summary>
		public bool CanSeeTarget(bool p_ahead)
		{
			int angle = (m_heading + TorsoTwist - m_targetInfo.m_heading + Fixed.Deg360) % Fixed.Deg360;
			if (p_ahead && (angle < 270 * 65536 && angle > 90 * 65536)) return false;
			return HasLineToTarget((int)m_positionY);
		}

		/// <summary>
		/// Casts a segment from the mech at height p_y to the target position; no hit means clear.
		/// A hit also counts as clear when its shape has kind bit 0x100 and belongs to the targeted
		/// player. The same holds for kind bit 0x200 and the targeted thing. Any other hit blocks.
		/// </summary>
		public bool HasLineToTarget(int p_y)
		{
			CollisionRay ray = CollisionRay.BuildRayFromSegment(
				FixVec.FromUnits((int)m_positionX, p_y, (int)m_positionZ),
				FixVec.FromUnits(m_targetInfo.m_position));
			ray.BuildRayFixed();
			Shape hit;
			if (ShapeCollision.TestSegmentCollision(ref ray, out hit, m_player.m_index)
				&& hit != null)
			{
				int hitKind = hit.Kind;
				int target = m_targetInfo.m_target;
				if ((hitKind & c_aiTargetNav) != 0 && (target & c_aiTargetPlayer) != 0)
					return hit.Owner == (target & 0xff);
				else if ((hitKind & c_aiTargetPlayer) != 0 && (target & c_aiTargetThing) != 0)
					return hit.Owner == (target & 0xff);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Drives the mech along its nav route while m_autopilot is set. Mode 1 first skips navs
		/// already marked reached (flag 32) and gives up with bit 0x1000 when the cycle comes back
		/// to its start. Inside the current nav's radius, a pilot marks the nav reached for its
		/// team, plays a sound and cycles on. A cycle that wraps to a lower index ends the route
		/// and stops the mech.
		/// </summary>
		public void RunAutopilot()
		{
			if (m_autopilot == 0) return;
			PlayerTargetInfo nav = Host.Mechs.Route(this);
			if (m_autopilot == 1)
			{
				if ((nav.m_target & c_aiTargetNav) == 0 || (nav.m_target & 0x1000) != 0)
				{
					Targeting.CycleNavTarget(this, 0, false);
					int initial = nav.m_target & 0xff, index = initial;
					while (index < SimMain.g_world.m_navs.Count
						&& (SimMain.g_world.m_navs[index].m_flags & 32) != 0)
					{
						// cycle to next nav point
						Targeting.CycleNavTarget(this, 1, false);
						// The loop reads nav.m_target again after each cycle call.
						index = nav.m_target & 0xff;
						if (index == initial)
						{
							// flag no waypoints accessible
							nav.m_target |= 0x1000;
							return;
						}
					}
				}
				if ((nav.m_target & c_aiTargetNav) != 0)
				{
					int target = nav.m_target & 0xff, start = target;
					if (target < SimMain.g_world.m_navs.Count
						&& SimMain.g_world.m_navs[target].m_radius > nav.m_distance && IsPilot)
					{
						NavPoint point = SimMain.g_world.m_navs[target];
						if ((point.m_flags & 32) == 0)
						{
							point.m_flags |= 32;
							point.m_teamsReached |= 1 << m_player.m_team;
							CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(231), 100, 64, 5, 80);
						}
						Targeting.CycleNavTarget(this, 1, false);
						if ((nav.m_target & 0xff) < start)
						{
							m_autopilot = 0;
							nav.m_target |= 0x1000;
							m_steering["drive.throttle"] = 0;
							m_steering["drive.throttle.hold"] = 1;
							return;
						}
					}
				}
			}
			// While avoiding, m_maneuverFlag records that the throttle was overridden. On the
			// first clear tick the throttle saved in m_maneuverParam is restored, and every clear
			// tick saves it again.
			if (!AvoidObstacles())
			{
				SteerToTarget();
				if (m_maneuverFlag == 1)
				{
					m_steering["drive.throttle"] = m_maneuverParam;
					m_maneuverFlag = 0;
				}
				m_maneuverParam = m_steering["drive.throttle"];
			}
			else m_maneuverFlag = 1;
		}

		/// <summary>
		/// Sets the route heading to where the torso faces, wrapped into 0 to Fixed.Deg360, unless
		/// autopilot mode 1 is driving.
		/// </summary>
		public void PunchInAutoHeading()
		{
			if (m_autopilot == 1) return;
			// copy torso twist to nav steering
			PlayerTargetInfo nav = Host.Mechs.Route(this);
			nav.m_heading = (m_heading + Fixed.Deg360 + m_torsoTwist.m_value) % Fixed.Deg360;
		}

		/// <summary>
		/// Maneuver RunManeuver should switch to. 0 means none, -2 asks ChooseManeuver to flee, and
		/// any other value is started next. Since 0 means none, c_maneuverStupid can never be
		/// queued here.
		/// </summary>
		public int m_nextManeuver;
		/// <summary>
		/// Clock tick at which the current maneuver ends, 0 for none. SweepTorso also uses it as
		/// its step timer.
		/// </summary>
		public int m_maneuverEnd;
		/// <summary>
		/// Per-maneuver timer. Behind places its nav again and Asrp swaps sides when it passes,
		/// Wpeek hovers until it, and Circle rechecks its centre on it.
		/// </summary>
		public int m_maneuverTimer;
		/// <summary>
		/// Scratch value whose meaning depends on the maneuver. It holds the flank place times 2
		/// for Behind, the side ±1 for Asrp, Wpeek's phase and Adfa's landing count. SweepTorso
		/// keeps its direction here and RunAutopilot its saved throttle.
		/// </summary>
		public int m_maneuverParam;
		/// <summary>
		/// Also depends on the maneuver: Behind's phase (-1 pick a place, 0 travel, 1 face the
		/// duelist), the jump-in that Adfa should follow, and RunAutopilot's avoidance marker.
		/// </summary>
		public int m_maneuverFlag;
		/// <summary>
		/// Obstacle that AvoidObstacles is steering around; it is cleared once the forward probe
		/// and the target bearing are clear again.
		/// </summary>
		public Shape m_avoidShape;
		/// <summary>
		/// Next tick at which AvoidObstacles probes again; until then it returns its last answer.
		/// </summary>
		public int m_nextAvoidCheck;
		/// <summary>
		/// Side chosen for the current avoidance, +1 or -1, or 0 when not avoiding.
		/// </summary>
		public int m_avoidSide;
		/// <summary>
		/// While true the maneuver owns the jets: JumpToTurn will not cut them and IsStuck reports
		/// false.
		/// </summary>
		public bool m_controlsJets;
		/// <summary>
		/// Distance GetClosingRate saved for its next call; StartManeuver resets it to 0.
		/// </summary>
		public int m_lastTargetDistance;
		public IMechHost m_host;

		/// <summary>
		/// Sets up a type 3 machine: ramped torso and pitch, ten weapon slots, power state 0 so
		/// LateUpdateArtillery starts a reboot, and AI. m_topSpeed is zeroed last, after
		/// InitializeAI, so the machine never drives and AvoidObstacles always returns false.
		/// </summary>
		public void FirstArtillery()
		{
			m_torsoTwist = new Ramp(0, 0.8);
			m_torsoPitch = new Ramp(0, 0.8);
			m_selectedWeapon = 0;
			m_heat = 0;
			m_lastSelectedWeapon = 0;
			if (m_config != null) m_config.m_weaponCount = 10;
			m_collisionTicks = 0;
			m_flags = 8192;
			PowerState = 0; m_stateTime = 0;
			m_deltaHeat = 0;
			m_autopilot = 0;
			m_velocityY = 0;
			UpdateHeadingTrig();
			m_host.PoseMech(true);
			m_steering["mech.autopilot"] = 0;
			m_steering["drive.throttle"] = 0;
			m_steering["nav.next"] = 0;
			InitializeAI();
			m_topSpeed = 0;
		}

		/// <summary>
		/// Advances the torso ramps and turns the pitch and torso objects to match; artillery never
		/// changes position.
		/// </summary>
		public void UpdateArtillery()
		{
			m_deltaHeat = 0;
			m_torsoTwist.UpdateRamp();
			m_torsoPitch.UpdateRamp();
			int pitch = m_torsoPitch.m_value, twist = m_torsoTwist.m_value;
			if (m_pitchObj != null) Host.Anim.SetObjRotationFixed(m_pitchObj, pitch, 0, 0);
			if (m_torsoObj != null) Host.Anim.SetObjRotationFixed(m_torsoObj, 0, twist, 0);
		}

		/// <summary>
		/// Late update for type 3: AI first, then firing, targeting and torso control while
		/// running, then heat and the power state machine. Unlike a walking mech, a shut-down
		/// machine (3) is switched back to 0 on the next tick and reboots.
		/// </summary>
		public void LateUpdateArtillery()
		{
			UpdateAI();
			if (PowerState == 2) // running
			{
				UpdateWeaponFireState();
				if (m_player.m_aiMode != 2)
				{
					// A player-driven machine keeps its target while Targeting can still update
					// it. An AI-driven one has the target cleared here after UpdateAI set it.
					if (m_targetInfo.m_target != 0
						&& (m_targetInfo.m_target & 0x1000) == 0
						&& !Targeting.UpdateTarget(this))
						m_targetInfo.m_target = 0;
				}
				else m_targetInfo.m_target = 0;
				UpdateWeaponLock();
				m_autopilot = 0;
				m_steering["mech.autopilot"] = 0;
				if ((m_flags & 4) != 0 && (m_flags & 8) == 0)
					 m_steering["drive.throttle"] = 0;
				int steer = m_steering["torso.yaw"];
				// With a full-circle torso the ramp value moves by whole turns so it takes the
				// short way. Steering to 350 << 16 from 10 << 16 wraps the delta to -20 << 16; the
				// value becomes 370 << 16 and ramps down to 350 << 16.
				if (m_maxTorsoTwist >= Fixed.Deg360)
				{
					int delta = steer - m_torsoTwist.m_value;
					while (delta > Fixed.Deg180) delta -= Fixed.Deg360;
					while (delta < -Fixed.Deg180) delta += Fixed.Deg360;
					m_torsoTwist.m_target = steer;
					m_torsoTwist.m_value = steer - delta;
				}
				else m_torsoTwist.m_target = ClampMagnitude(steer, m_maxTorsoTwist);
				m_torsoPitch.m_target = m_steering["torso.pitch"];
			}
			else
			{
				m_torsoTwist.m_target = 0;
				m_torsoPitch.m_target = 0;
				m_steering["drive.throttle"] = 0;
				m_steering["torso.yaw"] = 0;
				m_steering["torso.pitch"] = 0;
			}
			CalculateHeat();
			// change powerstate if necessary
			switch (PowerState)
			{
			case 0: // just switched on
				PowerState = 1; // rebooting
				// A reboot takes 1086 to 1447 ticks.
				m_stateTime = Clock.g_currentClock + SimRandom.RandomIntBelow(362) + 1086;
				break;
			case 1: // rebooting
				if (m_stateTime < Clock.g_currentClock)
					PowerState = 2; // running
				break;
			case 3: // shut down
				PowerState = 0; // switched on again
				break;
			case 4: // destroyed
				// Wreck smoke runs for 1810 ticks from the first destroyed tick.
				if (m_stateTime == 0) m_stateTime = Clock.g_currentClock + 1810;
				if (m_stateTime > Clock.g_currentClock) EmitWreckSmoke();
				break;
			}
		}

		/// <summary>
		/// Sets up a type 7 machine. The speed, throttle and turn-rate ramps are reused to hold X,
		/// Y and Z position, each starting at the current coordinate, and the heading is fixed.
		/// </summary>
		public void FirstDoor()
		{
			m_selectedWeapon = 0;
			m_heat = 0;
			m_mobility = 65536;
			m_lastSelectedWeapon = 0;
			if (m_config != null) m_config.m_weaponCount = 0;
			m_collisionTicks = 0;
			m_flags = 0;
			PowerState = 0; m_stateTime = 0;
			m_deltaHeat = 0;
			m_autopilot = 0;
			m_velocityY = 0;
			m_host.PoseDoor();
			m_speed = new Ramp((int)m_positionX, 0.3);
			m_throttle = new Ramp((int)m_positionY, 0.3);
			m_turnRate = new Ramp((int)m_positionZ, 0.3);
			m_headingSin = 0;
			m_headingCos = 65536;
			InitializeAI();
		}

		/// <summary>
		/// Moves the door while running by copying its three position ramps into the position.
		/// </summary>
		public void UpdateDoor()
		{
			if (PowerState != 2) return; // running
			m_speed.UpdateRamp();
			m_throttle.UpdateRamp();
			m_turnRate.UpdateRamp();
			m_positionX = m_speed.m_value;
			m_positionY = m_throttle.m_value;
			m_positionZ = m_turnRate.m_value;
			m_host.PoseDoor();
			UpdateHeadingTrig();
		}

		public void LateUpdateDoor()
		{
			UpdateAI();
			if (PowerState == 2) // running
			{
				MissionObjective objective
					= Objectives.CurrentObjectiveOf(SimMain.g_world, m_player.m_team);
				m_targetInfo.m_target = 0;
				m_steering["mech.autopilot"] = 0;
				// see nav needs to move towards
				if (objective != null && objective.m_type == c_aiTargetNav
					&& objective.m_targetCount > 0 && (objective.m_targets[0] & 0xff00) == c_aiTargetNav)
				{
					int nav = objective.m_targets[0] & 0xff;
					if (nav < SimMain.g_world.m_navs.Count)
					{
						Vector3Int center = SimMain.g_world.m_navs[nav].m_position;
						int dx = center.x - (int)m_positionX;
						int dy = center.y - (int)m_positionY;
						int dz = center.z - (int)m_positionZ;
						// normalize targets position to the door's max distance
						int step = Fixed.Div16(m_topSpeed * (long)Clock.g_deltaTime, 6913688L);
						if (!InRadius.IsWithinRadius(dx, dy, dz, step))
						{
							NormalizeVectorGuarded(ref dx, ref dy, ref dz);
							dx = (int)m_positionX + Fixed.Mul16(dx, step);
							dy = (int)m_positionY + Fixed.Mul16(dy, step);
							dz = (int)m_positionZ + Fixed.Mul16(dz, step);
						}
						else { dx = center.x; dy = center.y; dz = center.z; }
						m_speed.m_target = dx;
						m_throttle.m_target = dy;
						m_turnRate.m_target = dz;
					}
				}
			}
			switch (PowerState)
			{
			case 0: // just switched on
				PowerState = 2; // running
				m_stateTime = 0;
				break;
			case 1: // rebooting
			case 3: // shut down
				PowerState = 2; // running
				break;
			case 4: // destroyed
				if (m_stateTime == 0) m_stateTime = Clock.g_currentClock + 1810;
				if (m_stateTime > Clock.g_currentClock) EmitWreckSmoke();
				break;
			}
		}

		public static void NormalizeVectorGuarded(ref int p_x, ref int p_y, ref int p_z)
		{
			int len = ApproxLen.ApproximateVectorLength(p_x, p_y, p_z);
			if (len <= 0) return;
			p_x = Fixed.Div16(p_x, len);
			p_y = Fixed.Div16(p_y, len);
			p_z = Fixed.Div16(p_z, len);
		}

		public static void IntegrateMidpoint(ref int p_position, ref int p_velocity, int p_acceleration, int p_time)
		{
			unchecked
			{
				uint acceleratedDelta = (uint)((long)p_acceleration * p_time);
				uint velocity = (uint)p_velocity;
				// position advances at the midpoint velocity
				int midVelocity = ((int)acceleratedDelta >> 1) + (int)velocity;
				p_velocity = (int)(velocity + acceleratedDelta);
				p_position = p_position + (int)(((long)midVelocity * p_time) >> 16);
			}
		}

		public static readonly ManeuverTable[] g_maneuverTables = new ManeuverTable[]
		{
			new ManeuverTable { Source = () => StandardManeuvers, m_followOnly = 7 },
			new ManeuverTable { Source = () => PlainManeuvers },
			new ManeuverTable { Source = () => PlainManeuvers },
			new ManeuverTable { Source = () => PlainManeuvers },
			new ManeuverTable { Source = () => OrbitManeuvers },
			new ManeuverTable { Source = () => PlainManeuvers },
			new ManeuverTable { Source = () => PlainManeuvers },
			new ManeuverTable { Source = () => FlankManeuvers },
			new ManeuverTable { Source = () => FeatherweightManeuvers, m_followOnly = 7 }
		};
		public int m_nav = 4096;
		public int m_maneuver = -1;
		public int m_lastManeuver = -1;
		public int m_probeScale = 1;
		public readonly bool[] m_skillFlags = new bool[7];
		public readonly int[] m_placesTaken = new int[8];

		public readonly Transform[] m_objects = new Transform[8];
		public bool m_singleWeaponFire = true;
		public int m_gravity = 1940;
		public int m_collidedWith = -1;
		public int m_headingCos = 65536;
		public int m_mobility = 65536;
		public int m_killer = -1;

		public static int[,] ProbeRays
		{
			get
			{
				if (s_probeRays != null) return s_probeRays;
				ProbeRay[] typed = SimTables.PilotProbeRays;
				int[,] values = new int[typed.Length, 2];
				for (int i = 0; i < typed.Length; i++)
				{
					values[i, 0] = typed[i].dx;
					values[i, 1] = typed[i].dz;
				}
				return s_probeRays = values;
			}
		}

		public static ManeuverFile Maneuvers
		{
			get { return SimTables.PilotManeuvers; }
		}

		public static int[][] Rows(ManeuverStep[] p_steps)
		{
			int[][] rows = new int[p_steps.Length][];
			for (int index = 0; index < p_steps.Length; index++)
			{
				int[] entry = new int[2 + p_steps[index].followers.Length];
				entry[0] = p_steps[index].maneuver;
				entry[1] = p_steps[index].followerCount;
				Array.Copy(p_steps[index].followers, 0, entry, 2,
					p_steps[index].followers.Length);
				rows[index] = entry;
			}
			return rows;
		}

		public static int[][] StandardManeuvers { get
		{
			return s_standardManeuvers ?? (s_standardManeuvers = Rows(Maneuvers.standard));
		} }

		public static int[][] FeatherweightManeuvers { get
		{
			return s_featherweightManeuvers
				?? (s_featherweightManeuvers = Rows(Maneuvers.featherweight));
		} }

		public static int[][] PlainManeuvers { get
		{
			return s_plainManeuvers ?? (s_plainManeuvers = Rows(Maneuvers.plain));
		} }

		public static int[][] OrbitManeuvers { get
		{
			return s_orbitManeuvers ?? (s_orbitManeuvers = Rows(Maneuvers.orbiting));
		} }

		public static int[][] FlankManeuvers { get
		{
			return s_flankManeuvers ?? (s_flankManeuvers = Rows(Maneuvers.flanking));
		} }

		public readonly PlayerTargetInfo m_targetInfo = new PlayerTargetInfo();

		public void RunManeuver(int p_target)
		{
			bool finished = false;
			if (m_maneuver != -1)
			{
				switch (m_maneuver)
				{
				case c_maneuverStupid:
					BrakeFall();
					ManeuverStupid(p_target);
					break;
				case c_maneuverBehind:
					if (m_maneuverTimer <= Clock.g_currentClock)
					{
						// update nav target
						ReleaseNavPoints();
						Mech duelist = MechAt(m_aiGoal & 0xff);
						if (duelist != null && m_maneuverParam != 0)
							duelist.m_placesTaken[m_maneuverParam / 2]
								= (sbyte)(duelist.m_placesTaken[m_maneuverParam / 2] - 1);
						m_maneuverTimer = Clock.g_currentClock + 543;
						if (m_maneuverFlag == -1)
						{
							m_maneuverParam = ChooseFlankPlace();
							m_maneuverFlag = 0;
						}
						PlaceOffsetNav(m_aiGoal, m_maneuverParam, 15000);
						if (duelist != null)
							duelist.m_placesTaken[m_maneuverParam / 2]
								= (sbyte)(duelist.m_placesTaken[m_maneuverParam / 2] + 1);
					}
					BrakeFall();
					ManeuverBehind(p_target);
					break;
				case c_maneuverAchick:
					BrakeFall();
					if (ManeuverAchick(p_target)) finished = true;
					break;
				case c_maneuverAsrp:
					BrakeFall();
					if (ManeuverAchick(p_target)) finished = true;
					if (!AvoidObstacles())
						m_steering["turn"] += m_maneuverParam * 29491200;
					// swap sides
					if (m_maneuverTimer <= Clock.g_currentClock)
					{
						m_maneuverParam = -m_maneuverParam;
						m_maneuverTimer = Clock.g_currentClock + 543;
					}
					break;
				case c_maneuverAjmpin:
					if (ManeuverAjmpin(p_target)) finished = true;
					break;
				case c_maneuverSprint:
					if (ManeuverSprint(p_target)) finished = true;
					break;
				case c_maneuverAdfa:
					if (ManeuverAdfa(p_target) || m_jumpFuel <= 0) finished = true;
					break;
				case c_maneuverKama:
					if (ManeuverKama(p_target)) finished = true;
					break;
				case c_maneuverWchick:
					BrakeFall();
					if (ManeuverWchick(p_target)) finished = true;
					break;
				case c_maneuverWbackp:
					BrakeFall();
					if (ManeuverWbackp(p_target)) finished = true;
					break;
				case c_maneuverWpeek:
					if (ManeuverWpeek(p_target)) finished = true;
					break;
				case c_maneuverAvoid:
					ManeuverAvoid(p_target);
					break;
				case c_maneuverCircle:
					BrakeFall();
					if (ManeuverCircle(p_target)) finished = true;
					break;
				}
				// run out of ammo:
				if (m_topSpeed != 0 && IsOutOfAmmo()
					&& !m_controlsJets && m_maneuver != c_maneuverKama && m_aiState != c_aiStateFlee)
				{
					if (SimRandom.RandomIntBelow(4) != 0 && m_lastManeuver != c_maneuverAdfa && CanJump(40))
					{
						m_nextManeuver = c_maneuverAjmpin;
						m_maneuverFlag = 1;
					}
					else
					{
						m_nextManeuver = SimRandom.RandomIntBelow(2) != 0 ? c_maneuverKama : -2;
						if (!m_skillFlags[5]) m_nextManeuver = -2;
					}
				}
				if (m_type == 1 && IsStuck())
					finished = true;
				if (m_maneuverEnd != 0 && m_maneuverEnd <= Clock.g_currentClock)
					finished = true;
				if (m_nextManeuver != 0) finished = true;
				if (finished) EndManeuver();
			}
			else
			{
				m_maneuver = ChooseManeuver();
				if (m_maneuver != -1) StartManeuver();
			}
		}

		public void InitializeManeuvers()
		{
			m_maneuver = -1;
			m_lastManeuver = -1;
			m_nextManeuver = 0;
			m_avoidShape = null;
			m_avoidSide = 0;
			m_probeScale = 1;
			m_nextAvoidCheck = 0;
			Array.Clear(m_placesTaken, 0, m_placesTaken.Length);
			if (m_piloting < 1 || m_piloting > 4) m_piloting = 1;
			m_skillFlags[0] = m_piloting <= 3;
			m_skillFlags[1] = m_piloting <= 3;
			m_skillFlags[2] = m_piloting <= 2;
			m_skillFlags[3] = m_type == 1 && !(m_piloting > 5);
			m_skillFlags[4] = m_piloting <= 4;
			m_skillFlags[5] = m_type == 1 && !(m_piloting > 1);
			m_skillFlags[6] = m_piloting <= 5;
			Host.Ai.ManeuversInitialized(this);
		}

		public int ChooseManeuver()
		{
			int maneuver;
			ManeuverTable mTable
				= (m_type >= 1 && m_type <= 8)
				? g_maneuverTables[m_type - 1] : g_maneuverTables[1];
			if (m_config != null && m_config.m_tons == 1) mTable = g_maneuverTables[8];
			mTable = Host.Ai.ManeuverTableOf(this, mTable);
			do
			{
				SetTarget(S16(m_aiTarget));
				if (m_nextManeuver != 0)
				{
					maneuver = -1;
					if (m_nextManeuver == -2)
					{
						SetAIState(c_aiStateFlee, S16(m_aiGoal), false);
						m_aiFlags = 1;
					}
					else maneuver = m_nextManeuver;
					m_nextManeuver = 0;
					break;
				}
				if (m_type == 1)
				{
					if (IsStuck())
					{
						maneuver = c_maneuverAvoid;
						break;
					}
					if ((m_aiGoal & c_aiTargetPlayer) == 0)
					{
						// only attack players
						maneuver = c_maneuverStupid;
						break;
					}
					if (CanJump(20) && m_skillFlags[1] && IsBelowHiddenTarget()
						&& HasLineToTarget(m_targetInfo.m_position.y))
					{
						maneuver = m_lastManeuver == c_maneuverStupid
							? c_maneuverWpeek : c_maneuverStupid;
						if (maneuver != c_maneuverStupid || SimRandom.RandomIntBelow(2) == 0) break;
						maneuver = c_maneuverWbackp;
						break;
					}
				}
				int index;
				if (m_lastManeuver == -1)
				{
					index = SimRandom.RandomIntBelow(mTable.m_count
						- mTable.m_followOnly);
					maneuver = mTable.m_entries[index][0];
				}
				else
				{
					index = FindManeuver(mTable, m_lastManeuver);
					if (index == -1) index = 0;
					maneuver = mTable.m_entries[index][
						2 + SimRandom.RandomIntBelow(mTable.m_entries[index][1])];
				}
				// follow a fast jump-in with a death from above
				if (m_lastManeuver == c_maneuverAjmpin && m_maneuverFlag == 1)
				{
					maneuver = c_maneuverAdfa;
					break;
				}
				if (maneuver == c_maneuverAjmpin)
				{
					// repick
					if (!CanJump(20) || !m_skillFlags[1]) maneuver = -1;
				}
				if (maneuver == c_maneuverAjmpin && GetTargetBearing() > m_maxTorsoTwist)
					maneuver = c_maneuverStupid;
				if (maneuver == c_maneuverAsrp && m_maxTorsoTwist < 655360) maneuver = c_maneuverAchick;
				if (maneuver == c_maneuverAdfa && m_onGround) maneuver = c_maneuverStupid;
			}
			while (maneuver == -1);
			return maneuver;
		}

		public static int FindManeuver(ManeuverTable p_table, int p_id)
		{
			for (int index = 0; index < p_table.m_count; index++)
				if (p_table.m_entries[index][0] == p_id) return index;
			return -1;
		}

		public void StartManeuver()
		{
			m_aiGoal = m_aiTarget;
			m_maneuverTimer = 0;
			m_maneuverFlag = m_maneuverParam = m_lastTargetDistance = 0;
			m_controlsJets = false;
			m_maneuverEnd = Clock.g_currentClock + 9050;
			switch (m_maneuver)
			{
			case c_maneuverStupid:
				m_maneuverEnd = (SimRandom.RandomIntBelow(5) + 8) * Clock.TicksPerSecond + Clock.g_currentClock;
				break;
			case c_maneuverBehind:
				m_maneuverEnd = Clock.g_currentClock + 3620;
				m_maneuverFlag = -1;
				break;
			case c_maneuverAsrp:
				// randomly go left or right
				m_maneuverParam = SimRandom.RandomIntBelow(2) != 0 ? 1 : -1;
				break;
			case c_maneuverAjmpin:
				m_steering["drive.throttle"] = 0;
				m_steering["turn"] = 0;
				m_controlsJets = true;
				SetJumpJets(true);
				m_maneuverEnd = Clock.g_currentClock + 905;
				break;
			case c_maneuverSprint:
				m_steering["turn"] = 0;
				m_controlsJets = true;
				if (m_maneuverParam == 0 || m_maneuverParam == 2)
					m_steering["jets.left"] = 1;
				else m_steering["jets.fore"] = 1;
				SetJumpJets(true);
				m_maneuverEnd = Clock.g_currentClock + 362;
				break;
			case c_maneuverAdfa:
				GetClosingRate();  // init closing rate
				m_controlsJets = true;
				break;
			case c_maneuverWbackp:
				m_maneuverEnd = (SimRandom.RandomIntBelow(11) + 10) * Clock.TicksPerSecond + Clock.g_currentClock;  // 10-20 seconds
				m_steering["reverse"] = 1;
				break;
			case c_maneuverWchick:
				if (m_targetInfo.m_distance < 4000)
					PlaceOffsetNav(m_player.m_index | c_aiTargetPlayer,
						SimRandom.RandomIntBelow(2) != 0 ? 4 : 12, 10000);
				else PlaceOffsetNav(m_player.m_index | c_aiTargetPlayer,
						SimRandom.RandomIntBelow(2) != 0 ? 3 : 0xf, 10000);
				break;
			case c_maneuverWpeek:
				m_maneuverParam = 0;
				m_steering["turn"] = 0;
				m_controlsJets = true;
				break;
			case c_maneuverAvoid:
				if (m_collisionTicks == 0 || m_lastManeuver != c_maneuverAvoid
					|| m_collidedWith != -1)
				{
					m_steering["reverse"] = 1;
					m_maneuverEnd = Clock.g_currentClock + 1448;
				}
				else m_maneuverEnd = Clock.g_currentClock + 724;
				break;
			case c_maneuverCircle:
				m_maneuverEnd = Clock.g_currentClock + 18100;
				PlacePatrolNavs();
				break;
			}
		}

		public void EndManeuver()
		{
			switch (m_maneuver)
			{
			case c_maneuverBehind:
				ReleaseNavPoints();
				if ((m_aiGoal & c_aiTargetPlayer) != 0)
				{
					Mech mech = MechAt(m_aiGoal & 0xff);
					if (mech != null)
						mech.m_placesTaken[m_maneuverParam / 2]
							= (sbyte)(mech.m_placesTaken[m_maneuverParam / 2] - 1);
				}
				break;
			case c_maneuverAjmpin:
				SetJumpJets(false);
				break;
			case c_maneuverSprint:
				m_steering["jets.fore"] = 0;
				m_steering["jets.aft"] = 0;
				m_steering["jets.left"] = 0;
				m_steering["jets.right"] = 0;
				SetJumpJets(false);
				break;
			case c_maneuverAdfa:
				SetJumpJets(false);
				m_steering["jets.fore"] = 0;
				m_steering["jets.aft"] = 0;
				break;
			case c_maneuverWbackp:
			case c_maneuverAvoid:
				m_steering["reverse"] = 0;
				break;
			case c_maneuverWchick:
			case c_maneuverCircle:
				ReleaseNavPoints();
				break;
			case c_maneuverWpeek:
				SetJumpJets(false);
				break;
			}
			// failsafe
			SetJumpJets(false);
			m_lastManeuver = m_maneuver;
			m_maneuver = -1;
			m_maneuverTimer = m_maneuverEnd = 0;
			m_aiTarget = m_aiGoal;
			m_maneuverFlag = m_maneuverParam = 0;
			SetTarget(S16(m_aiGoal));
		}

		public void PlaceOffsetNav(int p_target, int p_direction, int p_distance)
		{
			int x, y, z;
			GetOffsetPoint(p_target, p_direction, out x, out y, out z, S16(p_distance));
			int result = Teams.AddNavPoint(SimMain.g_world, m_player.m_index, x, z, y);
			if (result == -1) return;
			SimMain.g_world.m_navs[result].m_flags |= 1;
			SimMain.g_world.m_navs[result].m_owner = m_player.m_index | c_aiTargetPlayer;
			AdvanceNavTarget(c_aiTargetNav);
		}

		public void GetOffsetPoint(int p_target, int p_direction, out int p_x, out int p_z, out int p_y, int p_distance)
		{
			int index = p_target & 0xff;
			int dx, dz;
			FixVec abs;
			p_x = p_z = p_y = 0;
			dx = ProbeRays[p_direction, 0] != 0 ? p_distance / ProbeRays[p_direction, 0] : 0;
			dz = ProbeRays[p_direction, 1] != 0 ? p_distance / ProbeRays[p_direction, 1] : 0;
			switch (p_target & 0xf00)
			{
			case c_aiTargetPlayer:
				Mech other = MechAt(index);
				if (other == null) return;
				p_y = other.m_heading;
				long sin = Fixed.Sin(other.m_heading), cos = Fixed.Cos(other.m_heading);
				abs = FixVec.FromUnits(other.ObjectPosition)
					+ new FixVec(dx * cos + dz * sin, 0, dz * cos - dx * sin);
				break;
			case c_aiTargetThing:
				Transform thing = Host.World.ThingObject(index);
				if (thing == null)
				{
					Vector3Int passed = Host.World.ThingPosition(index);
					p_x = passed.x; p_z = passed.z; p_y = 0;
					if (ProbeRays[p_direction, 0] != 0)
						p_x += p_distance / ProbeRays[p_direction, 0];
					if (ProbeRays[p_direction, 1] != 0)
						p_z += p_distance / ProbeRays[p_direction, 1];
					return;
				}
				abs = Host.Anim.GetObjWorldPoint(thing, FixVec.FromUnits(dx, 0, dz));
				break;
			default: return;
			}
			p_x = (int)(abs.X / 65536); p_z = (int)(abs.Z / 65536);
		}

		public bool IsSharpTurn(int p_turn)
		{
			if (p_turn > 327680 || p_turn < -327680)
			{
				if (m_steering["drive.throttle"] == 0) m_steering["drive.throttle"] = 102;
				return true;
			}
			return false;
		}

		public void ManeuverStupid(int p_target)
		{
			SetTarget(p_target);
			int heading;
			if (!AvoidObstacles())
			{
				m_steering["drive.throttle"] = GetApproachThrottle(Host.Ai.StupidApproach(this));
				heading = SteerToTarget();
				IsSharpTurn(heading);
			}
			else heading = GetTargetBearing();
			if (Host.Ai.StupidAvoids(this)) m_nextManeuver = c_maneuverAvoid;
			RunAIWeapons(heading);
			JumpToTurn();
		}

		public void ManeuverBehind(int p_target)
		{
			SetTarget(S16(m_aiGoal));
			int heading = GetTargetBearing();
			RunAIWeapons(heading);
			if (m_maneuverFlag == 0)
			{
				// head for the flanking nav point
				SetTarget(S16(m_aiTarget));
				if (!AvoidObstacles())
				{
					SteerToTarget();
					m_steering["drive.throttle"] = GetApproachThrottle(4000);
				}
				if (m_steering["drive.throttle"] == 0 && Math.Abs(heading) > 327680)
					m_maneuverFlag = 1;
				JumpToTurn();
			}
			if (m_maneuverFlag == 1)
			{
				// turn to face the duelist
				heading = AvoidObstacles() ? GetTargetBearing() : SteerToTarget();
				if (!IsSharpTurn(heading)) m_steering["drive.throttle"] = 0;
				else JumpToTurn();
				SetTarget(S16(m_aiTarget));
				if (m_targetInfo.m_distance > 4500) m_maneuverFlag = 0;
			}
		}

		public bool ManeuverAchick(int p_target)
		{
			SetTarget(p_target);
			int heading;
			if (!AvoidObstacles())
			{
				heading = SteerToTarget();
				m_steering["drive.throttle"] = GetApproachThrottle(5500);
			}
			else heading = GetTargetBearing();
			RunAIWeapons(heading);
			int rate = Fixed.Div16(GetClosingRate() << 16, 500000L);
			if (rate < 65536) rate = 65536;
			bool close = (long)m_targetInfo.m_distance << 16 <= rate * 8000L;
			JumpToTurn();
			return close;
		}

		public bool ManeuverKama(int p_target)
		{
			SetTarget(p_target);
			if (!AvoidObstacles() || GetTargetShape(p_target) == m_avoidShape)
			{
				SteerToTarget();
				m_steering["drive.throttle"] = GetApproachThrottle(0);
			}
			if (m_targetInfo.m_range <= 2000)
			{
				m_steering["mech.selfdestruct"] = 1;
				return true;
			}
			return false;
		}

		public bool ManeuverWbackp(int p_target)
		{
			SetTarget(p_target);
			int heading = SteerToTarget();
			RunAIWeapons(heading);
			bool blocked = m_collisionTicks != 0;
			m_steering["drive.throttle"] = 1024;
			JumpToTurn();
			return blocked;
		}

		public bool ManeuverWchick(int p_target)
		{
			SetTarget(S16(m_aiGoal));
			int heading = GetTargetBearing();
			RunAIWeapons(heading);
			SetTarget(S16(m_aiTarget));
			if (!AvoidObstacles())
			{
				m_steering["drive.throttle"] = GetApproachThrottle(3000);
				SteerToTarget();
			}
			JumpToTurn();
			return m_targetInfo.m_distance <= 3000;
		}

		public bool ManeuverWpeek(int p_target)
		{
			bool finished = false;
			SetTarget(p_target);
			int heading = GetTargetBearing();
			RunAIWeapons(heading);
			switch (m_maneuverParam)
			{
			case 0: // rising
				if (CanJump(40) && IsBelowHiddenTarget()) SetJumpJets(true);
				else
				{
					SetJumpJets(false);
					m_maneuverParam = 1;
					if (CanJump(20) && SimRandom.RandomIntBelow(4) == 0)
						m_nextManeuver = c_maneuverAdfa;
					m_maneuverTimer = Clock.g_currentClock + Clock.TicksPerSecond;
				}
				break;
			case 1: // hovering
				if (m_maneuverTimer < Clock.g_currentClock)
				{
					m_maneuverParam = 2;
					SetJumpJets(false);
				}
				else SetJumpJets(true);
				SteerToTarget();
				break;
			case 2: // landing
				if (BrakeFall()) finished = true;
				break;
			}
			return finished;
		}

		public bool ManeuverAjmpin(int p_target)
		{
			SetTarget(p_target);
			RunAIWeapons(GetTargetBearing());
			return m_positionY >= m_targetInfo.m_position.y + 2000;
		}

		public bool ManeuverSprint(int p_target)
		{
			SetTarget(p_target);
			RunAIWeapons(GetTargetBearing());
			return false;
		}

		public bool ManeuverAdfa(int p_target)
		{
			SetTarget(p_target);
			int bearing = GetTargetBearing();
			RunAIWeapons(bearing);
			bool finished = m_onGround || m_collisionTicks != 0;
			if (m_maneuverParam == 2) return finished;
			bearing = Math.Abs(bearing);
			int direction = (bearing <= m_maxTorsoTwist || bearing >= m_maxTorsoTwist * 3) ? 0 : 1;
			if (m_targetInfo.m_distance > 1000)
			{
				if (GetClosingRate() > (m_targetInfo.m_distance <= 6000 ? 9 : 36))
					SetJumpDirection(direction);
				else SetJumpDirection(direction != 0 ? 0 : 1);
				SetJumpJets(true);
				if (!CanJump(40)) finished = true;
			}
			else
			{
				if (m_steering["jets.on"] != 0) m_maneuverParam++;
				SetJumpJets(false);
				m_steering["jets.fore"] = 0;
				m_steering["jets.aft"] = 0;
			}
			return finished;
		}

		public void ManeuverAvoid(int p_target)
		{
			SetTarget(p_target);
			int heading;
			if (m_steering["reverse"] == 0)
				heading = !AvoidObstacles() ? SteerToTarget() : GetTargetBearing();
			else heading = SteerToTarget();
			RunAIWeapons(heading);
			m_steering["drive.throttle"] = 1024;
			JumpToTurn();
		}

		public bool ManeuverCircle(int p_target)
		{
			SetTarget(S16(m_aiGoal));
			if (m_maneuverTimer < Clock.g_currentClock)
			{
				// re-centre the circle on the target if it has moved away
				if (m_targetInfo.m_distance > 15000)
				{
					ReleaseNavPoints();
					PlacePatrolNavs();
				}
				m_maneuverTimer = Clock.g_currentClock + 1448;
			}
			int heading = GetTargetBearing();
			RunAIWeapons(heading);
			SetTarget(S16(m_aiTarget));
			if (!AvoidObstacles())
			{
				m_steering["drive.throttle"] = GetApproachThrottle(3000);
				SteerToTarget();
			}
			JumpToTurn();
			if (m_targetInfo.m_distance <= 3000) AdvanceNavTarget(S16(m_aiTarget));
			return false;
		}

		public bool IsBelowHiddenTarget()
		{
			if ((m_targetInfo.m_target & 0xf00) != c_aiTargetPlayer) return false;
			if (HasLineToTarget((int)m_positionY)) return false;
			return m_targetInfo.m_position.y - 800 > m_positionY && !(m_jumpFuel < 0);
		}

		public bool BrakeFall()
		{
			if (m_jumpFuel < 0 || m_jumpThrust == 0) return m_onGround;
			bool jets = m_steering["jets.on"] != 0;
			if (m_positionY < 20000)
			{
				// fire jets to soften a fast fall near the ground
				if (m_velocityY < -899859) jets = true;
				else if (m_velocityY > -793994) jets = false;
			}
			SetJumpJets(jets);
			return m_onGround;
		}

		public void SetJumpJets(bool p_value)
		{
			m_steering["jets.on"] = p_value ? 1 : 0;
		}

		public bool AvoidObstacles()
		{
			int turn = 0;
			if (m_topSpeed == 0 || (m_avoidSide == 0 && m_steering["drive.throttle"] == 0
				|| m_steering["reverse"] != 0)) return false;
			if (m_nextAvoidCheck > Clock.g_currentClock) return m_avoidShape != null;
			if (m_avoidSide == 0)
			{
				// probe further ahead when moving faster
				int speed = ApproxLen.ApproximateVectorLength(m_velocityX, 0, m_velocityZ);
				m_probeScale = Fixed.Div16(speed, 500000L);
				if (m_type != 1) m_probeScale >>= 1;
				if (m_probeScale <= 19660) m_probeScale = 19660;
			}
			int step = 0;
			for (; step < 4; step++)
			{
				CollisionRay probe = BuildProbeRay(m_avoidSide, step,
					Fixed.Mul16(m_probeScale, 327680000L) >> 16, false);
				Shape hit;
				if (ShapeCollision.TestSegmentCollision(ref probe, out hit, m_player.m_index))
				{
					if (IsStandableShape(hit)) break;
					if (m_avoidSide == 0)
					{
						m_avoidSide = GetAvoidSide(hit, (int)m_positionX, (int)m_positionY, (int)m_positionZ);
						m_avoidShape = hit;
					}
					turn += m_avoidSide * 13421772;
				}
				else
				{
					if (step == 0 && Math.Abs(GetTargetBearing()) <= 65536)
					{
						m_avoidShape = null;
						m_avoidSide = 0;
					}
					if (step != 0 || m_avoidSide == 0) break;
					// check the far edge is clear too
					CollisionRay edge = BuildProbeRay(-m_avoidSide, 1,
						Fixed.Mul16(m_probeScale, 327680000L) >> 16, true);
					Shape edgeHit;
					if (!ShapeCollision.TestSegmentCollision(ref edge, out edgeHit, m_player.m_index)
						|| IsStandableShape(edgeHit)) break;
					turn += m_avoidSide * 26843545;
					break;
				}
			}
			if (turn != 0)
			{
				turn = ClampMagnitude(turn, 53687091);
				m_steering["turn"] = turn;
				int throttle = IsPilot ? m_maneuverParam : 1024;
				m_steering["drive.throttle"] = step == 0 ? throttle : 256;
				if (m_type == 6)
				{
					m_steering["drive.throttle"] = 0;
					m_steering["turn"] = 0;
				}
			}
			if (IsPilot) m_nextAvoidCheck = Clock.g_currentClock + 10;
			else m_nextAvoidCheck = Clock.g_currentClock + (m_avoidShape != null ? 90 : 181);
			return turn != 0;
		}

		public static bool IsStandableShape(Shape p_shape)
		{
			if (p_shape == null) return false;
			if (p_shape.CollisionType == 0 || p_shape.CollisionType == 5)
			{
				if (ShapeCollision.g_segmentNormal.Y >= 50203) return true;
			}
			return (p_shape.Kind & 240) == 80;
		}

		public CollisionRay BuildProbeRay(int p_side, int p_step, int p_length, bool p_fromEdge)
		{
			int direction = p_side >= 0 ? p_step : (16 - p_step) % 16;
			int dx = ProbeRays[direction, 0];
			int dz = ProbeRays[direction, 1];
			if (dx != 0) dx = p_length / dx;
			if (dz != 0) dz = p_length / dz;
			long sin = Fixed.Sin(m_heading);
			long cos = Fixed.Cos(m_heading);
			FixVec origin = FixVec.FromUnits((int)m_positionX, (int)m_positionY, (int)m_positionZ);
			FixVec end = origin + new FixVec(dx * cos + dz * sin, 0, dz * cos - dx * sin);
			FixVec start = origin;
			if (p_fromEdge)
			{
				int edge = p_side >= 0 ? m_radius - 1 : -m_radius + 1;
				start = origin + new FixVec(edge * cos, 0, -edge * sin);
			}
			return CollisionRay.BuildRayFromSegment(start,
				new FixVec(end.X / 65536 << 16, start.Y, end.Z / 65536 << 16));
		}

		public int GetAvoidSide(Shape p_shape, int p_x, int p_y, int p_z)
		{
			FixVec delta = p_shape.FxCenter - FixVec.FromUnits(p_x, p_y, p_z);
			int angle = Fixed.Heading(delta.X, delta.Z) - m_heading;
			if (angle > Fixed.Deg180) angle -= Fixed.Deg360;
			else if (angle < -Fixed.Deg180) angle += Fixed.Deg360;
			if (angle < 0) return 1;
			return -1;
		}

		public int GetHeadingTo(int p_target)
		{
			int save = m_targetInfo.m_target;
			SetTarget(p_target);
			int value = (GetTargetBearing() + Fixed.Deg360) % Fixed.Deg360;
			SetTarget(save);
			return value;
		}

		public static int ClampMagnitude(int p_value, int p_limit)
		{
			if (p_value > p_limit) return p_limit;
			if (p_value < -p_limit) return -p_limit;
			return p_value;
		}

		public bool IsOutOfAmmo()
		{
			if (m_config == null) return false;
			bool loaded = false;
			for (int index = 0; index < m_config.m_weaponCount && !loaded; index++)
			{
				WeaponSlot slot = m_config.m_weapons[index];
				if (slot.m_state != -1 && Host.Weapons.Loaded(m_config, slot)) loaded = true;
			}
			return !loaded && m_config.m_weaponCount != 0;
		}

		public void SetJumpDirection(int p_value)
		{
			m_steering["jets.fore"] = p_value;
			m_steering["jets.aft"] = p_value != 0 ? 0 : 1;
		}

		public int GetClosingRate()
		{
			if (Clock.g_deltaTime == 0) return 0;
			int distance = m_targetInfo.m_distance;
			int rate = (m_lastTargetDistance - distance) / Clock.g_deltaTime;
			m_lastTargetDistance = distance;
			return rate;
		}

		public void JumpToTurn()
		{
			if (!m_skillFlags[0] || m_avoidSide != 0 || m_maneuver == c_maneuverAvoid) return;
			SetTarget(S16(m_aiTarget));
			int bearing = Math.Abs(GetTargetBearing());
			if (bearing >= m_maxTorsoTwist || bearing <= -m_maxTorsoTwist && m_steering["drive.throttle"] != 0)
			{
				if (CanJump(20) && m_onGround && m_steering["jets.on"] == 0)
					SetJumpJets(true);
			}
			else if (!m_controlsJets && m_steering["jets.on"] != 0 && m_onGround)
				SetJumpJets(false);
		}

		public bool CanJump(int p_limit)
		{
			return m_jumpFuel >= 6 && m_jumpThrust != 0 && m_heat >> 16 < p_limit;
		}

		public Shape GetTargetShape(int p_target)
		{
			int index = p_target & 0xff;
			switch (p_target & 0xf00)
			{
			case c_aiTargetPlayer:
				Mech mech = MechAt(index);
				return mech == null ? null : mech.m_host.RootShape;
			case c_aiTargetThing:
				return Host.World.ThingShape(index);
			default:
				return null;
			}
		}

		public void DodgeShot(WeaponSlot p_slot)
		{
			if (!m_skillFlags[2] || SimRandom.RandomIntBelow(3) == 0) return;
			if (WeaponDef.Of(p_slot.m_type).m_guided == 0 && p_slot.m_type != 21) return;
			int target;
			if (m_player.m_aiMode == 2) target = m_targetInfo.m_target;
			else if ((m_aiGoal & c_aiTargetPlayer) != 0) target = m_aiGoal;
			else target = m_targetInfo.m_target;
			int kind = target & 0xf00;
			int index = target & 0xff;
			Mech victim = MechAt(index);
			if (index == 0 || kind != c_aiTargetPlayer || victim == null || victim.m_nextManeuver == c_maneuverAjmpin) return;
			Mech dodger = m_player.m_aiMode == 2 ? victim : null;
			int aimX, aimY, targetX, targetY;
			float depth;
			// a player only makes the target dodge when aiming right at it
			if (dodger == null && Cockpit.Current != null && Cockpit.Current.ProjectAimPoint(out aimX, out aimY)
				&& Cockpit.Current != null
				&& Cockpit.Current.ProjectWorldPoint((Vector3)victim.ObjectPosition, out targetX, out targetY, out depth))
			{
				int pitchLimit = 196608;
				int yawLimit = 15;
				int pitch = m_targetInfo.m_pitch / 3840;
				int yaw = (GetTargetBearing() >> 16) % 360;
				if (pitch < pitchLimit && -pitchLimit < pitch && yaw < yawLimit && -yawLimit < yaw)
					dodger = victim;
			}
			if (dodger == null || !dodger.CanJump(65)) return;
			if (SimRandom.RandomIntBelow(3) != 0)
			{
				// try a sideways jet sprint to either side
				int quadrant = Fixed.Div16(dodger.GetHeadingTo(m_player.m_index), 5898240L) >> 16;
				int side = SimRandom.RandomIntBelow(2) != 0 ? -1 : 1;
				quadrant = (quadrant + 1) % 4 * 4;
				for (int attempt = 0; attempt < 2; attempt++)
				{
					CollisionRay probe = dodger.BuildProbeRay(side, quadrant, 5000, false);
					Shape hit;
					if (!ShapeCollision.TestSegmentCollision(ref probe, out hit, dodger.m_player.m_index))
					{
						dodger.m_nextManeuver = c_maneuverSprint;
						dodger.m_maneuverParam = quadrant;
						break;
					}
					side = -side;
				}
			}
			if (dodger.m_nextManeuver == 0 && dodger.m_skillFlags[1])
				dodger.m_nextManeuver = c_maneuverAjmpin;
		}

		public int ChooseFlankPlace()
		{
			Mech duelist = MechAt(m_aiGoal & 0xff);
			if (duelist == null) return 0;
			int place = (Fixed.Div16(duelist.GetHeadingTo(m_player.m_index | c_aiTargetPlayer), 2949120L) + 32768) >> 16;
			if (place >= 8) place = 0;
			if (place == 0 || place == 1 || place == 7)
			{
				if (place == 0)
				{
					place = SimRandom.RandomIntBelow(2) != 0 ? 2 : 6;
					if (duelist.m_placesTaken[place] != 0) place = place == 2 ? 6 : 2;
				}
				if (place == 1) place = 3;
				if (place == 7) place = 5;
			}
			else
			{
				bool found = false;
				int slot;
				if (place > 4)
				{
					slot = 6;
					for (; slot > 3 && !found; slot--)
						if (duelist.m_placesTaken[slot] == 0) found = true;
					slot++;
				}
				else
				{
					slot = 2;
					for (; slot < 5 && !found; slot++)
						if (duelist.m_placesTaken[slot] == 0) found = true;
					slot--;
				}
				place = slot;
			}
			return place * 2;
		}

		public bool IsStuck()
		{
			return m_collisionTicks != 0 && m_steering["reverse"] != 1 && !m_controlsJets
				&& m_maneuver != c_maneuverAvoid;
		}

		public int DebugTopSpeed { get { return m_topSpeed; } }
		public int PowerState
		{
			get { return m_powerState; }
			set
			{
				m_powerState = (Host.Net.Active && (PlayerFlags & 6) != 0
					&& value != 4 && value != 5) ? 4 : value;
			}
		}
		public int PlayerFlags
		{
			get { return m_player.m_flags; }
			set { m_player.m_flags = value; }
		}
		public int SpeedValue { get { return m_speed == null ? 0 : m_speed.m_value; } }
		public int VelocityLength
		{
			get { return ApproxLen.ApproximateVectorLength(m_velocityX, m_velocityY, m_velocityZ); }
		}
		public Vector3Int Velocity
		{
			get { return new Vector3Int(m_velocityX, m_velocityY, m_velocityZ); }
		}
		public int Height { get { return m_height; } }
		public Vector3Int Position
		{
			get { return new Vector3Int((int)m_positionX, (int)(m_positionY - m_height), (int)m_positionZ); }
		}
		public int ObjectY { get { return (int)m_positionY; } }
		public Vector3Int ObjectPosition { get { return new Vector3Int((int)m_positionX, (int)m_positionY, (int)m_positionZ); } }
		public int TorsoTwist { get { return m_torsoTwist == null ? 0 : m_torsoTwist.m_value; } }
		public int TorsoPitch { get { return m_torsoPitch == null ? 0 : m_torsoPitch.m_value; } }
		public int HeadingFixed { get { return m_heading; } }
		public bool IsLocal { get { return m_player.m_index == SimMain.g_localPlayerId; } }
		public bool IsPilot { get { return SimMain.IsPilot(m_player.m_index); } }
		public bool FeetToTorsoActive { get { return m_feetToTorso; } }
		public int MaxTorsoTwist { get { return m_maxTorsoTwist; } }
		public bool FreeTorsoTwist { get { return Host.Mechs.FreeTorsoTwist(this); } }

		public static int WrapTwist(int p_delta)
		{
			while (p_delta > Fixed.Deg180) p_delta -= Fixed.Deg360;
			while (p_delta < -Fixed.Deg180) p_delta += Fixed.Deg360;
			return p_delta;
		}

		public void ForceSelfDestruct()
		{
			if (PowerState == 4 || (PlayerFlags & 6) != 0) return;
			m_stateTime = Clock.g_currentClock + 362;
			PowerState = 7;  // exploding
		}

		public bool Running { get { return PowerState == 2; } }

		public static bool ShutdownStopsJets { get { return Host.Mechs.ShutdownStopsJets; } }

		public Player m_player;
		public TerrainHeight m_terrain;
		public Transform m_torsoObj, m_pitchObj, m_eyeObj, m_firingObj;
		public IPlayerSteering m_steering;
		public Transform m_obj;

		public int m_type;
		public int m_topSpeed;
		public int m_height;
		public int m_maxTorsoTwist;
		public int m_cockpitHeight;
		public int m_radius;

		public Ramp m_torsoTwist;
		public Ramp m_speed;
		public Ramp m_turnRate;
		public Ramp m_torsoPitch;
		public Ramp m_throttle;
		public Ramp m_aimRange;
		public Ramp m_aimDistance;
		public long m_positionX, m_positionY, m_positionZ;
		public int m_velocityX, m_velocityY, m_velocityZ;
		public int m_newVelocityX, m_newVelocityY, m_newVelocityZ;
		public int m_collisionTicks;
		public int m_heading, m_headingSin;
		public bool m_onGround;
		public int m_recenterLastHeading;
		public int m_powerState, m_stateTime;
		private int m_lockTime;
		public int m_powerRequest;
		public bool m_jettisonAmmoRequested;
		public bool m_toggleMascRequested;
		public bool m_punchInRequested;
		public bool m_overrideShutdownRequested;
		public bool m_feetToTorso;
		public bool m_autoEject;
		public bool m_ejectStarted;
		public bool m_localMechDestroyed;
		public bool m_wokeFromShutdown;

		public int m_flags;
		public int m_heat;
		public int m_deltaHeat;
		public int m_cooling;
		public int m_autopilot;
		public int m_selectedWeapon;
		public int m_lastSelectedWeapon;
		public object m_ext;
		public MechConfig m_config;

		public int m_jumpFuel, m_jumpJets, m_jumpThrust;
		public int m_groundHeight;
		public bool m_reticleTargeting;
		public Shape m_aimedShape;
		public int m_inspectedBy;

		public const int c_viewTrack = 1;
		public const int c_viewDrop = 4;

		public const int c_shotTargetPlayer = 0x200;
		public const int c_gravity = 1940;
		public const int FireSlackTicks = 45;
		public static bool g_collisionSoundPlayed;
		public static bool g_infiniteJumpFuel;
		public static bool g_manualWeaponCycle;
		public static int[,] s_probeRays;
		public static int[][] s_standardManeuvers, s_featherweightManeuvers;
		public static int[][] s_plainManeuvers, s_orbitManeuvers, s_flankManeuvers;

		public Vector3Int m_groundNormal;
		public bool m_mascEngaged;
		public int m_lastMascRoll;
		public int m_jumpFuelRefillTicks;
		public static Vector3Int g_segmentNormal;

		// respawned mechs are spared collision damage for this long
		public const int RespawnGraceTicks = 2 * Clock.TicksPerSecond;
		public bool m_separating;
		public int m_collisionGraceUntil;
		public bool m_awaitHostPowerUp;
		public static bool g_resimulating;
		public int m_pendingNetHeat;

		public void FirstMech()
		{
			m_torsoTwist = new Ramp(0, IsPilot ? 0.2 : 0.6);
			m_speed = new Ramp(0, 0.2);
			m_turnRate = new Ramp(0, 0.3);
			m_torsoPitch = new Ramp(0, 0.2);
			m_throttle = new Ramp(1024, 0.2);
			m_selectedWeapon = 0;
			m_lastSelectedWeapon = 0;
			m_heat = m_deltaHeat = 0; m_collisionTicks = 0;
			m_flags |= 8192; PowerState = 0; m_stateTime = 0; m_autopilot = 0;
			m_velocityX = m_velocityY = m_velocityZ = 0;
			m_newVelocityX = m_newVelocityY = m_newVelocityZ = 0;
			m_mobility = 65536;	// no damage
			m_powerRequest = 0;
			m_jettisonAmmoRequested = m_toggleMascRequested = m_punchInRequested
				= m_overrideShutdownRequested = m_feetToTorso = false;
			m_mascEngaged = false;
			UpdateHeadingTrig();
			m_host.PoseMech(true);
			m_steering["mech.autopilot"] = 0;
			m_steering["drive.throttle"] = 0;
			m_steering["nav.next"] = 0;
			InitializeAI();
			m_topSpeed = Fixed.Div16(m_topSpeed, Fixed.Div16(m_gravity, c_gravity));
		}

		public Vector3 EyeOffset() { return Host.Audio.EyeUnits - new Vector3(m_positionX, m_positionY - m_height, m_positionZ); }

		public void UpdateHeadingTrig()
		{
			m_headingSin = Fixed.Sin(m_heading);
			m_headingCos = Fixed.Cos(m_heading);
		}

		public void UpdatePlayer()
		{
			switch (m_type)
			{
			case 3: UpdateArtillery(); break;
			case 7: UpdateDoor(); break;
			default: UpdateMech(); break;
			}
		}

		public void UpdateMech()
		{
			if (PowerState == 4 && m_onGround || (m_flags & 256) != 0) return;
			bool live = g_resimulating;
			if (!live)
			{
				// consume the heat sent for this step before integrating
				m_deltaHeat = m_pendingNetHeat;
				m_pendingNetHeat = 0;
			}
			bool isLocal = IsLocal;
			int td = Clock.g_deltaTime;
			int altitude = 0;
			Shape obj = null;
			Mech objPlayer = null;
			if ((PlayerFlags & 1) == 0)
			{
				if (!m_host.TakeLiveTorso())
				{
					m_torsoTwist.UpdateRamp(); m_torsoPitch.UpdateRamp();
				}
				m_turnRate.UpdateRamp(); m_throttle.UpdateRamp(); m_speed.UpdateRamp();
				int velX = m_velocityX, velY = m_velocityY, velZ = m_velocityZ,
					accelX = 0, accelY = -m_gravity, accelZ = 0, dragX = 0, dragZ = 0;
				bool jet = m_steering["jets.on"] != 0
					&& (!ShutdownStopsJets || PowerState == 2);
				// driving
				if (m_onGround && (!jet || m_jumpFuel <= 0))
				{
					// movement is always instantaneous on the ground
					int delta = m_speed.m_value;
					if (delta < 32 && delta > -32) delta = 0;
					int speedX = Fixed.Mul16(delta, m_headingSin), speedZ = Fixed.Mul16(delta, m_headingCos);
					if (td < 45) { accelX = (speedX - m_velocityX) / 45; accelZ = (speedZ - m_velocityZ) / 45; }
					else if (td > 0) { accelX = (speedX - m_velocityX) / td; accelZ = (speedZ - m_velocityZ) / td; }
				}
				else
				{
					// air drag against horizontal movement
					int speed = ApproxLen.ApproximateVectorLength(velX, 0, velZ);
					int topSpeed = Fixed.MulDiv64(5120L, m_topSpeed, 2L);
					if (speed > 0 && topSpeed > 0 && m_jumpThrust > 0)
					{
						int blend = Fixed.Mul16(topSpeed, topSpeed);
						int mult = m_jumpThrust - Fixed.Div16(m_jumpThrust, topSpeed) / 3;
						int div = blend - topSpeed * 3 / 4;
						mult = Fixed.Div16(mult, div);
						int norm = Fixed.Div16((m_jumpThrust - Fixed.Mul16(mult, blend)), topSpeed)
							+ Fixed.Mul16(mult, speed);
						int drag = -Fixed.Mul16(norm, speed);
						dragX = Fixed.MulDiv64(drag, velX, speed);
						dragZ = Fixed.MulDiv64(drag, velZ, speed);
					}
				}
				// jetting
				if (jet && m_jumpFuel > 0 && PowerState == 2)
				{
					velX = m_velocityX; velZ = m_velocityZ;
					int drag = 0;
					int lift = Host.Mechs.LiftDrag;
					if (velY > 0) drag = Fixed.Mul16((m_gravity - m_jumpThrust) * lift, velY) / Host.World.JumpJetDrag;
					accelY += m_jumpThrust + drag;
					if (m_steering["turn"] != 0) accelY = velY <= 0 ? 0 : -m_gravity;
					else if (m_steering["jets.left"] != 0)
					{
						accelY = velY <= 0 ? 0 : -m_gravity;
						accelX += -Fixed.Mul16(m_headingCos, m_jumpThrust) + dragX;
						accelZ += dragZ + Fixed.Mul16(m_headingSin, m_jumpThrust);
					}
					else if (m_steering["jets.right"] != 0)
					{
						accelY = velY <= 0 ? 0 : -m_gravity;
						accelX += dragX + Fixed.Mul16(m_headingCos, m_jumpThrust);
						accelZ += -Fixed.Mul16(m_headingSin, m_jumpThrust) + dragZ;
					}
					else if (m_steering["jets.fore"] != 0)
					{
						accelY = velY <= 0 ? 0 : -m_gravity;
						accelX += dragX + Fixed.Mul16(m_headingSin, m_jumpThrust);
						accelZ += dragZ + Fixed.Mul16(m_headingCos, m_jumpThrust);
					}
					else if (m_steering["jets.aft"] != 0)
					{
						accelY = velY <= 0 ? 0 : -m_gravity;
						accelX += -Fixed.Mul16(m_headingSin, m_jumpThrust) + dragX;
						accelZ += -Fixed.Mul16(m_headingCos, m_jumpThrust) + dragZ;
					}
				}
				else if (velY == 0 && m_onGround) { accelY = 0; }
				// get delta values
				int dx, dy, dz;
				dx = dy = dz = 0;
				IntegrateMidpoint(ref dx, ref velX, accelX, td);
				IntegrateMidpoint(ref dy, ref velY, accelY, td);
				IntegrateMidpoint(ref dz, ref velZ, accelZ, td);
				// stop drifting when moving very slowly
				if (velX < 4096 && velX > -4096) velX = 0;
				if (velZ < 4096 && velZ > -4096) velZ = 0;
				m_newVelocityX = velX;
				m_newVelocityY = velY;
				m_newVelocityZ = velZ;
				int newX, newY, newZ;
				newX = (int)m_positionX; newY = (int)m_positionY; newZ = (int)m_positionZ;
				m_collidedWith = -1;
				if (MoveMechWithCollisions(ref obj, ref objPlayer, dx, dy, dz, ref newX, ref newY, ref newZ) != 0)
				{
					// determine distance to move to collision point
					dx = newX - (int)m_positionX; dy = newY - (int)m_positionY; dz = newZ - (int)m_positionZ;
					velX = m_velocityX; velY = m_velocityY; velZ = m_velocityZ;
					int coll = m_collisionTicks;
					Shape retryHit = null;
					int retryX = 0, retryY = 0, retryZ = 0;
					if (MoveMechWithCollisions(ref retryHit, ref objPlayer, dx, dy, dz, ref retryX, ref retryY, ref retryZ) != 0)
					{
						if (retryHit != obj)
						{
							newX = (int)m_positionX;
							newY = (int)m_positionY;
							newZ = (int)m_positionZ;
						}
						velX = m_velocityX = velX * 2;
						velY = m_velocityY = velY * 2;
						velZ = m_velocityZ = velZ * 2;
					}
					m_collisionTicks = coll;
					if (PowerState == 4)
					{
						if (!live) KnockMechOver();
						m_onGround = true;
						return;
					}
					m_groundHeight = GetTerrainHeight(newX, newY, newZ, out m_groundNormal);
					altitude = newY - m_height - m_groundHeight;
					if (g_segmentNormal.y > 46341 && altitude < 1000 && altitude > -10000) { m_collisionTicks = 0; altitude = -1; }
					else
					{
						if (isLocal && !live && Eyepoint.g_inCockpitView && !g_collisionSoundPlayed)
						{
							// only played once in case we are moved repeatedly
							g_collisionSoundPlayed = true;
							int speed = ApproxLen.ApproximateVectorLength(m_newVelocityX, m_newVelocityY, m_newVelocityZ);
							if (speed > 200000)
							{
								int soundId;
								if (objPlayer != null) soundId = 240;
								else if (obj != null && (obj.Kind & 512) != 0) soundId = 200;
								else soundId = 229;
								int volume = speed;
								if (volume > 1500000) volume = 1500000;
								volume = Fixed.MulDiv64(200L, volume, 1500000L);
								CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(soundId), volume, 64, 5, 50);
								CameraShake.PlayPlayerHitFeedback((Vector3)g_segmentNormal, Host.Fx.RenderTicks);
							}
						}
						if (!live)
						{
							if (objPlayer != null) DamageMechsInCollision(objPlayer);
							else DamageMechHittingShape(obj);
						}
					}
				}
				else
				{
					if (isLocal) g_collisionSoundPlayed = false;
					m_groundHeight = GetTerrainHeight(newX, newY, newZ, out m_groundNormal);
					altitude = newY - m_height - m_groundHeight;
				}
				m_onGround = false;
				MotionPlayer anim = m_host.Motion;
				if (altitude > m_height)
				{
					if (anim != null) { anim.m_animFlags &= ~1u; anim.m_animFlags |= 4u; }
					Host.Mechs.Airborne(this);
				}
				else
				{
					if (anim != null) anim.m_animFlags &= ~4u;
					Host.Mechs.Grounded(this, live);
					if (altitude <= 0)
					{
						m_onGround = true;
						if (altitude < 0)
						{
							// landed
							if (velY < -352886 && !live)
							{
								if (PowerState == 4) { KnockMechOver(); return; }
								PlayMechLanding(velY);
							}
							if (velY < -1058658 && SimMain.g_difficulty.m_collisionDamage && !live)
							{
								int damage = Fixed.Div16(velY + 1058658, -2117316L) * 50;
								int owner = Host.Net.NetRules ? m_player.m_index : SimMain.g_localPlayerId;
								ApplyDamage(owner, damage, 8);
								ApplyDamage(owner, damage, 7);
							}
							m_velocityY = velY = 0;
							newY = m_groundHeight + m_height;
						}
					}
				}
				// slide
				if (m_groundNormal.x != 0 || m_groundNormal.z != 0)
				{
					if (m_onGround)
					{
						int doStuff = Fixed.Mul16(m_headingCos, m_groundNormal.z) + Fixed.Mul16(m_headingSin, m_groundNormal.x);
						int slide = Host.World.SlideSlope;
						if (doStuff > slide || doStuff < -slide) m_speed.m_value += Fixed.Mul16(Fixed.Mul16(m_gravity, doStuff), td);
					}
				}

				SeparateFromMechs(td, ref newX, newY, ref newZ);
				m_positionX = newX;
				newY = Host.Mechs.PinnedHeight(this, newY);
				m_positionY = newY;
				m_positionZ = newZ;
				m_heading += m_turnRate.m_value * td / Clock.TicksPerSecond;
				m_heading %= Fixed.Deg360;
				m_velocityX = velX;
				m_velocityY = velY;
				m_velocityZ = velZ;
				m_host.PoseMech(false);
				if (IsPilot) UpdateAimDistance();
				m_host.AimPitchObject();
				if (m_pitchObj == m_torsoObj) m_host.PoseTorso();
			}
			UpdateHeadingTrig();
		}

		public int GetTerrainHeight(int p_x, int p_y, int p_z, out Vector3Int p_normal)
		{
			if (m_terrain == null) { p_normal = Vector3Int.zero; return 0; }
			long value = m_terrain.GetTerrainHeight(FixVec.FromUnits(p_x, p_y, p_z));
			FixVec normal = m_terrain.GroundNormal;
			p_normal = new Vector3Int((int)normal.X, (int)normal.Y, (int)normal.Z);
			return (int)(value >> 16);
		}

		public void LateUpdatePlayer()
		{
			switch (m_type)
			{
			case 3: LateUpdateArtillery(); break;
			case 7: LateUpdateDoor(); break;
			default: LateUpdateMech(); break;
			}
		}

		public void LateUpdateMech()
		{
			if ((m_flags & 512) != 0) return;
			bool isLocal = IsLocal;
			bool isMoving = ((PlayerFlags & 1) == 0);
			MotionPlayer anim = m_host.Motion;
			bool usingJets = false;
			if (PowerState == 2)
			{
				UpdateWeaponFireState();
				Host.Weapons.AfterFireState(this);
			}
			UpdateAI();
			if (PowerState == 2) // running
			{
				if (m_steering.Pressed("mech.selfdestruct"))
				{
					m_stateTime = Clock.g_currentClock + 362;
					PowerState = 7;  // exploding
					if (isLocal) MissionSpeech.PlayCockpitSound(4, -1);
					m_steering["mech.selfdestruct"] = 0;
				}
				int targetOld = m_targetInfo.m_target;
				bool anyPressed = RunTargetKeys();
				if ((m_targetInfo.m_target & 0x1000) == 0)
					Targeting.UpdateTarget(this);
				if (anyPressed && isLocal && m_targetInfo.m_target != targetOld && (m_targetInfo.m_target & 0x1000) == 0)
					CockpitSound.PlaySoundEffect(Host.Sound.FindSoundByName("MECHUDON"), 100, 64, 5, 80);
				UpdateWeaponLock();
				if (m_steering["drive.steer"] != 0 || m_feetToTorso)
				{
					if (m_autopilot != 0) m_steering["mech.autopilot"] = 1;
				}
				if (m_steering.Pressed("mech.autopilot"))
				{
					if (m_autopilot == 0)
					{
						m_autopilot = 1;
						if (isLocal) MissionSpeech.PlayCockpitSound(29, 1);
					}
					else
					{
						m_autopilot = 0;
						if (isLocal) MissionSpeech.PlayCockpitSound(29, 2);
					}
				}
				m_steering["mech.autopilot"] = 0;
				// move towards heading selected if player
				if (m_player.m_aiMode == 0 && m_autopilot == 0) m_steering["turn"] = m_steering["drive.steer"];
				if (m_player.m_aiMode == 0) RunAutopilot();
				m_throttle.m_target = Fixed.Mul16(m_steering["drive.throttle"], m_mobility) + 1024;
				if (m_player.m_aiMode != 2 && m_throttle.m_target == 1024)
				{
					// walk slowly while turning on the spot
					if (m_steering["turn"] != 0 || m_feetToTorso)
						m_throttle.m_target = 1152;
				}
			}
			if (anim != null)
			{
				anim.m_throttle = m_throttle.m_value;
				anim.m_reverse = m_steering["reverse"] != 0;
				GPAnim.UpdateMotion(anim);
			}
			if (m_jumpFuel == -2 && m_steering.Pressed("grant_jump_jets"))
			{
				m_jumpFuel = 1810; m_jumpJets = 3; m_jumpThrust = m_gravity * 3;
			}
			if (m_jumpFuel >= 0)
			{
				if (m_steering["jets.on"] != 0 && PowerState == 2)
				{
					usingJets = true;
					if (!g_infiniteJumpFuel || !IsPilot || Host.Net.NetRules) m_jumpFuel -= Clock.g_deltaTime;
					if (m_jumpFuel <= 0) m_jumpFuel = 0;
				}
				else if (m_jumpFuel < 1810)
				{
					m_jumpFuelRefillTicks += Clock.g_deltaTime;
					m_jumpFuel += m_jumpFuelRefillTicks / 4;
					m_jumpFuelRefillTicks %= 4;
				}
				else m_jumpFuel = 1810;
			}
			if (usingJets)
			{
				int turnRate = 0;
				if (m_jumpFuel > 0)
				{
					FireJumpJetEffects();
					m_deltaHeat += m_jumpJets * Clock.g_deltaTime * 384;
					if (anim != null) anim.m_animFlags &= ~5u;
					turnRate = m_steering["turn"] / 1024 * 90;
				}
				m_turnRate.m_target = turnRate * 2;
			}
			else if ((anim == null || (anim.m_animFlags & 4u) == 0u) && isMoving)
			{
				// turn slower at higher speed
				int speedLevel = m_speed.m_value / 10000;
				if (speedLevel != 0 || (IsPilot && m_mobility > 0))
				{
					if (speedLevel > 80) speedLevel = 80;
					int turnDegrees = m_steering["turn"] / 1024 * 90;
					m_turnRate.m_target = (int)((long)turnDegrees * Fixed.Cos(speedLevel << 16) / 65536L);
				}
				else m_turnRate.m_target = 0;
			}
			else if (m_autopilot == 0) m_turnRate.m_target = 0;
			if (IsPilot && m_feetToTorso) FeetToTorso();
			if (isMoving)
			{
				int speed = m_throttle.m_value - 1024;
				if (speed < 32) speed = 0;
				m_speed.m_target = m_topSpeed * speed;
				if (m_speed.m_target != 0 && anim != null && anim.m_motionState == 2) // reverse
				{ m_speed.m_target = -(m_speed.m_target >> 1); }
				if (!usingJets && anim != null && (anim.m_animFlags & 2u) != 0u) // running
				{
					if (m_mascEngaged && IsPilot
						&& Clock.g_currentClock - m_lastMascRoll > Clock.TicksPerSecond)
					{
						m_lastMascRoll = Clock.g_currentClock;
						if (SimRandom.RandomIntBelow(60) == 12 && !SimMain.g_difficulty.m_invulnerable
							&& PowerState == 2)
						{
							if (IsLocal)
							{
								TimedOverlays.ShowInGameMessage("MASC malfunction.", 1, 362, 50);
								CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(201), 100, 64, 5, 80);
							}
							m_heat += Host.Mechs.MascHeat(m_heat);
							m_mascEngaged = false;
						}
					}
					m_speed.m_duration = 90;  // 0.5
					if (m_mascEngaged && IsPilot) m_speed.m_target += m_speed.m_target >> 1;
				}
				if (!SimMain.AnyFeetToTorso) m_torsoTwist.m_target = m_steering["torso.yaw"];
				if (isLocal) Host.Input.FreeTorsoPan = FreeTorsoTwist;
				if (FreeTorsoTwist)
				{
					m_torsoTwist.m_value = m_torsoTwist.m_target
						- WrapTwist(m_torsoTwist.m_target - m_torsoTwist.m_value);
				}
				else if (m_torsoTwist.m_target > m_maxTorsoTwist)
				{
					m_torsoTwist.m_target = m_maxTorsoTwist;
					m_steering["torso.yaw"] = m_maxTorsoTwist;
					m_steering["torso.yaw.hold"] = 1;
				}
				else if (m_torsoTwist.m_target < -m_maxTorsoTwist)
				{
					m_torsoTwist.m_target = -m_maxTorsoTwist;
					m_steering["torso.yaw"] = -m_maxTorsoTwist;
					m_steering["torso.yaw.hold"] = 1;
				}
				m_torsoPitch.m_target = m_steering["torso.pitch"];
				m_deltaHeat += (int)((long)(m_throttle.m_value - 1024) * m_cooling / 10240);
			}
			if (PowerState != 2) // not running
			{
				if (anim != null) GPAnim.StopMotion(anim);
				m_throttle.m_target = 1024;
				m_speed.m_target = m_torsoTwist.m_target = m_turnRate.m_target = m_torsoPitch.m_target = 0;
				m_steering["drive.throttle"] = 0; m_steering["drive.throttle.hold"] = 1;
				string[] t = new string[] { "jets.on", "jets.left", "jets.right", "jets.fore", "jets.aft",
					"arms.fire", "arms.next", "drive.steer.dec", "drive.steer.inc", "reverse", "nav.next",
					"mech.autopilot" };
				for (int i = 0; i < t.Length; i++) { string s = t[i]; m_steering[s] = 0; }
				if (IsPilot) ReleaseWeaponTriggers();
			}
			CalculateHeat();
			// change powerstate if necessary
			switch (PowerState)
			{
			case 7: // exploding (self-destruct)
				if (m_stateTime < Clock.g_currentClock) EjectPlayer(false);
				break;
			case 0: // just switched on
				m_stateTime = Clock.g_currentClock + SimRandom.RandomIntBelow(362) + 1086;
				PowerState = 1; // rebooting
				PlayerFlags &= ~8192;
				if (SimMain.PlayerSide(m_player.m_index) == 1) // allied
				{
					Player local = SimMain.PlayerOf(SimMain.g_localPlayerId);
					if (local != null && (local.m_flags & 8192) != 0)
						EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(260),
							Eyepoint.g_inCockpitView, false);
				}
				else
				{
					EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(247),
						!Eyepoint.g_inCockpitView, false);
				}
				break;
			case 1: // rebooting
				if (m_stateTime < Clock.g_currentClock && !m_awaitHostPowerUp)
				{
					PowerState = 2; // running
					PlayerFlags |= 8192;
					SimMain.g_mechPoweredUp = true;
					if (m_wokeFromShutdown)
					{
						m_wokeFromShutdown = false;
						Player local = SimMain.PlayerOf(SimMain.g_localPlayerId);
						if (SimMain.PlayerSide(m_player.m_index) == 1 && local != null
							&& (local.m_flags & 8192) != 0)
							MissionSpeech.PlayCockpitSound(26, -1);
					}
				}
				break;
			case 2: // running
				if ((PlayerFlags & 16) != 0) // shutdown flag set
				{
					PlayerFlags &= ~16;
					PlayerFlags |= 8192;
					Player local = SimMain.PlayerOf(SimMain.g_localPlayerId);
					if (SimMain.PlayerSide(m_player.m_index) == 1 && local != null
						&& (local.m_flags & 8192) != 0)
						MissionSpeech.PlayCockpitSound(26, -1);
				}
				break;
			case 3: // shut down
				PlayerFlags |= 16;
				Host.Mechs.ShutDownTick(this);
				break;
			case 4: // destroyed
				PlayerFlags &= ~8192;
				if (m_stateTime == 0)
				{
					// haven't started exploding yet
					EmitWreckSmoke();
					m_stateTime = Clock.g_currentClock + 1810;
				}
				if (m_stateTime > Clock.g_currentClock) EmitWreckSmoke();
				else m_flags |= 512;
				break;
			}
			if (isLocal)
			{
				if (m_torsoTwist.m_value + 131072 < m_torsoTwist.m_target
					|| m_torsoTwist.m_value - 131072 > m_torsoTwist.m_target)
				{
					// torso twist servo sound
					if (Eyepoint.g_inCockpitView)
						EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(316),
							Eyepoint.g_inCockpitView, false);
				}
			}
			if (!IsPilot) PlayerFlags &= ~1;
		}

		public bool RunTargetKeys()
		{
			IPlayerSteering nav = m_steering;
			bool anyPressed = false;
			if (nav.Pressed("nav.next"))
			{
				anyPressed = true;
				Targeting.CycleNavTarget(this, 1, false);
				nav["nav.next"] = 0;
			}
			if (nav.Pressed("nav.prev"))
			{
				anyPressed = true;
				Targeting.CycleNavTarget(this, -1, false);
				nav["nav.prev"] = 0;
			}
			if (nav.Pressed("nav.clear"))
			{
				anyPressed = true;
				Targeting.CycleNavTarget(this, 0, false);
				nav["nav.clear"] = 0;
			}
			// target lock next/prev player
			if (nav.Pressed("lock.next"))
			{
				anyPressed = true;
				Targeting.CycleTarget(this, 1, 8);
				nav["lock.next"] = 0;
			}
			if (nav.Pressed("lock.prev"))
			{
				anyPressed = true;
				Targeting.CycleTarget(this, -1, 8);
				nav["lock.prev"] = 0;
			}
			if (nav.Pressed("lock.clear"))
			{
				anyPressed = true;
				Targeting.CycleTarget(this, 0, 8);
				nav["lock.prev"] = 0;
				nav["lock.clear"] = 0;
			}
			if (nav.Pressed("lock.nearest"))
			{
				anyPressed = true;
				Targeting.TargetNearestEnemy(this);
				nav["lock.nearest"] = 0;
			}
			if (nav.Pressed("lock.friend"))
			{
				anyPressed = true;
				Targeting.CycleFriendlyTarget(this, 1);
				nav["lock.friend"] = 0;
			}
			if (nav.Pressed("lock.lastshot"))
			{
				nav["lock.lastshot"] = 0;
			}
			if (nav.Pressed("next_objective"))
			{
				anyPressed = true;
				Targeting.CycleTarget(this, 1, 65544);
				nav["next_objective"] = 0;
			}
			// get gamething target
			if (nav.Pressed("thing.next"))
			{
				anyPressed = true;
				Targeting.CycleGameThingTarget(this, 1);
				nav["thing.next"] = 0;
			}
			if (nav.Pressed("thing.prev"))
			{
				anyPressed = true;
				Targeting.CycleGameThingTarget(this, -1);
				nav["thing.prev"] = 0;
			}
			if (nav.Pressed("thing.clear"))
			{
				anyPressed = true;
				Targeting.CycleGameThingTarget(this, 0);
				nav["thing.prev"] = 0;
				nav["thing.clear"] = 0;
			}
			if (nav.Pressed("piece.next"))
			{
				anyPressed = true;
				Targeting.CycleGamePieceTarget(this, 1);
				nav["piece.next"] = 0;
			}
			if (nav.Pressed("piece.prev"))
			{
				anyPressed = true;
				Targeting.CycleGamePieceTarget(this, -1);
				nav["piece.prev"] = 0;
			}
			if (nav.Pressed("piece.clear"))
			{
				anyPressed = true;
				Targeting.CycleGamePieceTarget(this, 0);
				nav["piece.prev"] = 0;
				nav["piece.clear"] = 0;
			}
			if (nav.Pressed("lock.reticle"))
			{
				anyPressed = true;
				Targeting.TargetAtReticle(this);
				nav["lock.reticle"] = 0;
			}
			return anyPressed;
		}

		public void FeetToTorso()
		{
			int heading = Wrap(m_heading);
			int delta = Wrap(m_recenterLastHeading);
			if (heading >> 16 > 90 && delta >> 16 < -90) heading = -(Fixed.Deg360 - heading);
			else if (delta >> 16 > 90 && heading >> 16 < -90) heading += Fixed.Deg360;
			int value = heading - delta;
			if (m_torsoTwist.m_value > -262144
				&& m_torsoTwist.m_value < 262144)
			{
				m_turnRate.m_value = m_turnRate.m_target = 0;
				m_torsoTwist.m_value = m_torsoTwist.m_target = 0;
				m_steering["torso.yaw.center"] = 1;
				m_steering["torso.yaw"] = 0;
				m_feetToTorso = false;
			}
			else
			{
				m_turnRate.m_target = (m_torsoTwist.m_value > 0)
					? 3604480 : -3604480;
				if (value != 0)
					m_torsoTwist.m_value = m_torsoTwist.m_target = m_torsoTwist.m_value - value;
			}
			m_recenterLastHeading = m_heading;
		}

		public static int Wrap(int p_angle)
		{
			if (p_angle >> 16 > 180) return -(Fixed.Deg360 - p_angle);
			else if (p_angle >> 16 < -180) return p_angle + Fixed.Deg360;
			return p_angle;
		}

		public void UpdateLocalMech()
		{
			if (m_type == 3 || m_type == 7) return;
			bool isLocal = IsLocal;
			int state = PowerState;
			switch (state)
			{
			case 5: // ejecting
				if (!m_ejectStarted)
				{
					m_stateTime = Clock.g_currentClock + 905;
					m_ejectStarted = true;
					if (isLocal) SimMain.g_ejectStarted = true;
				}
				else if (m_stateTime > Clock.g_currentClock)
				{
					// mid ejection
					if (isLocal) Eyepoint.SetViewMode(4);
				}
				else
				{
					if (isLocal) Debris.g_localMechLost = true;
				}
				return;
			case 4: // destroyed
				if (!m_localMechDestroyed)
				{
					m_localMechDestroyed = true;
					if (isLocal)
					{
						SimMain.g_localMechDestroyed = true;
						ScreenFlash.FlashZappedPalette(); // flash zap palette
						Debris.g_localMechLost = true;
						Eyepoint.SetViewMode(1);
					}
				}
				return;
			case 2: // running
				if (m_steering.Pressed("arms.next"))
				{
					if (isLocal) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(253), 50, 64, 5, 50);
					g_manualWeaponCycle = true;
					SelectNextWeapon();
					g_manualWeaponCycle = false;
					m_steering["arms.next"] = 0;
				}
				if (m_steering.Pressed("arms.group.next")
					&& !Host.Weapons.KeepsGroupCycle(this))
				{
					CycleLocalWeaponGroup();
					m_steering["arms.group.next"] = 0;
				}
				if (m_jettisonAmmoRequested)
				{
					m_jettisonAmmoRequested = false;
					JettisonAmmo();
				}
				if (m_toggleMascRequested)
				{
					m_toggleMascRequested = false;
					if ((m_flags & 16) != 0) // has masc
					{
						m_mascEngaged = !m_mascEngaged;
						if (isLocal)
						{
							CockpitSound.PlaySoundEffect(
								Host.Anim.MapSoundId(m_mascEngaged ? 203 : 202), 100, 64, 5, 80);
							MissionSpeech.PlayCockpitSound(31, m_mascEngaged ? 1 : 0);
						}
					}
					else if (isLocal) TimedOverlays.ShowInGameMessage("Not equipped with MASC.", 1, 362, 50);
				}
				if (m_punchInRequested)
				{
					m_punchInRequested = false;
					PunchInAutoHeading();
				}
				break;
			}
			// run request power logic
			if (m_overrideShutdownRequested)
			{
				m_overrideShutdownRequested = false;
				if (PowerState != 3 && (m_flags & 4) != 0 && (m_flags & 8) == 0)
				{
					if (isLocal)
					{
						CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(205), 100, 64, 5, 50);
						MissionSpeech.PlayCockpitSound(2, -1);
					}
					m_flags |= 8;
				}
			}
			switch (m_powerRequest)
			{
			case -1: // shutdown request
				if (PowerState != 3) // shut down
				{
					if (isLocal)
					{
						MissionSpeech.PlayCockpitSound(13, -1);
						EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(242),
							Eyepoint.g_inCockpitView, false);
					}
					PowerState = 3; // shutdown
					m_powerRequest = 0;
				}
				break;
			case 1: // power-up request
				if ((m_flags & 4) == 0 || (m_flags & 8) != 0) // not overheating
				{
					if (PowerState == 3 && !Host.World.PowerLocked) // shut down
					{
						if (isLocal) TimedOverlays.ShowInGameMessage("Powering up...", 1, 362, 50);
						PowerState = 0; // power up
						PlayerFlags &= ~16; // not shutdown
						m_powerRequest = 0;  // clear request
					}
				}
				break;
			}
		}

		public void SoccerPowerDown()
		{
			if (PowerState == 4 || PowerState == 5 || (PlayerFlags & 6) != 0) return;
			PowerState = 3;
			m_powerRequest = 0;
		}

		public void SoccerPowerUp()
		{
			if (PowerState == 3) m_powerRequest = 1;
		}

		public bool AutoEjects
		{
			get { return Host.Net.NetRules ? (IsPilot && m_autoEject) : SimMain.g_autoEject; }
		}

		public static bool MascEngaged
		{
			get { return SimMain.LocalMech != null && SimMain.LocalMech.m_mascEngaged; }
		}

		public void FireJumpJetEffects()
		{
			Transform jet = null;
			for (int i = 6; i <= 7; i++)
			{
				if (m_objects[i] == null) continue;
				jet = m_objects[i];
				m_firingObj = jet;
				Effects.SpawnLaunchEffect(25, m_firingObj);
			}
			if (jet == null) return; // nothing to attach 3d sfx to
			if (IsLocal && m_jumpFuel < 452 && m_jumpFuel + Clock.g_deltaTime > 452)
				CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(222), 100, 64, 5, 80);
			else
				EffectSound.PlaySoundAt(Host.Audio.EyeUnits - Host.Anim.GetObjPosition(jet).ToFloat(),
					Host.Anim.MapSoundId(223), Eyepoint.g_inCockpitView, false);
		}

		public int MoveMechWithCollisions(ref Shape p_hit, ref Mech p_hitPlayer, int p_dx, int p_dy, int p_dz, ref int p_x, ref int p_y, ref int p_z)
		{
			int posX = (int)m_positionX;
			int posY = (int)m_positionY;
			int posZ = (int)m_positionZ;
			int x = p_dx + posX;
			int y = p_dy + posY;
			int z = p_dz + posZ;
			p_x = x; p_y = y; p_z = z;
			bool collided = false;
			bool powerDown = (PowerState == 0 || PowerState == 1 || PowerState == 3);
			if (PowerState != 2 && PowerState != 4 && !(ShutdownStopsJets && powerDown))
			{
				m_collisionTicks = 0;
				return 0;
			}
			if (CollideWithMechs(ref p_x, ref p_y, ref p_z, ref p_hitPlayer))
			{
				m_collidedWith = p_hitPlayer.m_player.m_index;
				collided = true;
				m_collisionTicks++;
				p_hit = null;
			}
			else
			{
				Shape hit;
				if (CollideWithBuildings(ref p_x, ref p_y, ref p_z, out hit))
				{
					collided = true;
					m_collisionTicks++;
					p_hit = hit;
				}
				else
				{
					if (p_dx == 0 && p_dy == 0 && p_dz == 0)
					{
						// not moving: keep counting an existing collision
						if (m_collisionTicks != 0)
						{
							m_collisionTicks++;
							return m_collisionTicks;
						}
						return 0;
					}
					CollisionRay collideRay =
						CollisionRay.BuildRayFromSegment(FixVec.FromUnits(posX, posY, posZ),
						FixVec.FromUnits(x, y, z));
					long collideRayLength = collideRay.GetRayLength();
					// add penetration depth
					int penetration = (int)collideRay.m_dirY;
					if (penetration < 0) penetration = -penetration;
					penetration = Fixed.Mul16(m_radius, 65536 - penetration)
						+ Fixed.Mul16(m_height, penetration);
					collideRay.SetRayLength(collideRayLength + ((long)penetration << 16));
					if (ShapeCollision.TestSceneryCollision(ref collideRay, out hit))
					{
						collided = true;
						m_collisionTicks++;
						p_hit = hit;
						g_segmentNormal = ToFixed(ShapeCollision.g_segmentNormal);
						if (g_segmentNormal == Vector3Int.zero && hit != null)
						{
							CollisionRay build = CollisionRay.BuildRayFromSegment(hit.FxCenter, collideRay.End);
							build.BuildRayFixed();
							g_segmentNormal = ToFixed(build.Direction);
						}
						// reflect the movement direction off the surface
						int dirX = (int)collideRay.m_dirX;
						int dirY = (int)collideRay.m_dirY;
						int dirZ = (int)collideRay.m_dirZ;
						int nl = Fixed.Mul16(g_segmentNormal.x * 2, dirX) + Fixed.Mul16(g_segmentNormal.y * 2, dirY)
							+ Fixed.Mul16(g_segmentNormal.z * 2, dirZ);
						int rx = dirX - Fixed.Mul16(nl, g_segmentNormal.x);
						int ry = dirY - Fixed.Mul16(nl, g_segmentNormal.y);
						int rz = dirZ - Fixed.Mul16(nl, g_segmentNormal.z);
						// bounce
						int bounce = -ApproxLen.ApproximateVectorLength(m_newVelocityX, m_newVelocityY, m_newVelocityZ) >> 2;
						m_velocityX = Fixed.Mul16(rx, bounce);
						m_velocityY = Fixed.Mul16(ry, bounce);
						m_velocityZ = Fixed.Mul16(rz, bounce);
						collideRay.SetRayLength(collideRay.GetRayLength() - ((long)penetration << 16));
						int remaining = (int)((collideRayLength - collideRay.GetRayLength()) / 65536);
						if (remaining > 0)
						{
							rx = Fixed.Mul16(rx, remaining) >> 2; ry = Fixed.Mul16(ry, remaining) >> 2; rz = Fixed.Mul16(rz, remaining) >> 2;
							p_x = (int)(collideRay.m_x1 / 65536) + rx;
							p_y = (int)(collideRay.m_y1 / 65536) + ry;
							p_z = (int)(collideRay.m_z1 / 65536) + rz;
						}
						else
						{
							p_x = (int)(collideRay.m_x1 / 65536);
							p_y = (int)(collideRay.m_y1 / 65536);
							p_z = (int)(collideRay.m_z1 / 65536);
						}
					}
				}
			}
			if (!collided) { m_collisionTicks = 0; p_hit = null; }
			return m_collisionTicks;
		}

		public static Vector3Int ToFixed(FixVec p_v)
		{
			return new Vector3Int((int)p_v.X, (int)p_v.Y, (int)p_v.Z);
		}

		public bool CollideWithMechs(ref int p_x, ref int p_y, ref int p_z, ref Mech p_hit)
		{
			int me = m_player.m_index;
			bool collided = false;
			for (int index = 0; index < SimMain.PlayerCount; index++)
			{
				Mech other = SimMain.MechOf(index);
				if (other == null) continue;
				if (other.m_player.m_index == me) continue;
				if ((other.m_flags & 256) != 0) continue;
				if ((other.PlayerFlags & 16384) != 0) continue; // not affected by collisions
				bool force = other.m_collidedWith == me && index < me;
				int deltaX = p_x - (int)other.m_positionX;
				int deltaY = p_y - (int)other.m_positionY;
				int deltaZ = p_z - (int)other.m_positionZ;
				int combined = other.m_radius + m_radius;
				int length = ApproxLen.ApproximateVectorLength(deltaX, deltaY, deltaZ);
				if (!(force || length < combined)) continue;
				if (m_separating || other.m_separating) continue;
				if (other.PowerState == 4)
				{
					other.KnockMechOver();
					break;
				}
				collided = true;
				p_hit = other;
				if (length == 0) g_segmentNormal = new Vector3Int(0, 0, 65536);
				else g_segmentNormal = new Vector3Int(Fixed.Div16(deltaX, length),
					Fixed.Div16(deltaY, length), Fixed.Div16(deltaZ, length));
				p_x = (int)other.m_positionX + Fixed.Mul16(g_segmentNormal.x, combined);
				p_y = (int)other.m_positionY + Fixed.Mul16(g_segmentNormal.y, combined);
				p_z = (int)other.m_positionZ + Fixed.Mul16(g_segmentNormal.z, combined);
				int magnitude = ApproxLen.ApproximateVectorLength(m_newVelocityX - other.m_newVelocityX,
					m_newVelocityY - other.m_newVelocityY, m_newVelocityZ - other.m_newVelocityZ);
				if (magnitude > 131072) magnitude >>= 1;  //halve if moving into
				else magnitude = 65536; // bounce away slowly
				m_velocityX = Fixed.Mul16(g_segmentNormal.x, magnitude);
				m_velocityY = Fixed.Mul16(g_segmentNormal.y, magnitude);
				m_velocityZ = Fixed.Mul16(g_segmentNormal.z, magnitude);
				break;
			}
			return collided;
		}

		public bool CollideWithBuildings(ref int p_x, ref int p_y, ref int p_z, out Shape p_hit)
		{
			p_hit = null;
			var shapes = ShapeCollision.Colliders;
			for (int index = 0; index < shapes.Count; index++)
			{
				Shape shape = shapes[index];
				if (shape.CollisionType != 6) continue;
				if ((shape.Kind & 256) != 0) continue;
				FixVec fx = shape.FxCenter;
				int extentsX = (int)(fx.X / 65536), extentsY = (int)(fx.Y / 65536), extentsZ = (int)(fx.Z / 65536);
				int deltaX = p_x - extentsX, deltaY = p_y - extentsY, deltaZ = p_z - extentsZ;
				int width = m_radius + (int)(shape.FxRadius / 65536);
				int dist = ApproxLen.ApproximateVectorLength(deltaX, deltaY, deltaZ);
				if (dist < width)
				{
					int magnitude;
					if ((shape.Kind & 240) == 80)
					{
						// destructible chunk
						ISceneObject chunk = Host.Fx.ChunkObject(shape);
						if (ApproxLen.ApproximateVectorLength(m_velocityX, m_velocityY, m_velocityZ) > 0)
						{
							int piece = Debris.AddDebrisPiece(chunk, 1, null);
							if (piece >= 0)
							{
								Debris.PushDebrisPiece(piece, new FixVec(m_velocityX * 2L, m_velocityY * 2L, m_velocityZ * 2L));
								EffectSound.PlaySoundAt(Host.Audio.EyeUnits - chunk.Position, Host.Anim.MapSoundId(181), Eyepoint.g_inCockpitView, false);
							}
						}
						return false;
					}
					// rebound normal
					if (dist == 0) g_segmentNormal = new Vector3Int(0, 0, 65536);
					else g_segmentNormal = new Vector3Int(Fixed.Div16(deltaX, dist),
						Fixed.Div16(deltaY, dist), Fixed.Div16(deltaZ, dist));
					p_x = extentsX + Fixed.Mul16(g_segmentNormal.x, width);
					p_y = extentsY + Fixed.Mul16(g_segmentNormal.y, width);
					p_z = extentsZ + Fixed.Mul16(g_segmentNormal.z, width);
					magnitude = -ApproxLen.ApproximateVectorLength(m_newVelocityX, m_newVelocityY, m_newVelocityZ) >> 2;
					if (magnitude > 8) magnitude = -magnitude >> 1;
					else magnitude = -4;
					m_velocityX = Fixed.Mul16(g_segmentNormal.x, magnitude);
					m_velocityY = Fixed.Mul16(g_segmentNormal.y, magnitude);
					m_velocityZ = Fixed.Mul16(g_segmentNormal.z, magnitude);
					p_hit = shape;
					return true;
				}
			}
			return false;
		}

		public void StartRespawnSeparation()
		{
			m_separating = true;
			m_collisionGraceUntil = Clock.g_currentClock + RespawnGraceTicks;
		}

		// nudge overlapping mechs apart while separating
		public void SeparateFromMechs(int p_dt, ref int p_x, int p_y, ref int p_z)
		{
			int me = m_player.m_index;
			bool anyOverlap = false;
			for (int index = 0; index < SimMain.PlayerCount; index++)
			{
				Mech other = SimMain.MechOf(index);
				if (other == null || other.m_player.m_index == me) continue;
				if (!(m_separating || other.m_separating)) continue;
				if ((other.m_flags & 256) != 0) continue;
				if ((other.PlayerFlags & 16384) != 0) continue;
				if (other.PowerState == 4) continue;
				int deltaX = p_x - (int)other.m_positionX;
				int deltaZ = p_z - (int)other.m_positionZ;
				int combined = other.m_radius + m_radius;
				if (ApproxLen.ApproximateVectorLength(deltaX,
					p_y - (int)other.m_positionY, deltaZ) >= combined)
					continue;
				anyOverlap = true;
				int step = Fixed.MulDiv64(combined, p_dt, 181L);
				if (step < 1) step = 1;
				int scatter = ApproxLen.ApproximateVectorLength(deltaX, 0, deltaZ);
				if (scatter == 0) p_z = p_z + ((me > other.m_player.m_index) ? step : -step);
				else { p_x = p_x + Fixed.MulDiv64(deltaX, step, scatter);
					p_z = p_z + Fixed.MulDiv64(deltaZ, step, scatter); }
			}
			if (m_separating && !anyOverlap) m_separating = false;
		}

		public void DamageMechsInCollision(Mech p_other)
		{
			if (!SimMain.g_difficulty.m_collisionDamage) return;
			if (Clock.g_currentClock < m_collisionGraceUntil
				|| Clock.g_currentClock < p_other.m_collisionGraceUntil) return;
			int relVelocity = ApproxLen.ApproximateVectorLength(
				m_newVelocityX - p_other.m_newVelocityX,
				m_newVelocityY - p_other.m_newVelocityY,
				m_newVelocityZ - p_other.m_newVelocityZ);
			if (relVelocity > 200000)
			{
				int damage = Fixed.Div16(relVelocity - 200000, 1300000L) * 3;
				ApplyCollisionDamage(p_other, damage);
			}
		}

		public void ApplyCollisionDamage(Mech p_other, int p_damage)
		{
			int attacker = p_other != null ? p_other.m_player.m_index : -2;
			if (g_segmentNormal.y < -56756)
			{
				// hit from above
				int damage;
				if (p_other == null) damage = p_damage;
				else
				{
					int myTons = m_config != null ? m_config.m_tons : 0;
					int theirTons = p_other.m_config != null ? p_other.m_config.m_tons : 0;
					damage = Fixed.MulDiv64((long)p_damage << 2, theirTons, myTons > 0 ? myTons : 1);
					if (damage < p_damage) damage = p_damage;
				}
				ApplyDamage(attacker, damage, 1);
				return;
			}
			if (g_segmentNormal.y > 46341)
			{
				// underside: split the impact between both legs
				p_damage >>= 1;
				ApplyDamage(attacker, p_damage, 7);
				ApplyDamage(attacker, p_damage, 8);
				return;
			}
			// side hit: compute which side of the mech was hit
			int direction = Fixed.Heading(-g_segmentNormal.x, -g_segmentNormal.z);
			int offAngle = direction - m_heading - m_torsoTwist.m_value;
			if (offAngle < -Fixed.Deg180) offAngle += Fixed.Deg360;
			else if (offAngle > Fixed.Deg180) offAngle -= Fixed.Deg360;
			if (offAngle > 0)
			{
				if (offAngle < 45 * 65536 || offAngle > 135 * 65536) ApplyDamage(attacker, p_damage, 2);
				else ApplyDamage(attacker, p_damage, 5);
			}
			else
			{
				if (offAngle > -45 * 65536 || offAngle < -135 * 65536) ApplyDamage(attacker, p_damage, 4);
				else ApplyDamage(attacker, p_damage, 6);
			}
		}

		public void DamageMechHittingShape(Shape p_shape)
		{
			int velocityMagnitude = ApproxLen.ApproximateVectorLength(
				m_newVelocityX, m_newVelocityY, m_newVelocityZ);
			if (velocityMagnitude <= 200000) return;
			int damage = Fixed.Div16(velocityMagnitude - 200000, 1300000L) * 3;
			if (SimMain.g_difficulty.m_collisionDamage) ApplyCollisionDamage(null, damage);
			// allow damaging gamethings by running into them fast
			if (p_shape != null && (p_shape.Kind & 512) != 0)
				Shots.DamageGameThing(SimMain.g_world, m_player.m_index, p_shape, damage >> 16 << 16,
					p_shape.FxCenter);
		}

		public void KnockMechOver()
		{
			m_host.BlowOffMech();
			m_flags |= 256;
			EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(181), Eyepoint.g_inCockpitView, true);
		}

		public void PlayMechLanding(int p_speed)
		{
			if (IsLocal) CameraShake.PlayPlayerHitFeedback(
				new Vector3(0, -p_speed / 65536f, 0), Host.Fx.RenderTicks);
			int soundId = p_speed >= -1058658 ? 230 : 229;
			EffectSound.PlaySoundAt(EyeOffset(), Host.Anim.MapSoundId(soundId), Eyepoint.g_inCockpitView, false);
		}

		public void EmitWreckSmoke()
		{
			Effects.EmitWreckSmoke(m_killer, ObjectPosition, m_stateTime, ReactorKelvin);
		}

		public float ReactorKelvin
		{
			get
			{
				if (m_config == null) return 3500;
				// heavier and faster mechs emit hotter smoke
				return Mathf.Lerp(2500f, 4000f,
					(m_config.m_tons * m_config.m_kph / 16.2f - 100f) / 300f);
			}
		}

		public void ApplyDamage(int p_attacker, int p_damage, int p_section)
		{
			if (!Host.Net.DamagesHere) return;
			if (Host.Net.SpawnProtected(this)) return;
			if (Host.Net.BeginDamage())
				Host.Net.MechDamaged(this, p_attacker, p_damage, p_section);
			try { ApplyDamageToMech(p_attacker, p_damage, p_section); }
			finally { Host.Net.EndDamage(); }
		}

		public void ApplyDamageToMech(int p_attacker, int p_damage, int p_section)
		{
			if (IsPilot && SimMain.g_difficulty.m_invulnerable) return;
			if (!SimMain.g_mechPoweredUp) return;
			if (p_damage <= 0 || m_config == null) return;
			bool half = false;
			int internalCounter = 0;
			if ((p_section & 32768) != 0)
			{
				half = true;
				p_section &= ~32768;
			}
			if (p_section < 1 || p_section > 8) return;
			if (p_section == 3)
			{
				switch (SimRandom.RandomIntBelow(3))
				{
				case 0: p_section = 2; break;
				case 1: p_section = 3; break;
				default: p_section = 4; break;
				}
			}
			MechSection mechSection = m_config.m_sections[p_section - 1];
			int min;
			if (half && (p_section == 2 || p_section == 3 || p_section == 4))
			{
				internalCounter = 1;
				min = (mechSection.m_flags & 240) >> 4;
			}
			else min = mechSection.m_flags & 15;
			// subtract damage
			mechSection.m_armor[internalCounter] -= p_damage;
			mechSection.m_flags |= 32768; // set part damaged
			if (mechSection.m_armor[internalCounter] <= 0)
			{
				// armor breached
				if ((mechSection.m_flags & 16384) == 0
					&& IsLocal && PowerState == 2)
					CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(236), 100, 64, 5, 80);
				mechSection.m_flags |= 16384;
				mechSection.m_internal += mechSection.m_armor[internalCounter];
				mechSection.m_armor[internalCounter] = 0;
				if (IsLocal)
				{
					if (p_section == 1 || p_section == 3)
					{
						if (PowerState != 4 && p_damage > 131072)
							SimMain.g_hitFadePending = true;
					}
				}
				if (mechSection.m_internal <= 0) { DestroySection(p_attacker, p_section); return; }
				for (int roll = 0; roll < SimRandom.RandomIntBelow(5); roll++)
				{
					int chance = SimRandom.RandomIntBelow(100);
					if (chance < 20 && mechSection.m_slotCount > 0)
					{
						if (chance == 12) { DestroySection(p_attacker, p_section); return; }
						DestroyCriticalSlot(p_attacker, p_section, SimRandom.RandomIntBelow(mechSection.m_slotCount), false);
					}
				}
			}
			int armor = 0;
			if (min != 0)
			{
				int armorPerLevel = MechConfig.ArmorPerLevel(IsLocal);
				armor = 15 - (int)((mechSection.m_internal + (long)mechSection.m_armor[internalCounter] / armorPerLevel) * 3L
					/ ((long)min << 16));
			}
			m_host.RaisePartDamageLevel(armor, p_section);
		}

		public void DestroySectionSlots(int p_attacker, int p_section)
		{
			int count = m_config.m_sections[p_section - 1].m_slotCount;
			for (int index = 0; index < count; index++)
				DestroyCriticalSlot(p_attacker, p_section, 0, true);
		}

		public void DestroySection(int p_attacker, int p_section)
		{
			if (p_section == 0) return;
			MechSection section = m_config.m_sections[p_section - 1];
			if ((section.m_flags & 8192) != 0) return;
			section.m_internal = 0;
			section.m_flags |= 8192;
			DestroySectionSlots(p_attacker, p_section);
			switch (p_section)
			{
			case 2: // left torso, also destroys left arm
				DestroySection(p_attacker, 5); // left arm
				section.m_flags &= ~8192; // not destroyed
				return;
			case 4: // right torso, also destroys right arm
				DestroySection(p_attacker, 6); // right arm
				section.m_flags &= ~8192; // not destroyed
				return;
			case 7: // left leg
			case 8: // right leg
				if ((m_flags & 32) == 0)
				{
					m_host.BlowOffPart(p_section);
					m_mobility = 0;
					m_flags |= 32;
					return;
				}
				// second leg lost
				DestroySection(p_attacker, 1);
				DestroySection(p_attacker, 3);
				break;
			case 3: // centre torso takes everything with it
				DestroySection(p_attacker, 5);
				DestroySection(p_attacker, 2);
				DestroySection(p_attacker, 4);
				DestroySection(p_attacker, 6);
				DestroySection(p_attacker, 1);
				break;
			case 5: // left arm
			case 6: // right arm
				m_host.BlowOffPart(p_section);
				return;
			}
			m_host.BlowOffPart(p_section);
			if (PowerState != 4 && PowerState != 5) KillMech(p_attacker);
		}

		public void DestroyCriticalSlot(int p_attacker, int p_section, int p_slot, bool p_recursing)
		{
			if (Host.Mechs.DestroyCriticalSlot(this, p_attacker, p_section, p_slot, p_recursing))
				return;
			MechSection section = m_config.m_sections[p_section - 1];
			if (p_slot >= section.m_slotCount || p_slot < 0) return;
			int slotId = section.m_slots[p_slot];
			int kind = slotId / 100;
			if (kind < 50)
			{
				// weapon part
				foreach (WeaponSlot weapon in m_config.m_weapons)
				{
					if (weapon.m_type >= 0 && weapon.m_slotId == slotId)
					{
						if (!p_recursing && IsLocal && weapon.m_status != 0)
						{
							int partId = CriticalWeaponPart(kind);
							if (partId >= 0) SayCriticalHit(partId);
							if (PowerState == 2) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(208), 100, 64, 5, 80);
							SayCriticalHit(0);
						}
						weapon.m_status = 0;
						weapon.m_state = -1;
						break;
					}
				}
			}
			else if (kind > 100)
			{
				// ammo part
				for (int index = 0; index < m_config.m_ammoBinCount && index < m_config.m_ammoBins.Length; index++)
				{
					AmmoBin bin = m_config.m_ammoBins[index];
					if (bin.m_id == (short)slotId)
					{
						WeaponSlot user = bin.m_weapon >= 0 && bin.m_weapon < Host.Mechs.BinWeaponSlots
							? m_config.m_weapons[bin.m_weapon] : null;
						if (user == null || user.m_ammo < 1) break;
						user.m_ammo -= bin.m_shots;
						if (user.m_ammo == 0)
						{
							user.m_status = 0;
							user.m_state = -1;
						}
						// ammo explosion
						if (!p_recursing && bin.m_shots != 0)
						{
							if (IsLocal)
							{
								if (PowerState == 2) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(208), 100, 64, 5, 80);
								SimMain.g_hitFadePending = true;
								// play explosion sound
								EffectSound.PlaySoundAt(Host.Audio.EyeUnits - (Vector3)ObjectPosition,
									Host.Anim.MapSoundId(188), Eyepoint.g_inCockpitView, false);
								SayCriticalHit(1);
							}
							Transform part = m_host.FindObjByPart(p_section) ?? m_host.FindObjByPart(3);
							Shape shape = m_host.PartOf(part);
							if (shape != null)
								Effects.SpawnExplosion(p_attacker, 7, shape.FxCenter, shape.FxCenter, null);
							int damage = bin.m_shots * bin.m_damageFx;
							section.m_internal -= damage;
							if (section.m_internal < 0)
							{
								section.m_internal = 0;
								section.m_slots[p_slot] = 0;
								DestroySection(p_attacker, p_section);
							}
							if (AutoEjects)
							{
								PowerState = 5;
								KillMech(p_attacker);
							}
						}
						bin.m_shots = 0;
					}
				}
			}
			else
			{
				// general part
				int part = slotId / 10 * 10;
				switch (part)
				{
				case 8000:
				case 9000:
					if (!p_recursing)
					{
						DestroyCriticalSlot(p_attacker, p_section, SimRandom.RandomIntBelow(section.m_slotCount), true);
						return;
					}
					break;
				case 7000: // jump jets
					if (!p_recursing && IsLocal && m_jumpFuel != 2) CriticalSound(4);
					if (m_jumpJets > 0) m_jumpThrust -= m_jumpThrust / m_jumpJets;
					else m_jumpThrust = 0;
					if (m_jumpJets > 0) m_jumpJets--;
					if (m_jumpJets == 0) m_jumpFuel = -2;
					break;
				case 6000: // heat sinks
					if (!p_recursing && IsLocal && m_cooling != 0) CriticalSound(5);
					if (m_cooling > 0) m_cooling -= 50; else m_cooling = 0;
					break;
				case 5900:
					if (!p_recursing && IsLocal) CriticalSound(6);
					if (Host.World.HostileAtmosphere) KillMech(p_attacker);
					break;
				case 5850:
					if (!p_recursing && IsLocal) CriticalSound(7);
					m_mobility -= 6554;
					if (m_mobility < 0) m_mobility = 0;
					break;
				case 5800:
					if (!p_recursing && IsLocal) CriticalSound(8);
					m_mobility -= 6554;
					if (m_mobility < 0) m_mobility = 0;
					m_jumpFuel = -2; m_jumpThrust = 0; m_jumpJets = 0;
					break;
				case 5750:
					KillMech(p_attacker);
					break;
				case 5700:
					if (!p_recursing && IsLocal) CriticalSound(9);
					DamageCockpitPanels(true);
					Host.Mechs.SensorsHit(this);
					break;
				case 5550:
				case 5600:
				case 5650:
					if (!p_recursing && IsLocal) CriticalSound(10);
					m_mobility -= 6554;
					if (m_mobility < 0) m_mobility = 0;
					break;
				case 5500:
					if (!p_recursing && IsLocal) CriticalSound(11);
					m_mobility -= 6554;
					if (m_mobility < 0) m_mobility = 0;
					break;
				case 5350:
				case 5400:
				case 5450:
					if (!p_recursing && IsLocal) CriticalSound(12);
					DamageCockpitPanels(false);
					break;
				case 5300:
					if (!p_recursing && IsLocal) CriticalSound(9);
					DamageCockpitPanels(false);
					break;
				}
				if (m_mobility != 0 && m_mobility < 26214) m_mobility = 26214;
			}
			// remove slot
			int index2 = p_slot;
			for (; index2 < section.m_slotCount - 1; index2++) { section.m_slots[index2] = section.m_slots[index2 + 1]; }
			if (index2 >= 0 && index2 < 12) section.m_slots[index2] = 0;
			section.m_slotCount--;
		}

		public static int CriticalWeaponPart(int p_kind)
		{
			int part;
			if (Host.Mechs.CriticalWeaponPart(p_kind, out part)) return part;
			switch (p_kind)
			{
			case 0:
			case 1:
			case 2:
			case 3:
				return 22;
			case 4:
			case 5:
			case 6:
				return 23;
			case 7:
			case 8:
			case 9:
				return 24;
			case 10:
				return 25;
			case 11:
				return 26;
			case 12:
			case 13:
			case 14:
			case 15:
				return 27;
			case 16:
			case 17:
			case 18:
			case 19:
				return 28;
			case 21:
				return 29;
			case 22:
				return 30;
			case 23:
				return 31;
			case 24:
				return 32;
			case 25:
				return 33;
			case 26:
				return 34;
			case 27:
				return 35;
			default:
				return -1;
			}
		}

		public void CriticalSound(int p_part)
		{
			if (PowerState == 2) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(208), 100, 64, 5, 80);  // critical hit
			SayCriticalHit(p_part);
		}

		public static void SayCriticalHit(int p_part)
		{
			if (p_part < 0 || p_part >= Mech.CritCallouts.Ids.Length) return;
			MissionSpeech.QueueSpeech(54, Mech.CritCallouts.Ids[p_part], -1, true);
		}

		public static class CritCallouts
		{
			internal static readonly int[] Ids = SimTables.CritCallouts;
		}

		public void DamageCockpitPanels(bool p_heavy)
		{
			if (IsLocal)
			{
				Cockpit current = Cockpit.Current;
				if (current != null) current.DamageCockpitPanels(p_heavy);
			}
		}

		public void DestroyMech(int p_killer)
		{
			if (!SimMain.g_mechPoweredUp || m_config == null) return;
			if (Host.Mechs.DestroyMech(this, p_killer)) return;
			// blow up loaded ammo first
			for (int sectionId = 0; sectionId < 8; sectionId++)
			{
				MechSection section = m_config.m_sections[sectionId];
				if ((section.m_flags & 8192) != 0) continue;
				for (int slot = 0; slot < section.m_slotCount; slot++)
				{
					if (section.m_slots[slot] <= 10000) continue;
					for (int index = 0; index < m_config.m_ammoBinCount && index < m_config.m_ammoBins.Length; index++)
					{
						AmmoBin bin = m_config.m_ammoBins[index];
						if (section.m_slots[slot] != bin.m_id) continue;
						WeaponSlot user = bin.m_weapon >= 0 && bin.m_weapon < 10
							? m_config.m_weapons[bin.m_weapon] : null;
						if (user != null && user.m_ammo > 0)
						{
							DestroyCriticalSlot(p_killer, sectionId + 1, slot, false);
							return;
						}
					}
				}
			}
			if (IsLocal) MissionSpeech.PlayCockpitSound(0, -1);
			KillMech(p_killer);
		}

		public void KillMech(int p_killer)
		{
			if (IsPilot && SimMain.g_difficulty.m_invulnerable) return;
			if ((PlayerFlags & 2) != 0 || (PlayerFlags & 4) != 0) return;
			if (SimMain.g_aimedShape != null
				&& (SimMain.g_aimedShape.Kind & c_aiTargetNav) != 0
				&& SimMain.g_aimedShape.Owner == m_player.m_index)
				SimMain.g_aimedShape = null;
			SimMain.ForgetAimed(c_aiTargetNav, m_player.m_index);
			m_killer = p_killer;
			if (m_killer >= 0 && m_killer < 8 && m_player.m_index < 8)
				Host.World.CountKill(m_killer, m_player.m_index);
			Objectives.ChooseNetworkWinner(SimMain.g_world);
			if (PowerState == 5)
			{
				// ejecting
				if (Host.World.HostileAtmosphere)
				{
					if (IsLocal)
					{
						Host.World.SetOutcome(4);
						MissionSpeech.PlayCockpitSound(32, -1);
					}
					PowerState = 4;
				}
				else if (IsLocal)
				{
					Host.World.SetOutcome(2);
					MissionSpeech.PlayCockpitSound(12, -1);
				}
			}
			int side = SimMain.PlayerSide(m_player.m_index);
			bool mech = m_type == 1;
			Host.Mechs.Killing(this, p_killer, side, mech);
			if (p_killer == SimMain.g_localPlayerId)
			{
				if (mech)
				{
					Host.World.KillCount += IsLocal ? -1 : 1;
					Host.World.CountKillBySide(true, true, side);
				}
				else Host.World.CountKillBySide(true, false, side);
			}
			if ((PlayerFlags & 5120) != 0)
				Host.World.CountKillBySide(false, mech, side);
			Player local = SimMain.PlayerOf(SimMain.g_localPlayerId);
			if (local != null && local.m_team == m_player.m_team)
				Host.World.CountWingmanLost(PowerState == 5);
			if (side == 1)
			{
				switch (m_type)
				{
				case 1: MissionSpeech.PlayCockpitSound(21, -1); break;
				case 2:
				case 4: MissionSpeech.PlayCockpitSound(22, -1); break;
				case 3: MissionSpeech.PlayCockpitSound(25, -1); break;
				case 5:
				case 8: MissionSpeech.PlayCockpitSound(23, -1); break;
				}
			}
			PlayerFlags |= 6;
			m_stateTime = 0;
			if (PowerState != 5 || !IsPilot) PowerState = 4;
			ResetAI();
			if (Teams.GetTeamLeader(SimMain.g_world, m_player.m_team) == m_player.m_index)
			{
				int leader = StarOrders.ChooseTeamLeader(m_player.m_team);
				StarOrders.RetargetGoals(m_player.m_team, m_player.m_index, leader);
			}
			if (!IsLocal && Teams.GetTeamLeader(SimMain.g_world, m_player.m_team) == SimMain.g_localPlayerId)
				StarOrders.SayLancemateReport(6, m_player.m_slot);
			m_host.HideSectionlessParts();
		}

		public void EjectPlayer(bool p_eject)
		{
			if (PowerState == 4 || PowerState == 5) return;
			if (p_eject && IsPilot)
			{
				if (!Host.World.HostileAtmosphere)
				{
					PowerState = 5;
					if (IsLocal)
						CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(197), 100, 64, 5, 50);
				}
				else if (IsLocal) MissionSpeech.PlayCockpitSound(32, -1);
			}
			KillMech(m_player.m_index);
		}

		public void CalculateHeat()
		{
			if ((PlayerFlags & 2) != 0 || (PlayerFlags & 4) != 0) return;
			if (!SimMain.g_difficulty.m_heatTracking && IsPilot)
			{
				m_heat = 0;
				m_deltaHeat = 0;
				return;
			}
			int powerDown = PowerState == 3 ? 1 : 0;  // shut down mechs cool twice as fast
			int output = m_cooling * Clock.g_deltaTime << powerDown;
			int delta = m_deltaHeat - output;
			m_heat += delta;
			if (m_heat < 0) m_heat = 0;
			int fixed_ = m_heat >> 16;
			if ((m_flags & 4) != 0 // overheating
				&& (m_flags & 8) == 0 // overheat shutdown override not pressed
				&& PowerState != 3 // not shut down
				&& Clock.g_currentClock - m_stateTime > 1086)
			{
				PowerState = 3; // shut down
				m_stateTime = Clock.g_currentClock;
				if (IsLocal) MissionSpeech.PlayCockpitSound(13, -1);
			}
			if (fixed_ > 100)
			{
				if (IsPilot && SimMain.g_difficulty.m_invulnerable) return;
				if ((m_flags & 8) != 0) // overridden
				{
					if (SimRandom.RandomIntBelow(4000 / (Clock.g_deltaTime * 3)) < 3
						&& SimRandom.RandomIntBelow(3) == 0)
						DestroyMech(m_player.m_index);
				}
				else if (Clock.g_currentClock - m_stateTime > Host.Mechs.OverheatKillTicks)
					KillMech(m_player.m_index);
			}
			else if (fixed_ > 80)
			{
				// start shutdown/override/alarm sequence
				if ((m_flags & 4) == 0)
				{
					m_stateTime = Clock.g_currentClock;
					m_flags |= 4;
					if ((m_flags & 4096) == 0 && IsLocal)
					{
						m_flags |= 4096;
						MissionSpeech.PlayCockpitSound(3, -1);
						CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(233), 100, 64, 5, 80);
					}
				}
			}
			else if (fixed_ > 65)
			{
				if (IsLocal && !SimMain.g_criticalHeatWarned && delta > 0)
				{
					SimMain.g_criticalHeatWarningTime = Clock.g_currentClock;
					SimMain.g_criticalHeatWarned = true;
					MissionSpeech.PlayCockpitSound(0, -1);
				}
			}
			else if ((m_flags & 4) != 0)
			{
				if (PowerState == 3 && Clock.g_currentClock - m_stateTime > Clock.TicksPerSecond * 4)
				{
					m_flags &= ~4;
					PowerState = 0; // power up
				}
				if ((m_flags & 8) != 0)
				{
					// cancel shutdown override/sequence
					m_flags &= ~8;
					m_flags &= ~4;
				}
			}
			else
			{
				if (SimMain.g_criticalHeatWarned
					&& Clock.g_currentClock - SimMain.g_criticalHeatWarningTime > Clock.TicksPerSecond * 4
					&& IsLocal && Host.Mechs.HeatWarningRearms(fixed_))
					SimMain.g_criticalHeatWarned = false;
				m_flags &= ~4096;
			}
		}

		public static void DamageMechsInRadius(int p_owner, FixVec p_at, long p_radius, int p_rate)
		{
			int index = SimMain.g_mechs.Count;
			while (index-- > 0)
			{
				Mech other = SimMain.MechOf(index);
				if (other == null) continue;
				if ((other.m_flags & c_aiTargetNav) != 0) continue;
				FixVec delta = FixVec.FromUnits(other.ObjectPosition) - p_at;
				long combined = ((long)other.m_radius << 16) + p_radius;
				if (delta.ApproxLength >= combined) continue;
				long value = (long)p_rate * Clock.g_deltaTime;
				// more damaging to burning mechs
				if (other.PowerState == 4) value *= 2;
				int damage = FloatToInt(value);
				other.ApplyDamage(p_owner, damage >> 2, 1);
				for (int part = 2; part <= 8; part++)
					other.ApplyDamage(p_owner, damage, part);
			}
		}

		public static int FloatToInt(long p_value)
		{
			if (p_value <= 2147483647 && p_value >= -2147483648) return (int)p_value;
			return int.MinValue;
		}

		public void ReloadPlayerMech(Mech p_spawn = null)
		{
			if (!m_host.HasRememberedStart || !NetMoves) return;
			m_speed.m_value = m_speed.m_target = 0;
			m_torsoTwist.m_value = m_torsoTwist.m_target = 0;
			m_turnRate.m_value = m_turnRate.m_target = 0;
			m_torsoPitch.m_value = m_torsoPitch.m_target = 0;
			m_steering["drive.throttle"] = 0;
			m_steering["drive.throttle.hold"] = 1;
			string[] names = new string[] { "jets.on", "jets.left", "jets.right", "jets.fore", "jets.aft",
					"arms.fire", "arms.next", "drive.steer.dec", "drive.steer.inc", "reverse", "nav.next",
					"mech.autopilot" };
			for (int i = 0; i < names.Length; i++) { string s = names[i]; m_steering[s] = 0; }
			m_config = Host.Mechs.ReloadConfig(this, m_config);
			AutoGroupWeapons();
			Host.Mechs.Reloaded(this);
			m_topSpeed = m_config != null ? m_config.m_topSpeed : 0;
			m_jumpFuel = m_config != null ? m_config.m_jumpFuel : -2;
			m_jumpJets = m_config != null ? m_config.m_jumpJets : 0;
			m_jumpThrust = m_config != null ? m_config.m_jumpThrust : 0;
			m_cooling = m_config != null ? m_config.m_cooling : 0;
			m_flags = m_config != null ? m_config.m_flags : 0;
			m_aiValue = m_config != null ? m_config.m_value : 0;
			m_pendingNetHeat = 0;  // restart cold
			m_host.RestoreMechSegments();
			m_host.GetRememberedStart(p_spawn, out m_positionX,
				out m_positionY, out m_positionZ, out m_heading);
			m_targetInfo.Reset();
			m_killer = -1;
			m_ejectStarted = m_localMechDestroyed = false;
			PlayerFlags = PlayerFlags & ~6 & ~16385 | 16;
			if (Host.Net.NetRules) Objectives.RestartStarMission(SimMain.g_world, m_player.m_team);
			if (m_host.Motion != null) GPAnim.ResetMotion(m_host.Motion);
			FirstMech();
			if (IsLocal)
			{
				Cockpit cockpit = Cockpit.Current;
				if (cockpit != null) cockpit.ResetCockpitPanels();
				Debris.g_localMechLost = false;
				SimMain.g_localMechDestroyed = false;
			}
		}

		public bool NetMoves { get { return m_type != 3 && m_type != 7 && m_torsoTwist != null; } }

		public void AddNetHeat(int p_heat) { m_pendingNetHeat += p_heat; }

		// weapons

		public void LaunchShot(WeaponSlot p_slot, WeaponDef p_def)
		{
			int index = Shots.FindFree(p_def.m_shotType, -1);
			if (index < 0) return;
			Shot shot = Shots.g_shots[index];
			if (!IsPilot) UpdateAimDistance();
			shot.m_age = p_slot.m_time;
			shot.m_lifetime = p_def.m_lifetime - p_slot.m_time;
			shot.m_impact = p_def.m_impact;
			shot.m_damage = p_def.m_damageFx;
			shot.m_heat = p_def.m_shotHeatFx;
			shot.m_flags = 1;
			shot.m_unk0x3c = 0;
			shot.m_target = p_slot.m_target;
			shot.m_targetKind = p_slot.m_targetKind;
			shot.m_shooter = m_player.m_index;
			shot.m_weapon = p_slot.m_type;
			Host.Weapons.ShotLaunched(this, shot, p_def);
			FixVec aimDir = GetMechAimDirection().NormalizeGuarded();
			shot.m_velocity = new FixVec(aimDir.X * p_def.m_speed,
				aimDir.Y * p_def.m_speed, aimDir.Z * p_def.m_speed);
			shot.m_steering = new FixVec(0, -p_def.m_gravity * Debris.g_gravity, 0);
			bool fanned = Host.Weapons.LaunchesSpread(shot);
			shot.m_position = PlaceLaunchedShot(shot.m_object, Host.Fx.ShotLaunchRadius(shot), aimDir, fanned);
			shot.m_object.Show(true);
			if (IsLocal) Shots.g_lastLocalMissile = fanned ? index : -1;
		}

		public FixVec PlaceLaunchedShot(ISceneObject p_obj, float p_radius, FixVec p_dir, bool p_spread, bool p_atMuzzle = false)
		{
			// orient the shot along its direction
			int yaw = Fixed.Heading(p_dir.X, p_dir.Z);
			int pitch = Fixed.Asin(p_dir.Y);
			p_obj.SetRotation(Quaternion.Euler(-pitch / 65536f, yaw / 65536f, 0));
			FixVec origin = FiringPosition;
			if (p_spread)
			{
				// fan missile pairs: ensure they start from different directions and pitches
				int fan = SimRandom.RandomIntBelow(200) - 100;
				FixVec lateral = new FixVec(-p_dir.Z, 0, p_dir.X).NormalizeGuarded();
				origin.X += fan * lateral.X; origin.Z += fan * lateral.Z;
				FixVec axis = new FixVec(
					Fixed.Mul16L(p_dir.Y, lateral.Z),
					Fixed.Mul16L(p_dir.Z, lateral.X) + Fixed.Mul16L(p_dir.X, lateral.Z),
					-Fixed.Mul16L(p_dir.Y, lateral.X));
				origin += new FixVec(fan * axis.X, fan * axis.Y, fan * axis.Z);
			}
			if (!p_atMuzzle) origin += p_dir.Mul(Fixed.FromFloatL(p_radius * 2));
			p_obj.SetPosition(origin.ToFloat());
			return origin;
		}

		public static bool SingleWeaponFire
		{
			get { return SimMain.LocalMech == null || SimMain.LocalMech.m_singleWeaponFire; }
		}

		public void ReleaseWeaponTriggers()
		{
			if (m_config == null) return;
			foreach (WeaponSlot slot in m_config.m_weapons)
			{
				if (slot.m_state == 2 || slot.m_state == 3)
					slot.m_state = 1; // ready
			}
		}

		public bool AnyFireHeld()
		{
			return m_steering.Pressed("arms.fire") || m_steering.Pressed("arms.fire.group")
				|| m_steering.Pressed("arms.fire.group1") || m_steering.Pressed("arms.fire.group2")
				|| m_steering.Pressed("arms.fire.group3") || Host.Weapons.ExtraFireHeld(this);
		}

		public void StartVolley(WeaponSlot p_slot, WeaponDef p_def)
		{
			if (Host.Net.FiresByEvent(this)) return;
			StartVolleyHere(p_slot, p_def);
			Host.Net.Fired(this, Array.IndexOf(m_config.m_weapons, p_slot),
				p_slot.m_target, p_slot.m_targetKind, 0);
		}

		// fire a volley reported by a remote peer
		public void NetFire(int p_arg, int p_age, bool p_validate = false)
		{
			if (m_config == null) return;
			int slotId = p_arg & 0xff, type = (p_arg >> 24) & 0xff;
			WeaponSlot[] weapons = m_config.m_weapons;
			int slotCount = Math.Min(weapons.Length, MechConfig.SlotCount);
			if (slotId >= slotCount || weapons[slotId].m_type != type)
			{
				slotId = -1;
				for (int index = 0; index < slotCount; index++)
					if (weapons[index].m_type == type)
						if (slotId < 0 || weapons[slotId].m_state != 1
							&& weapons[index].m_state == 1)
							slotId = index;
			}
			if (slotId < 0)
			{
				Debug.LogWarning(string.Format(
					"NetFire: {0} has no weapon of type {1}", m_player.m_name, type));
				return;
			}
			if (p_validate && !CanNetFire(weapons[slotId], p_age))
			{
				slotId = -1;
				// any slot of the type that could have fired will do
				for (int index = 0; index < slotCount && slotId < 0; index++)
					if (weapons[index].m_type == type && CanNetFire(weapons[index], p_age))
						slotId = index;
				if (slotId < 0)
				{
					Debug.LogWarning(string.Format(
						"NetFire: {0}'s weapon type {1} fired before it was ready; refused",
						m_player.m_name, type));
					return;
				}
			}
			WeaponSlot slot = weapons[slotId];
			StartVolleyHere(slot, WeaponDef.Of(slot.m_type));
			slot.m_target = (p_arg >> 8) & 0xff;
			slot.m_targetKind = (p_arg >> 8) & 0x0f00;
			if (slot.m_targetKind == 512)  // slot number, sender-local
			{
				slot.m_target = Host.Net.PlayerOfNetTarget(slot.m_target);
				if (slot.m_target < 0) slot.m_target = slot.m_targetKind = 0;
			}
			Host.Weapons.SetCatchUp(slot, p_age);
			Host.Net.Fired(this, slotId, slot.m_target, slot.m_targetKind, p_age);
		}

		// whether a slot could have produced a volley at that moment: ready,
		// or reloading/arming and within the claimed age plus some slack of its recycle
		public static bool CanNetFire(WeaponSlot p_slot, int p_age)
		{
			if (p_slot.m_state == 1) return true;
			if (p_slot.m_state != 0 && p_slot.m_state != 3) return false;
			int recycle = WeaponDef.Of(p_slot.m_type).m_recycle;
			return recycle - (Clock.g_currentClock - p_slot.m_time) <= p_age + FireSlackTicks;
		}

		public void StartVolleyHere(WeaponSlot p_slot, WeaponDef p_def)
		{
			p_slot.m_state = 2; // firing
			p_slot.m_volley = p_def.m_volley;
			p_slot.m_time = 0;
			DodgeShot(p_slot);
			if (p_def.m_guided != 0 && (m_flags & 128) != 0)
			{
				p_slot.m_target = m_targetInfo.m_target & 0xff;
				p_slot.m_targetKind = m_targetInfo.m_target & 0xf00;
			}
			else p_slot.m_target = p_slot.m_targetKind = 0;
		}

		public void UpdateWeaponFireState()
		{
			if (PowerState != 2 || m_config == null) return; // not running
			bool anyAvailable = false;
			WeaponSlot[] weapons = m_config.m_weapons;
			m_lastSelectedWeapon = m_selectedWeapon;
			if (m_steering.Pressed("arms.chain.toggle"))
			{
				m_steering["arms.chain.toggle"] = 0;
				m_singleWeaponFire = !m_singleWeaponFire;
				if (IsLocal) MissionSpeech.PlayCockpitSound(m_singleWeaponFire ? 6 : 7, 1);
			}
			if ((m_flags & 16384) != 0) AddNextWeaponToGroup();
			else if (m_selectedWeapon != -1)
			{
				WeaponSlot slot = weapons[m_selectedWeapon];
				WeaponDef def = WeaponDef.Of(slot.m_type);
				if (!m_singleWeaponFire && IsPilot && !Host.Weapons.KeepsFireTrigger(this))
				{
					m_steering["arms.fire.group"] = m_steering["arms.fire"];
					m_steering["arms.fire"] = 0;
				}
				if (m_steering.Pressed("arms.fire.group"))
				{
					if ((m_flags & 1) == 0)
					{
						m_flags |= 1;
						FireGroup();
					}
				}
				else if (!Host.Weapons.FireKeys(this, 0))
				{
					if (m_steering.Pressed("arms.fire.group1"))
					{
						if ((m_flags & 1) == 0)
						{
							m_flags |= 1;
							if (SelectWeaponGroup(0)) FireGroup();
						}
					}
					else if (m_steering.Pressed("arms.fire.group2"))
					{
						if ((m_flags & 1) == 0)
						{
							m_flags |= 1;
							if (SelectWeaponGroup(1)) FireGroup();
						}
					}
					else if (m_steering.Pressed("arms.fire.group3"))
					{
						if ((m_flags & 1) == 0)
						{
							m_flags |= 1;
							if (SelectWeaponGroup(2)) FireGroup();
						}
					}
					else if (!Host.Weapons.FireKeys(this, 1))
					{
						if (m_steering.Pressed("arms.fire"))
						{
							if ((m_flags & 1) == 0)
							{
								m_flags |= 1;
								if (slot.m_state == 1)
									StartVolley(slot, def);
								else if (IsLocal)
									CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(329), 100, 64, 5, 50);
							}
						}
						else if ((m_flags & 1) != 0)
						{
							m_flags &= ~1;
							SelectNextWeaponInGroup(false);
						}
					}
				}
			}
			for (int slotIndex = 0; slotIndex < MechConfig.SlotCount && slotIndex < weapons.Length; slotIndex++)
			{
				WeaponSlot slot = weapons[slotIndex];
				if (slot.m_type < 0) continue;
				WeaponDef def = WeaponDef.Of(slot.m_type);
				Host.Weapons.SlotTick(this, slot, def);
				switch (slot.m_state)
				{
				case 0: // reloading
					if (Clock.g_currentClock - slot.m_time < def.m_recycle) break;
					slot.m_state = 1;
					slot.m_time = 0;
					break;
				case 3: // waiting to repeat
					if (Clock.g_currentClock - slot.m_time < def.m_recycle) break;
					if (!Host.Net.FiresByEvent(this) && ((m_selectedWeapon >= 0 && weapons[m_selectedWeapon] == slot)
						|| m_steering.Pressed("arms.fire.group") || m_steering.Pressed("arms.fire.group1")
						|| m_steering.Pressed("arms.fire.group2") || m_steering.Pressed("arms.fire.group3")
						|| Host.Weapons.ExtraFireHeld(this)))
					{
						slot.m_state = 2;
						Host.Net.Fired(this, slotIndex, slot.m_target, slot.m_targetKind, 0);
					}
					else
					{
						// end the trigger if the player already let go
						slot.m_state = 1;
					}
					slot.m_time = 0;
					break;
				case 2: // firing
					if (slot.m_volley <= 0)
					{
						slot.m_time = Clock.g_currentClock;
						slot.m_state = 0;
						slot.m_volley = 0;
						break;
					}
					if (slot.m_volley == def.m_volley) anyAvailable = true;
					int cover = Host.Weapons.TakeCatchUp(slot);
					int elapsed = slot.m_time + Clock.g_deltaTime + cover;
					while (def.m_interval <= elapsed && slot.m_volley > 0)
					{
						m_firingObj = slot.m_hardpoint >= 0 && slot.m_hardpoint < 8
							? m_objects[slot.m_hardpoint] : null;
						if (cover > 0) Shots.BeginCapture();
						int spawned = Host.Weapons.SpawnShot(this, slot, def, anyAvailable);
						if (spawned != 0)
						{
							Effects.SpawnLaunchEffect(def.m_launchEffect, m_firingObj);
							Effects.SpawnLaunchEffect(def.m_launchEffect2, m_firingObj);
							slot.m_volley -= spawned;
							elapsed -= def.m_interval;
							slot.m_time = elapsed;
							if (cover > 0) Shots.CatchUpCaptured(Math.Min(elapsed, cover));
							m_deltaHeat += def.m_heatFx;
							if (!Host.Weapons.LaunchSounds(this, slot, def, ref anyAvailable)
								&& anyAvailable)
							{
								anyAvailable = false;
								if (WeaponDef.Local(slot.m_type).m_sound > 0) PlayLaunchSound(slot);
							}
							if (slot.m_volley == 0 && def.m_autoRepeat != 0 && AnyFireHeld())
							{
								slot.m_time = Clock.g_currentClock;
								slot.m_state = 3;
								slot.m_volley = def.m_volley;
								break;
							}
						}
						else { m_flags &= ~1; slot.m_volley = 0; }
					}
					if (slot.m_state != 3) slot.m_time = elapsed;
					break;
				}
			}
		}

		public void PlayLaunchSound(WeaponSlot p_slot)
		{
			int soundId = WeaponDef.Local(p_slot.m_type).SoundId;
			if (IsLocal && Eyepoint.g_inCockpitView)
			{
				int pan;
				switch (p_slot.m_hardpoint)
				{
				case 2:
				case 5: pan = 79; break; // pan left
				case 4:
				case 6: pan = 47; break; // pan right
				default: pan = 64; break;
				}
				CockpitSound.PlaySoundEffect(soundId, 50, pan, 5, 50);
			}
			else EffectSound.PlaySoundAt(Host.Audio.EyeUnits - (Vector3)ObjectPosition, soundId,
				Eyepoint.g_inCockpitView, false);
		}

		public bool SpawnShot(WeaponSlot p_slot)
		{
			// spawn shot & decrement ammo; when no ammo left the weapon is disabled
			WeaponDef shot = WeaponDef.Of(p_slot.m_type);
			bool anyAvailable = true;
			if (m_firingObj == null) return false;

			if (p_slot.m_ammo == 0) return false;

			Player localPlayer = SimMain.PlayerOf(SimMain.g_localPlayerId);
			Host.World.CountShotFired(IsLocal, localPlayer != null && m_player.m_team == localPlayer.m_team);

			// ammo of -1 is unlimited
			if (p_slot.m_ammo != -1)
			{
				if (!SimMain.g_difficulty.m_unlimitedAmmo || !IsPilot)
				{
					p_slot.m_ammo--;
					AmmoBin ammoBin = p_slot.m_bin >= 0 && p_slot.m_bin < m_config.m_ammoBins.Length
						? m_config.m_ammoBins[p_slot.m_bin] : null;

					if (ammoBin != null && ammoBin.m_shots != 0)
						ammoBin.m_shots--;
					else
					{
						p_slot.m_binIndex++;
						if (p_slot.m_binCount == p_slot.m_binIndex) p_slot.m_binIndex--;
						else p_slot.m_bin++;
					}

					if (p_slot.m_ammo == 0)
					{
						p_slot.m_state = -1;
						anyAvailable = false;
					}
				}
			}
			if (shot.m_launchesShot != 0)
				LaunchShot(p_slot, shot);
			return anyAvailable;
		}

		// weapon control methods

		public void SelectNextWeaponInGroup(bool p_wrap)
		{
			if (m_config == null || m_config.m_weaponCount <= 0) return;
			if (m_selectedWeapon < 0) return;
			WeaponSlot[] weapons = m_config.m_weapons;
			int hardpointType = m_selectedWeapon;
			int peekGroup = weapons[hardpointType].m_group;
			int peekSlot = hardpointType;
			bool found = false;
			int got = MechConfig.SlotCount;
			for (int pass = 1; pass < got; pass++)
			{
				peekSlot = (peekSlot + 1) % got;
				WeaponSlot peek = weapons[peekSlot];
				if (peek.m_type < 0 || peek.m_status == -1) continue;
				if (peek.m_group != peekGroup || peek.m_state == -1 || peekSlot == hardpointType) continue;
				if (!WeaponDef.Of(peek.m_type).Selectable) continue;
				found = true;
				m_selectedWeapon = peekSlot;
				break;
			}
			if (!found && p_wrap) SelectNextWeaponGroup();
		}

		public void SelectNextWeapon()
		{
			if (m_config == null || m_config.m_weaponCount <= 0) return;
			WeaponSlot[] weapons = m_config.m_weapons;
			int got = 0;
			int range = MechConfig.SlotCount;
			while (true)
			{
				m_selectedWeapon = (m_selectedWeapon + 1) % range;
				int type = weapons[m_selectedWeapon].m_type;
				if (type >= 0)
				{
					if (g_manualWeaponCycle && IsPilot) break;
					if (weapons[m_selectedWeapon].m_status == -1) m_selectedWeapon = 0;
					if (weapons[m_selectedWeapon].m_state != -1 && WeaponDef.Of(type).Selectable)
						break;
					if (++got == range)
					{
						break; // no more weapons in cycle
					}
				}
			}
		}

		public void SelectNextWeaponGroup()
		{
			if (m_config == null || m_config.m_weaponCount <= 0 || m_selectedWeapon < 0) return;
			WeaponSlot[] weapons = m_config.m_weapons;
			int hardpointType = weapons[m_selectedWeapon].m_group;
			int range = MechConfig.SlotCount;
			int peekGroup = (hardpointType + 1) % range;
			bool found = false;
			while (peekGroup != hardpointType && !found)
			{
				for (int slotId = 0; slotId < range && !found; slotId++)
				{
					WeaponSlot peek = weapons[slotId];
					if (peek.m_type < 0 || peek.m_status == -1) continue;
					if (peek.m_group != peekGroup || peek.m_state == -1) continue;
					if (!WeaponDef.Of(peek.m_type).Selectable) continue;
					found = true;
					m_selectedWeapon = slotId;
					break;
				}
				peekGroup = (peekGroup + 1) % range;
			}
		}

		public bool SelectWeaponGroup(int p_group)
		{
			if (p_group < 0 || p_group >= Host.Weapons.GroupCount) return false;
			if (m_config == null || m_config.m_weaponCount <= 0 || m_selectedWeapon < 0) return false;
			WeaponSlot[] weapons = m_config.m_weapons;
			if (weapons[m_selectedWeapon].m_group == p_group) return true;
			for (int slotId = 0; slotId < MechConfig.SlotCount; slotId++)
			{
				WeaponSlot peek = weapons[slotId];
				if (peek.m_type < 0 || peek.m_status == -1) continue;
				if (peek.m_group != p_group || peek.m_state == -1) continue;
				if (!WeaponDef.Of(peek.m_type).Selectable) continue;
				m_selectedWeapon = slotId;
				return true;
			}
			return false;
		}

		public int IsSelectedWeaponReady()
		{
			if (m_selectedWeapon == -1 || m_config == null) return -1;  // switched off etc
			if (m_config.m_weapons[m_selectedWeapon].m_state != 1) return 0;
			return 1;
		}

		public bool JettisonAmmo()
		{
			if (m_selectedWeapon == -1 || m_config == null) return false;
			bool result;
			if (Host.Weapons.Jettison(this, out result)) return result;
			WeaponSlot current = m_config.m_weapons[m_selectedWeapon];
			if (WeaponDef.Of(current.m_type).m_volley > 0 && current.m_ammo > 0)
			{
				if (IsLocal) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(179), 100, 64, 5, 80);
				if (IsLocal) TimedOverlays.ShowInGameMessage("Ammo for current weapon jettisonned.", 1, 362, 50);
				if (IsLocal) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(179), 100, 64, 5, 50);
				current.m_ammo = 0;
				current.m_state = -1;
				return true;
			}
			return false;
		}

		public void SetWeaponGroup(int p_index, int p_group)
		{
			if (p_group >= 0 && p_group < Host.Weapons.GroupCount && p_index >= 0
				&& p_index < MechConfig.SlotCount)
				m_config.m_weapons[p_index].m_group = p_group;
		}

		public void AutoGroupWeapons()
		{
			Host.Weapons.ArrangeGroups(this);
		}

		public static void SetSelectedWeaponGroup(Mech mech, int p_group)
		{
			if (mech == null || mech.m_config == null || mech.m_selectedWeapon < 0) return;
			mech.m_config.m_weapons[mech.m_selectedWeapon].m_group = p_group;
		}

		public void CycleLocalWeaponGroup()
		{
			SelectNextWeaponGroup();
		}

		public static void FireWeaponGroup(Mech p_firer)
		{
			Mech local = Host.Net.NetRules ? p_firer : SimMain.LocalMech;
			if (local == null || local.m_config == null || local.m_selectedWeapon < 0) return;
			int passedWeapon = local.m_selectedWeapon;
			local.SelectNextWeaponInGroup(false);
			int initial = local.m_selectedWeapon;
			do
			{
				WeaponSlot current = local.m_config.m_weapons[local.m_selectedWeapon];
				WeaponDef currentDef = WeaponDef.Of(current.m_type);
				if (current.m_state == 1) local.StartVolley(current, currentDef);
				local.SelectNextWeaponInGroup(false);
			} while (local.m_selectedWeapon != initial);
			local.m_selectedWeapon = passedWeapon;
		}

		public void AddNextWeaponToGroup()
		{
			m_flags ^= 16384; // add weapon to group flag
			if (m_selectedWeapon < 0) return;  // no group if we have no weapons
			int bakSlot = m_selectedWeapon;
			int bakGroup = m_config.m_weapons[bakSlot].m_group;
			bakSlot++;
			// wrap back around to the first weapon
			if (bakSlot >= MechConfig.SlotCount || m_config.m_weapons[bakSlot].m_status == -1)
				bakSlot = 0;
			SetWeaponGroup(bakSlot, bakGroup);
		}

		public void FireGroup()
		{
			Host.Weapons.FireGroup(this);
		}

		public static bool IsWithinRadius(Vector3Int p_d, long p_radius)
		{
			return (long)p_d.x * p_d.x + (long)p_d.y * p_d.y + (long)p_d.z * p_d.z <= p_radius * p_radius;
		}

		public void UpdateWeaponLock()
		{
			if (Host.Net.FiresByEvent(this)) return;
			if (Host.Weapons.HoldsLock(this)) return;
			m_flags &= ~128;
			WeaponDef slotType
				= m_selectedWeapon < 0 || m_config == null
				? default(WeaponDef)
				: WeaponDef.Of(m_config.m_weapons[m_selectedWeapon].m_type);
			int target = m_targetInfo.m_target;
			// nonguided weapon or no lockable target: drop the lock
			if (m_selectedWeapon == -1 || target == 0 || (target & 0x1000) != 0
				|| (target & c_aiTargetNav) != 0 || slotType.m_guided == 0)
			{
				m_flags &= 32767;
				m_flags &= 65471;
				return;
			}
			if (Host.Weapons.InstantLock(this, target))
			{
				m_lockTime = 0;
				m_flags |= 32960;  // 0x8000 | 0x80 | 0x40
				return;
			}
			Vector3Int delta = ObjectPosition - m_targetInfo.m_position;
			bool within;
			int yawError, pitchError;
			if (IsWithinRadius(delta, slotType.m_shortRange)
				|| !IsWithinRadius(delta, slotType.m_longRange))
			{
				within = false;
				yawError = pitchError = 0x110000;
				m_flags &= 32767;
			}
			else
			{
				within = true;
				int heading = ((m_heading % Fixed.Deg360) + Fixed.Deg360) % Fixed.Deg360;
				int torsoTwist = m_torsoTwist.m_value % Fixed.Deg360;
				int bearing = m_targetInfo.m_heading - heading;
				if (bearing > Fixed.Deg180) bearing -= Fixed.Deg360;
				else if (bearing < -Fixed.Deg180) bearing += Fixed.Deg360;
				yawError = bearing - torsoTwist;
				if (yawError > Fixed.Deg180) yawError -= Fixed.Deg360;
				else if (yawError < -Fixed.Deg180) yawError += Fixed.Deg360;
				pitchError = (m_targetInfo.m_pitch + m_torsoPitch.m_value) % Fixed.Deg360;
			}
			if (within && Math.Abs(yawError) < 16 * 65536 && Math.Abs(pitchError) < 16 * 65536)
			{
				m_flags |= 32768;
				if ((m_flags & 64) == 0) { m_flags |= 64; m_lockTime = 362; }
				else if (m_lockTime <= 0) { m_lockTime = 0; m_flags |= 128; }
				else m_lockTime -= Clock.g_deltaTime;
			}
			else
			{
				m_flags &= 32767;
				if ((m_flags & 64) != 0)
				{
					m_lockTime += Clock.g_deltaTime;
					if (m_lockTime >= 362) m_flags &= ~64;
				}
			}
		}

		public int AimRange { get { return m_aimRange == null ? 50000 : m_aimRange.m_value; } }
		public int Throttle { get { return m_throttle == null ? 1024 : m_throttle.m_value; } }

		public Shape UpdateAimDistance()
		{
			m_aimDistance.UpdateRamp();
			CollisionRay collide = BuildAimRay();
			Shape hit;
			if (ShapeCollision.TestSegmentCollision(ref collide, out hit, m_player.m_index) && hit != null)
			{
				Shape shape = hit;
				if ((shape.Kind & 256) != 0 || (shape.Kind & 512) != 0)
				{
					long rayLength = collide.GetRayLength();
					m_aimDistance.m_value = rayLength > 131072000
						? (int)(rayLength >> 16) : 2000;
					if (IsPilot) m_aimedShape = shape;
					if (IsLocal) SimMain.g_aimedShape = shape;
				}
			}
			m_aimRange.m_target = m_aimDistance.m_value;
			m_aimRange.UpdateRamp();
			return hit;
		}

		public CollisionRay BuildAimRay()
		{
			FixVec startPoint = Host.Anim.GetObjPosition(m_eyeObj);
			Mech local = Host.Net.NetRules ? this : SimMain.LocalMech;
			if (local != null) startPoint.Y += (long)local.m_cockpitHeight << 16;
			return CollisionRay.BuildRayFromDirection(
				startPoint, GetEyeAimDirection(), (long)150000 * 65536);
		}

		public FixVec GetEyeAimDirection()
		{
			int heading = Host.Anim.GetObjWorldYaw(m_eyeObj);
			int cos = Fixed.Cos(TorsoPitch);
			long x = Fixed.Mul16(Fixed.Sin(heading), cos);
			long y = -Fixed.Sin(TorsoPitch);
			long z = Fixed.Mul16(Fixed.Cos(heading), cos);
			return new FixVec(x, y, z);
		}

		public FixVec GetMechAimDirection()
		{
			CollisionRay aim = BuildAimRay();
			aim.SetRayLength((long)AimRange << 16);
			return aim.End - FiringPosition;
		}

		public FixVec FiringPosition
		{
			get { return m_firingObj == null ? FixVec.FromUnits(ObjectPosition)
				: Host.Anim.GetObjPosition(m_firingObj); }
		}

		public sealed class AiRule
		{
			public int m_message;
			public int m_target;
			public int m_arg;
			public int m_transition;
			public int m_newState;
			public int m_newTarget;
		}

		public sealed class ManeuverTable
		{
			private int[][] entries;
			public Func<int[][]> Source;
			public int m_followOnly;

			public int[][] m_entries
			{
				get { return entries ?? (entries = Source()); }
				set { entries = value; }
			}

			public int m_count { get { return m_entries.Length; } }
		}
	}
}
