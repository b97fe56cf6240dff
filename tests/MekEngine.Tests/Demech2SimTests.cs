/*
 * Runs the Demech2 simulation directly, with no scene: each test builds a fresh two-team World
 * through NewWorld, adds mechs with AddMech, then drives one rule and asserts its outcome. The
 * rules covered are targeting, objectives, star orders, menus, view keys, the AI state stack,
 * weapon lock, terrain height and timed callbacks. The world, the local player id, the Host
 * interfaces, the clock and some private tables are statics shared by every test. Tests that
 * change the weapon rules, the menu tables or the clock put them back in finally blocks. Tests
 * whose mechs run in AI goal mode load scripts first through LoadBrainOfEveryState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Demech2;
using UnityEngine;
using Xunit;

namespace MekEngine.Tests
{
    // The sim keeps its match in statics, so these tests run one at a time.
    [Collection("Demech2 sim")]
    public class Demech2SimTests
    {
        // Any host interface: members answer their type's default unless a value is given.
        public class Fake : DispatchProxy
        {
            /// <summary>
            /// Keyed by the reflected method's name, so a property is answered under its getter's
            /// name, such as "get_TimerStopped".
            /// </summary>
            public Dictionary<string, object> Values = new Dictionary<string, object>();

            /// <summary>
            /// Create&lt;T, Fake&gt; returns a proxy that implements T and derives from Fake, which
            /// is why the cast reaches Values; a repeated name keeps the last value given.
            /// </summary>
            public static T Of<T>(params (string, object)[] p_values)
            {
                T proxy = Create<T, Fake>();
                foreach ((string name, object value) in p_values) (proxy as Fake).Values[name] = value;
                return proxy;
            }

            /// <summary>
            /// Arguments are ignored, so a given value answers every call of that name, overloads
            /// included; its type has to fit the member's return type, since it is handed back
            /// unchanged.
            /// </summary>
            protected override object Invoke(MethodInfo p_method, object[] p_args)
            {
                if (Values.TryGetValue(p_method.Name, out object value)) return value;
                Type type = p_method.ReturnType;
                // Value types other than void get their default from Activator (0, false, a zeroed
                // struct); reference types and void get null.
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }

        /// <summary>
        /// The least Shape a mech host can hand out as its RootShape: it reads a default pose and
        /// always reports being in the scene.
        /// </summary>
        sealed class Part : Shape
        {
            public Part() : base(false) { }
            protected override WorldPose ReadWorldPose() => default;
            public override bool InScene => true;
        }

        /// <summary>
        /// SimMain.End is called before anything is set, so each test begins a new match. The input
        /// host reports its timer as stopped; every other host answers defaults. Both teams start
        /// with no members, and p_local is stored as the local player id, with -1 where no player
        /// is local.
        /// </summary>
        static World NewWorld(int p_local)
        {
            SimMain.End();
            Host.World = Fake.Of<IWorldHost>();
            Host.Net = Fake.Of<INetRules>();
            Host.Anim = Fake.Of<IAnimHost>();
            Host.Audio = Fake.Of<IAudioHost>();
            Host.Input = Fake.Of<IInputHost>(("get_TimerStopped", true));
            World world = new World();
            for (int team = 0; team < 2; team++) world.m_teams[team] = new Team { m_side = team };
            SimMain.g_world = world;
            SimMain.g_localPlayerId = p_local;
            return world;
        }

        // Every script pick names script 1, and every script is one AIT brain that lists every
        // state the star orders use, with no rules.
        static void LoadBrainOfEveryState()
        {
            // The folder is the same fixed temp path on every run, so each call overwrites the
            // same tables.
            string assets = Path.Combine(Path.GetTempPath(), "demech2-tests", "StreamingAssets");
            Directory.CreateDirectory(Path.Combine(assets, "Tables"));
            // Sixteen copies of this pick go into the table, each naming script 1 for leader and
            // follower.
            string pick = "{\"leader\":1,\"follower\":1}";
            File.WriteAllText(Path.Combine(assets, "Tables", "ScriptPicks.json"),
                "{\"picks\":[" + string.Join(",", Enumerable.Repeat(pick, 16)) + "]}");
            PlayerHost.SetPaths(Path.GetTempPath(), Path.GetTempPath(), assets);
            // The brain is a word count followed by a (state, 0) pair for each AIState value,
            // every word written as 16 bits in BitConverter's byte order. If AIState held 0, 1 and
            // 2, the words would be 3, 0,0, 1,0, 2,0: fourteen bytes.
            int[] states = Enum.GetValues(typeof(AIState)).Cast<int>().ToArray();
            byte[] brain = new[] { states.Length }.Concat(states.SelectMany(s => new[] { s, 0 }))
                .SelectMany(w => BitConverter.GetBytes((ushort)w)).ToArray();
            // The loader returns the same brain whatever script id it is asked for.
            AiScripts.LoadAIScripts(id => brain);
        }

        /// <summary>
        /// The player's index is its position in m_players, so the first mech added is player 0,
        /// the next player 1, and so on. Every player is flagged Detected, and p_aiMode defaults to
        /// 1.
        /// </summary>
        static Mech AddMech(World p_world, int p_team, int p_x, int p_aiMode = 1)
        {
            Player player = new Player
            {
                m_index = p_world.m_players.Count, m_team = p_team, m_aiMode = p_aiMode, m_flags = (int)PlayerFlags.Detected
            };
            p_world.m_players.Add(player);
            p_world.m_teams[p_team].m_members.Add(player.m_index);
            // The mech host answers RootShape with a new Part; all other steering and host members
            // answer defaults.
            Mech mech = new Mech
            {
                m_player = player, m_type = 1, m_positionX = p_x,
                m_steering = Fake.Of<IPlayerSteering>(),
                m_host = Fake.Of<IMechHost>(("get_RootShape", new Part()))
            };
            player.m_mech = mech;
            SimMain.AddMech(mech);
            return mech;
        }

        /// <summary>
        /// Players 0 and 1 are on team 0 and players 2, 3 and 4 on team 1. In these asserts a
        /// target reads as 0x200 plus the player's index. Cycling with 0 picks player 2; cycling
        /// with 1 steps past the dead player 3 to player 4, then wraps back to player 2. Friendly
        /// cycling picks player 1, the only other team-0 mech.
        /// </summary>
        [Fact]
        public void EnemyCyclingSkipsTheDeadAndWraps()
        {
            World world = NewWorld(0);
            Mech me = AddMech(world, 0, 0);
            AddMech(world, 0, 2000);
            foreach (int x in new[] { 3000, 4000, 5000 }) AddMech(world, 1, x);
            world.m_players[3].m_flags |= 6;    // dead, as KillMech marks it

            Targeting.CycleEnemyTarget(me, 0);
            Assert.Equal(0x202, me.m_targetInfo.m_target);
            Targeting.CycleEnemyTarget(me, 1);
            Assert.Equal(0x204, me.m_targetInfo.m_target);
            Targeting.CycleEnemyTarget(me, 1);
            Assert.Equal(0x202, me.m_targetInfo.m_target);
            Targeting.CycleFriendlyTarget(me, 1);
            Assert.Equal(0x201, me.m_targetInfo.m_target);
        }

        /// <summary>
        /// Nav 0 lies 1,000 units from the pilot, inside its 3,000 radius. The first update leaves
        /// the mission at status 0, because the pilot has no nav target yet. Once nav 0 is the
        /// pilot's target and UpdateTarget has run, the objective reaches state 5 and the mission
        /// reaches status 2.
        /// </summary>
        [Fact]
        public void ReachingTheNavPointWinsTheMission()
        {
            World world = NewWorld(0);
            Mech pilot = AddMech(world, 0, 0);
            world.m_navs.Add(new NavPoint { m_position = new Vector3Int(1000, 0, 0), m_radius = 3000, m_used = 1 });
            MissionObjective reach = new MissionObjective { m_type = 8, m_allConditions = true, m_mandatory = true, m_targetCount = 1 };
            reach.m_targets[0] = (int)TargetClass.NavPoint;     // reach-target objective on nav 0
            world.m_missions[0] = new MissionTable();
            world.m_missions[0].m_objectives.Add(reach);
            world.m_objectiveCount = 1;

            Objectives.UpdateObjectives(world);
            Assert.Equal(0, world.m_missions[0].m_status);

            pilot.m_targetInfo.m_target = (int)TargetClass.NavPoint;
            Targeting.UpdateTarget(pilot);
            Objectives.UpdateObjectives(world);
            Assert.Equal(5, reach.m_state);                       // successful
            Assert.Equal(2, world.m_missions[0].m_status);        // mission won
        }

        [Fact]
        public void DestroyObjectiveSendsAWaitingMemberToAttack()
        {
            // No player is local, so both mechs run in goal mode. The single GameThing is thing 0,
            // the objective's target. Current objective -1 means team 0 has none until
            // UpdateObjectives picks objective 0, and the member stays in Wait until LeadStar
            // gives the star its orders.
            LoadBrainOfEveryState();

            World world = NewWorld(-1);
            AddMech(world, 0, 0, (int)AIMode.Goals);     // player 0 leads the star
            Mech member = AddMech(world, 0, 500, (int)AIMode.Goals);
            world.m_gameThings.Add(new GameThing());
            MissionObjective destroy = new MissionObjective
            {
                m_type = (int)MissionObjectiveType.DestroyThing, m_allConditions = true, m_mandatory = true, m_targetCount = 1
            };
            destroy.m_targets[0] = (int)TargetClass.Thing;    // thing 0
            world.m_missions[0] = new MissionTable();
            world.m_missions[0].m_objectives.Add(destroy);
            world.m_objectiveCount = 1;
            world.m_currentObjective[0] = -1;

            Objectives.UpdateObjectives(world);
            Assert.Equal(0, Objectives.CurrentObjective(world, 0));
            Assert.Equal((int)AIState.Wait, member.m_aiState);

            StarOrders.LeadStar(0);
            Assert.Equal((int)AIState.RunAttack, member.m_aiState);
            Assert.Equal((int)TargetClass.Thing, member.m_aiGoal);
        }

        [Fact]
        public void CommandPageOfAMateWithoutScriptOffersNoOrders()
        {
            // Player 0 has AI mode 0, and the two mates use mode 2 with slots 1 and 2. The first
            // mate is set to the attack state and the second to the dead state.
            World world = NewWorld(0);
            Host.Cockpit = Fake.Of<ICockpitHost>();
            AddMech(world, 0, 0, 0);
            // Point 2 takes orders; point 3 is in AI state 12, so its page, prepared as the command
            // computer's subpage and again as menu 8's root, shows only "NOT AVAILABLE" and exit.
            for (int slot = 1; slot < 3; slot++)
            {
                Mech mate = AddMech(world, 0, slot * 3000, 2);
                mate.m_player.m_slot = slot;
                mate.m_aiState = slot == 1 ? Mech.c_aiStateAttack : Mech.c_aiStateDead;
            }

            // The menus' tables, as plain as FirstMenu reads them.
            FieldInfo lance = typeof(SimTables).GetField("s_lanceMenu", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo credits = typeof(SimTables).GetField("s_creditPages", BindingFlags.NonPublic | BindingFlags.Static);
            lance.SetValue(null, new LanceMenuFile { formations = new string[6], orders = new string[8], slotStates = new string[14], startingOrders = new int[8] });
            credits.SetValue(null, new CreditPage[0]);
            try
            {
                SimMenus.FirstMenu();
                // The built menu definitions are private too; the page asserted is the root of the
                // Options entry.
                var definitions = (SimMenus.Definition[])typeof(SimMenus)
                    .GetField("s_definitions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                SimMenus.Page point3 = definitions[MenuId.Options].RootPage;
                Assert.Equal(2, point3.ItemCount);
                Assert.Equal("NOT AVAILABLE", point3.Items[0].Text);
            }
            finally
            {
                lance.SetValue(null, null);
                credits.SetValue(null, null);
            }
        }

        [Fact]
        public void ViewKeysWatchOwnMechThenCyclePlayers()
        {
            // Player 1 is local among players 0, 1 and 2, and the tracked player starts as 0. Key
            // 9 switches to track view and the camera follows player 1, the local one, not the
            // tracked 0. Key 12 then steps the camera to player 2, and key 13 steps it back to
            // player 1.
            World world = NewWorld(1);
            for (int i = 0; i < 3; i++) AddMech(world, 0, i * 1000);
            Eyepoint.SetViewMode(ViewMode.InsideOwnCockpit);
            Eyepoint.g_trackedPlayer = 0;

            GameKeys.RunGameKey(9);
            Assert.Equal(Eyepoint.c_viewTrack, Eyepoint.GetViewMode());
            Assert.Equal(1, Eyepoint.CameraPlayer);
            GameKeys.RunGameKey(12);
            Assert.Equal(2, Eyepoint.CameraPlayer);
            GameKeys.RunGameKey(13);
            Assert.Equal(1, Eyepoint.CameraPlayer);
        }

        /// <summary>
        /// FirstMech leaves a goal-mode mech Idle. RunAttack is then set with its push flag true,
        /// Wait is queued, and the test asserts that the pop lands on Wait.
        /// </summary>
        [Fact]
        public void AnAiMechSpawnsIdleAndPopsAStateQueuedBehindAPush()
        {
            LoadBrainOfEveryState();

            World world = NewWorld(-1);
            Mech mech = AddMech(world, 0, 0, (int)AIMode.Goals);
            mech.FirstMech();
            Assert.Equal((int)AIState.Idle, mech.m_aiState);

            mech.SetAIState((int)AIState.RunAttack, 0, true);
            mech.QueueAIState((int)AIState.Wait, 0);
            mech.AiTransitionPop();
            Assert.Equal((int)AIState.Wait, mech.m_aiState);
        }

        /// <summary>
        /// Defs is replaced with a single entry, weapon type 0 named "SRM", which the weapon-lock
        /// test selects.
        /// </summary>
        sealed class OneGuidedLauncher : WeaponRules
        {
            // A guided launcher that locks between 1,000 and 100,000 units.
            public override WeaponDef[] Defs { get; } = new[]
            {
                WeaponDef.Create(0, 0, -1, -1, 0, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 1000, 100000, 0, 0, 0, "SRM")
            };
        }

        [Fact]
        public void GuidedLockDuringTheOverheatAlertDoesNotShutTheMechDown()
        {
            // The mech stands at x 0, and enemy player 1 (target 0x201) stands at x 10000, inside
            // the launcher's 1,000 to 100,000 lock range. Host.Weapons and the clock are statics,
            // so they are restored in the finally block.
            World world = NewWorld(-1);
            Mech mech = AddMech(world, 0, 0);
            AddMech(world, 1, 10000);
            WeaponRules rules = Host.Weapons;
            Host.Weapons = new OneGuidedLauncher();
            try
            {
                mech.FirstMech();
                mech.PowerState = 2;
                mech.m_config = new MechConfig { m_weaponCount = 1 };
                mech.m_config.m_weapons[0].m_type = 0;
                mech.m_selectedWeapon = 0;
                mech.m_targetInfo.m_target = 0x201;
                mech.m_targetInfo.m_position = new Vector3Int(10000, 0, 0);
                Clock.g_currentClock = 5000;
                Clock.g_deltaTime = 6;
                // Heat 90 starts the overheat alert's 1086-tick countdown.
                mech.m_heat = 90 << 16;
                mech.CalculateHeat();

                // The test asserts that after the lock and a second heat pass the power state is
                // still 2, and that flag 64 is set.
                mech.UpdateWeaponLock();
                mech.CalculateHeat();
                Assert.Equal(2, mech.PowerState);
                Assert.Equal(64, mech.m_flags & 64);     // lock countdown started
            }
            finally
            {
                Host.Weapons = rules;
                Clock.g_currentClock = Clock.g_deltaTime = 0;
            }
        }

        // A flat square floor, as a map's static terrain mesh gives it.
        sealed class Floor : TerrainHeight
        {
            /// <summary>
            /// The floor is a p_size square at height p_y, split into two triangles along the
            /// diagonal from (0, 0) to (p_size, p_size).
            /// </summary>
            public Floor(long p_y, long p_size)
            {
                GroundShape shape = new GroundShape { Kind = 5 };
                List<FixVec> corners = new List<FixVec>
                {
                    FixVec.FromUnits(0, p_y, 0), FixVec.FromUnits(0, p_y, p_size),
                    FixVec.FromUnits(p_size, p_y, p_size), FixVec.FromUnits(p_size, p_y, 0)
                };
                BuildQuadtreeFrom(shape, corners, new List<int> { 0, 1, 2, 0, 2, 3 });
                AddShape(shape);
            }

            /// <summary>
            /// Every node answers the default pose.
            /// </summary>
            protected override WorldPose GetNodePose(object p_node) => default;
        }

        [Fact]
        public void FloorHeightHoldsJustPastItsMiddle()
        {
            // The point is x 50.5 units (50 << 16 plus half of 65536) and z 10 units. It lies in
            // the triangle with x greater than z, and its height is expected to be 5 units in
            // 16.16.
            TerrainHeight floor = new Floor(5, 100);
            // Half a unit past the floor's middle line, where its quadtree splits.
            Assert.Equal(5L << 16, floor.GetTerrainHeight(new FixVec((50L << 16) + 32768, 0, 10L << 16)));
        }

        sealed class Counted : TimedCallback
        {
            public int Runs;
            public Func<bool> Due = () => true;

            /// <summary>
            /// Events other than 1 return true without counting. For event 1, Due's answer is
            /// returned to the list, and ending's Due answers false after it adds a new task.
            /// </summary>
            public override bool Run(int p_event, string p_data, int p_clock, int p_period)
            {
                if (p_event != 1) return true;
                Runs++;
                return Due();
            }
        }

        [Fact]
        public void ATaskEndingAfterAddingAnotherLeavesTheRestRunning()
        {
            // ending and kept each run once per pass, at clock 0 and again at clock 10. The
            // asserts need ending to run once in all, kept twice so that ending's exit does not
            // skip it, and added exactly once over both passes.
            Clock.g_currentClock = 0;
            TimedCallbackList list = new TimedCallbackList();
            Counted kept = new Counted(), added = new Counted(), ending = new Counted();
            ending.Due = () => { list.CreateDetachedTask(added, 1, null); return false; };
            list.CreateDetachedTask(ending, 1, null);
            list.CreateDetachedTask(kept, 1, null);

            list.RunTimedCallbacks();
            Clock.g_currentClock = 10;
            list.RunTimedCallbacks();
            Assert.Equal(1, ending.Runs);
            Assert.Equal(2, kept.Runs);
            Assert.Equal(1, added.Runs);
        }
    }
}
