using System;
using System.IO;
using System.Text;
using Demech2;
using UnityEngine;
using Xunit;

/// <summary>
/// A mission as the program plays it: the player's World scene, mw2prm.cfg naming TESTMSN
/// (MissionInstall), then WorldScene, CombatSession and SimLoop build and run it.
/// </summary>
[Collection("PlayerHost")]
public class MissionTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public MissionTests()
	{
		MissionInstall.Build(run.App);
		run.Start(WorldScene.Scene);
		// Written once the game's statics are fresh; the scene starts on the first frame.
		SimHandoff.Write("TESTMSN");
		// Loading waits frames on its reading thread, as many as that takes.
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
	}

	public void Dispose() => run.Dispose();

	[Fact]
	public void WorldHoldsTheMissionsPlayersAndNavs()
	{
		SceneModel world = CombatSession.World;
		Assert.NotNull(world);
		Assert.Same(world.Sim, SimMain.g_world);
		Assert.Equal(2, world.Players.Count);
		Assert.Equal(new[] { 0, 1 }, new[] { world.Players[0].m_team, world.Players[1].m_team });
		Assert.Equal(0, SimMain.g_localPlayerId);
		Assert.Equal(TeamName.Enemy, world.PlayerSide(1));
		Assert.NotNull(SimMain.MechOf(1));
		Assert.Equal("NAV ALPHA", Assert.Single(world.Navs).m_name);
	}

	[Fact]
	public void MechFiredOnTakesTheDamage()
	{
		// Damage counts once the local mech has powered up.
		Assert.True(run.Until(() => SimMain.g_mechPoweredUp, 900));
		Mech enemy = SimMain.MechOf(1);
		int armor = enemy.m_config.m_sections[1].m_armor[0];
		// A proximity-fused shot at the enemy, in slot 0 with a plain object to show.
		Shot shot = Shots.g_shots[0];
		shot.m_object = new SimShapeObject(new GameObject("Shot").transform, Vector3.zero, 0f);
		shot.m_flags = Shots.c_proximityFuse;
		shot.m_targetKind = Shots.c_shotTargetPlayer;
		shot.m_target = 1;
		shot.m_shooter = 0;
		shot.m_damage = 2 << 16;
		shot.m_lifetime = 181;
		shot.m_position = FixVec.FromUnits(enemy.ObjectPosition);
		// A step of the sim comes round every few frames.
		run.Frames(12);
		Assert.Equal(armor - (2 << 16), enemy.m_config.m_sections[1].m_armor[0]);
	}

	[Fact]
	public void ObjectiveMetEndsTheMissionWithTheResultHandedBack()
	{
		SimMain.MechOf(1).KillMech(0);
		// The end waits out its delay, then writes the result and returns to the shell.
		run.Until(() => SimHandoff.MissionResults != null, 1200);
		// The shell's scene, asked for on the way out, comes in here rather than in the next test.
		run.Frames(1);
		byte[] result = SimHandoff.MissionResults;
		Assert.NotNull(result);
		Assert.Equal(2, BitConverter.ToInt32(result, 16));
		Assert.Equal(1, BitConverter.ToInt32(result, 20));
		Assert.StartsWith("Destroy the enemy", Encoding.ASCII.GetString(result, 40, 32));
	}

	[Fact]
	public void ThrottleKeyHeldWalksThePlayersMech()
	{
		// The mech's own power state: g_mechPoweredUp may still hold an earlier run's until the
		// mission begins.
		Assert.True(run.Until(() => SimMain.MechOf(0).PowerState == 2, 900));
		Vector3 start = SimMain.MechOf(0).ObjectPosition;
		run.Input("0 hold W 120");
		run.Frames(120);
		Assert.NotEqual(start, SimMain.MechOf(0).ObjectPosition);
	}

	[Fact]
	public void CockpitMenuOpensOnItsKey()
	{
		Assert.False(SimMenus.AnyMenuOpen);
		GameKeys.RunGameKey(51);
		run.Frames(1);
		Assert.True(SimMenus.AnyMenuOpen);
	}

	[Fact]
	public void CheatTypedWithCtrlAltShiftHeldTakesEffect()
	{
		Assert.False(SimMain.g_difficulty.m_invulnerable);
		run.Input("0 hold LeftCtrl 12\n0 hold LeftAlt 12\n0 hold LeftShift 12\n2 type blorb");
		run.Frames(16);
		Assert.True(SimMain.g_difficulty.m_invulnerable);
	}

	[Fact]
	public void ConsoleOpensOnShiftBackquoteAndRunsItsCommands()
	{
		run.Input("0 hold LeftShift 4\n2 key Backquote\n8 type settod 1\n30 key Enter\n34 type savetod\n50 key Enter");
		run.Frames(52);
		Assert.True(DevConsole.Open);
		// The time of day's sky lux, set and saved, in the mission's lighting file.
		string saved = Assert.Single(Directory.GetFiles(Path.Combine(run.App, MissionLighting.Folder), "TEST.ini", SearchOption.AllDirectories));
		Assert.Contains(File.ReadAllLines(saved), p_line => p_line.StartsWith("Lux"));
	}

	[Fact]
	public void HeatSinkHitTakesOnlyItsOwnSlots()
	{
		// Outside Mercenaries a heat sink hit takes every slot of its id in the section, and no
		// other: the slot after it stays.
		MechSection section = SimMain.MechOf(1).m_config.m_sections[1];
		section.m_slots[0] = 8000;
		section.m_slots[1] = 7850;
		section.m_slots[2] = 8000;
		section.m_slotCount = 3;
		EditionMechDamage.DestroyCriticalSlotTitanium(SimMain.MechOf(1), 0, 2, 0, false);
		Assert.Equal(1, section.m_slotCount);
		Assert.Equal(7850, section.m_slots[0]);
	}

	[Fact]
	public void GroupFireAiCountsTheHeatOfTheGroupsReadyWeaponsOnly()
	{
		// A Ghost Bear's group-fire mech: one ready weapon and one recycling, its heat two
		// weapons' worth short of the limit.
		MechWarriorGames.Current = MechWarriorGame.GBL;
		Mech mech = SimMain.MechOf(1);
		mech.X().m_gblGroupFire = true;
		mech.m_config = new MechConfig { m_weaponCount = 2 };
		foreach (WeaponSlot slot in new[] { mech.m_config.m_weapons[0], mech.m_config.m_weapons[1] })
			(slot.m_type, slot.m_ammo, slot.m_state) = (10, 1, 1);
		mech.m_config.m_weapons[1].m_state = 0;
		WeaponDef def = WeaponDef.Of(10);
		mech.m_heat = (65 << 16) - 2 * def.m_heatFx;
		bool fire = false;
		for (int i = 0; i < 100 && !fire; i++)
			Host.Ai.DecideFire(mech, mech.m_config.m_weapons[0], def, ref fire);
		Assert.True(fire);
	}

	[Fact]
	public void MissionWhoseNameStartsWithADigitIsPlayed()
	{
		MissionInstall.BuildWith(run.App, new[] { "1TESTMSN" });
		run.Start(WorldScene.Scene);
		SimHandoff.Write("1TESTMSN");
		Assert.True(run.Until(() => GameObject.Find("World 1TESTMSN") != null && !SimLoop.Loading, 6000));
	}
}

/// <summary>
/// PLAYMSN (MissionInstall.BuildPlay) as the program plays it with the shipped tables: the
/// player's keys steer, fire, lock and look; the AI mechs take their scripts; a star order
/// reaches the mate; shots and effects take the looks of the shapes the mission names.
/// </summary>
[Collection("PlayerHost")]
public class MissionPlayTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public MissionPlayTests()
	{
		MissionInstall.BuildPlay(run.App);
		run.Start(WorldScene.Scene);
		SimHandoff.Write("PLAYMSN");
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
		// The mech's own power state, as g_mechPoweredUp may still hold an earlier run's.
		Assert.True(run.Until(() => SimMain.MechOf(0).PowerState == 2, 900));
	}

	public void Dispose()
	{
		run.Dispose();
	}

	[Fact]
	public void SteerKeyHeldTurnsThePlayersMech()
	{
		int heading = SimMain.MechOf(0).m_heading;
		run.Input("0 hold D 400");
		run.Frames(400);
		// Headings are 16.16 degrees: more than 10 degrees of turn.
		int turned = Math.Abs(SimMain.MechOf(0).m_heading - heading) % (360 << 16);
		Assert.True(turned > 10 << 16, "turned " + turned / 65536f + " degrees");
	}

	[Fact]
	public void FiredWeaponHeatsTheMechAndDamagesTheEnemy()
	{
		Mech player = SimMain.MechOf(0), enemy = SimMain.MechOf(2);
		int armor = enemy.m_config.m_sections[1].m_armor[0];
		run.Input("0 hold F 60");
		Assert.True(run.Until(() => player.m_heat > 0, 60));
		// The shot flies in the look of the shape the mission's BTHG record names.
		Assert.True(run.Until(() => enemy.m_config.m_sections[1].m_armor[0] < armor, 120));
	}

	[Fact]
	public void EffectRecordOfTheMissionHasItsShapesLook()
	{
		// PLAYSTAR's XPLO record: effect record 0 is of type 0, in its object's look. (The shipped
		// blast kinds take no slot, so a blast shows none.)
		Assert.Equal(0, Effects.g_effects[0].m_type);
		Assert.NotNull(Effects.g_effects[0].m_object);
	}

	[Fact]
	public void EnemyAiTakesItsScriptAndMoves()
	{
		Mech enemy = SimMain.MechOf(2);
		Vector3 start = enemy.ObjectPosition;
		Assert.True(run.Until(() => enemy.m_aiState == Mech.c_aiStateAttack, 600));
		Assert.True(run.Until(() => enemy.ObjectPosition != start, 900));
	}

	[Fact]
	public void LockKeyLocksTheEnemyInView()
	{
		run.Input("0 hold T 12");
		run.Frames(12);
		Assert.Equal(2 | Mech.c_aiTargetPlayer, SimMain.MechOf(0).m_targetInfo.m_target);
	}

	[Fact]
	public void RearViewKeyTurnsTheViewAbout()
	{
		GameKeys.RunGameKey(4);
		run.Frames(30);
		Assert.Equal(180 << 16, InputMap.Get("head.yaw"));
	}

	[Fact]
	public void StarOrderFromTheCommandMenuReachesTheMate()
	{
		Mech mate = SimMain.MechOf(1);
		Assert.True(run.Until(() => mate.m_aiState == Mech.c_aiStateAttack, 600));
		// Command point 2's page: status, the five orders, exit; its digit keys pick a row, and 5
		// is Shutdown.
		GameKeys.RunGameKey(67);
		run.Input("4 key Digit5");
		run.Frames(8);
		Assert.True(run.Until(() => mate.m_aiState == Mech.c_aiStateShutdown, 120));
	}
}
