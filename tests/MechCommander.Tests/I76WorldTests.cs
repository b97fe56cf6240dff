using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using static I76Install;

/// <summary>
/// An Interstate '76 level as the program plays it: the shell started on an install made here
/// launches I76WorldScene over a mission in miss16 that places the player's car and an AI car
/// on flat ground, with an L-shaped road and, in one test, a script.
/// </summary>
[Collection("PlayerHost")]
public class I76WorldTests : IDisposable
{
	private const string Mission = "test.msn";
	private readonly ProgramRun run = new ProgramRun();
	private readonly string install;

	public I76WorldTests()
	{
		install = Build(Path.Combine(run.App, "i76"));
		I76Install.Play(run, install);
	}

	public void Dispose() => run.Dispose();

	/// <summary>Writes the mission, launches it with p_car (the install's car when null) and runs
	/// the load frames.</summary>
	private I76WorldScene Play(Vector3 p_player, Vector3 p_ai, float p_aiHeading, byte[] p_script = null, byte[] p_car = null)
	{
		byte[] script = p_script != null ? Chunk("FSM\0", p_script) : new byte[0];
		File.WriteAllBytes(Path.Combine(install, "miss16", Mission),
			I76Install.Mission(p_player, Object("aicar", p_ai, p_aiHeading, 1 << 16), Road(), script));
		I76WorldScene.Launch(0, Mission, p_car ?? Vcf(), "player", "TESTER");
		run.Frames(3);
		return Level();
	}

	private static float Flat(Vector3 p_a, Vector3 p_b) => new Vector2(p_a.x - p_b.x, p_a.z - p_b.z).magnitude;

	[Fact]
	public void PlayerAndAiCarsArePlacedAtTheirStarts()
	{
		I76WorldScene scene = Play(new Vector3(0, 0, 200), new Vector3(0, 0, 0), 90f);
		I76CombatWorld combat = scene.GetComponent<I76CombatWorld>();
		I76AiWorld ai = scene.GetComponent<I76AiWorld>();
		Assert.Equal(2, combat.Cars.Count);
		Assert.True(Flat(combat.Player.Body.Sim.Position, new Vector3(0, 0, 200)) < 1f);
		I76AiDriver driver = Assert.Single(ai.Drivers);
		Assert.Equal(1, driver.Team);
		Assert.True(Flat(driver.Sim.Position, Vector3.zero) < 1f);
	}

	[Fact]
	public void ScriptWaitingTwoSecondsThenWinningEndsTheMissionWon()
	{
		// Slots: the time, 2, state 1, no delay. State 0 waits until the time passes 2 s;
		// state 1 wins.
		byte[] script = Script(new[] { 0, 2, 1, 0 }, new[] { 0, 4 },
			(13, new[] { 0 }), (28, new[] { 0, 1 }), (1, new[] { 2 }), (0, new int[0]),
			(15, new[] { 3 }), (0, new int[0]));
		Play(new Vector3(0, 0, 200), Vector3.zero, 90f, script);
		run.Frames(60);
		Assert.False(I76WorldHandoff.Won);
		run.Frames(180);
		Assert.True(I76WorldHandoff.Won);
	}

	[Fact]
	public void AiCarRoutesAlongTheRoadTowardItsTarget()
	{
		// The road runs east from the AI car, then north to the player: the route turns at the
		// road's corner instead of cutting across.
		I76WorldScene scene = Play(new Vector3(100, 0, 100), Vector3.zero, 90f);
		I76AiDriver driver = Assert.Single(scene.GetComponent<I76AiWorld>().Drivers);
		Vector3 corner = new Vector3(100, 0, 0), target = new Vector3(100, 0, 100);
		float nearCorner = float.MaxValue;
		for (int i = 0; i < 900; i++)
		{
			run.Frames(1);
			nearCorner = Mathf.Min(nearCorner, Flat(driver.Sim.Position, corner));
		}
		Assert.True(nearCorner < 15f, "closest to the corner " + nearCorner);
		Assert.True(Flat(driver.Sim.Position, target) < 60f, "left at " + driver.Sim.Position);
	}

	[Fact]
	public void CarsThatMeetCollideAndBothTakeDamage()
	{
		I76WorldScene scene = Play(new Vector3(30, 0, 0), Vector3.zero, 90f);
		I76CombatWorld combat = scene.GetComponent<I76CombatWorld>();
		I76Combat player = combat.Player;
		I76Combat other = combat.Cars.Find(c => c != player);
		for (int i = 0; i < 600 && player.Damage.HealthPercent() >= 100f; i++)
			run.Frames(1);
		Assert.True(player.Damage.HealthPercent() < 100f);
		Assert.True(other.Damage.HealthPercent() < 100f);
		Assert.Same(other, scene.GetComponent<I76AiWorld>().DriverOf(player).Rammer);
	}

	[Fact]
	public void PauseHoldsTheCarsAndTheMenuTurnsOnArcadePhysics()
	{
		I76WorldScene scene = Play(new Vector3(100, 0, 100), Vector3.zero, 90f);
		I76AiDriver driver = Assert.Single(scene.GetComponent<I76AiWorld>().Drivers);
		run.Frames(60);
		Mw2Install.Keys(run, "Pause");
		Vector3 held = driver.Sim.Position;
		run.Frames(60);
		Assert.Equal(held, driver.Sim.Position);
		Mw2Install.Keys(run, "Pause");
		run.Frames(30);
		Assert.True(Flat(driver.Sim.Position, held) > 1f);
		// The menu: Play Options, Arcade Phys. ticked, Done, then Escape back to the road.
		Mw2Install.Keys(run, "Escape", "DownArrow", "Enter", "RightArrow", "Enter", "Escape");
		Assert.False(I76GameMenu.Holding);
		Assert.NotEqual(0, I76Settings.PlayOptions & 1);
		Assert.NotEqual(0u, scene.GetComponent<I76CombatWorld>().Player.Body.Sim.Flags & 0x10000u);
	}

	[Fact]
	public void TripCarStartsTheNextMissionWithThePartHealthItEndedWith()
	{
		// An archive whose car the level reads as the trip does: its engine, brakes and suspension
		// at 100, its tires at 80.
		byte[] vcfc = new byte[137];
		Array.Copy(Vcf(), 8, vcfc, 0, 129);
		byte[] tire = Floats(68, (44, 20f), (48, 1f));
		Text(tire, 0, "testtire");
		BitConverter.GetBytes(80).CopyTo(tire, 40);
		var parts = new List<byte[]>();
		foreach ((string tag, int codeAt, string code) in new[] { ("ENGN", 12, "eng1"), ("BRAK", 12, "brk1"), ("SUSP", 16, "sus1") })
		{
			byte[] part = Ints(32, (0, 100));
			Text(part, codeAt, code);
			parts.Add(Chunk(tag, part));
		}
		WriteZfs(Path.Combine(install, "I76.ZFS"), new Dictionary<string, byte[]>
		{
			["vppt01.vcf"] = Chunk("VCFC", vcfc), ["car.vdf"] = Vdf(), ["tire.wdf"] = Chunk("WDFC", tire),
			["compnent.cdf"] = Concat(parts),
		});
		File.WriteAllBytes(Path.Combine(install, "miss16", "t01.msn"), I76Install.Mission(new Vector3(0, 0, 50), WinAfterTwoSeconds()));
		File.WriteAllBytes(Path.Combine(install, "miss16", "t02.msn"), I76Install.Mission(new Vector3(0, 0, 50)));
		Mw2Install.Click(run, 217, 311);	// TRIP
		Mw2Install.Click(run, 185, 351);	// NEW
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		I76Component Part(I76Component.Part p_kind) => Level().GetComponent<I76CombatWorld>().Player.Damage.Components.Find(c => c.Kind == p_kind);
		Part(I76Component.Part.Engine).Health /= 2;
		int engine = Part(I76Component.Part.Engine).Health, wheel = Part(I76Component.Part.Wheel).Health;
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is I76Salvage, 600));
		Mw2Install.Click(run, 400, 460);	// the salvage's garage button
		Mw2Install.Keys(run, "Enter");		// Yes, leave the salvage
		Assert.IsType<I76Garage>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(run, 400, 460);	// Done
		Mw2Install.Click(run, 390, 258);	// Yes, leave the field salvage
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 120));
		Assert.Equal("t02.msn", I76WorldHandoff.Mission);
		Assert.Equal(engine, Part(I76Component.Part.Engine).Health);
		Assert.Equal(wheel, Part(I76Component.Part.Wheel).Health);
		Assert.Equal(Part(I76Component.Part.Brakes).Max, Part(I76Component.Part.Brakes).Health);
	}

	[Fact]
	public void HandgunFiresOnItsHardpointKey()
	{
		string map = Path.Combine(run.App, "persistent", "I76", "input.map");
		Directory.CreateDirectory(Path.GetDirectoryName(map));
		File.WriteAllText(map, "hardpoint1_fire {\n   + keyboard H\n}\n");
		I76WorldScene scene = Play(new Vector3(0, 0, 200), Vector3.zero, 90f, null, I76Install.Handgun(install));
		var fired = new List<int>();
		scene.GetComponent<I76CombatWorld>().Player.HandgunFired += fired.Add;
		Mw2Install.Keys(run, "H");
		Assert.Equal(new[] { 1 }, fired);
	}

	[Fact]
	public void HalfWornEngineLeavesTheCarAtHalfHealth()
	{
		I76CarDamage damage = Play(new Vector3(0, 0, 200), Vector3.zero, 90f).GetComponent<I76CombatWorld>().Player.Damage;
		damage.Components.Find(c => c.Kind == I76Component.Part.Engine).Health /= 2;
		Assert.Equal(50f, damage.HealthPercent(), 2);
	}

	/// <summary>The FSM chunk of a script that waits two seconds, then wins.</summary>
	internal static byte[] WinAfterTwoSeconds() => Chunk("FSM\0", Script(new[] { 0, 2, 1, 0 }, new[] { 0, 4 },
		(13, new[] { 0 }), (28, new[] { 0, 1 }), (1, new[] { 2 }), (0, new int[0]),
		(15, new[] { 3 }), (0, new int[0])));

	// ---- the mission's own pieces ----

	private static ulong Id(string p_name)
	{
		byte[] name = new byte[8];
		Text(name, 0, p_name);
		return BitConverter.ToUInt64(name, 0);
	}

	/// <summary>The road: from the origin east to (100, 0, 0), then north to (100, 0, 100), a station
	/// every 10 m; its second row 4 m to the right of the first.</summary>
	private static byte[] Road()
	{
		var centre = new List<Vector3>();
		for (int x = 0; x <= 100; x += 10)
			centre.Add(new Vector3(x, 0, 0));
		for (int z = 10; z <= 100; z += 10)
			centre.Add(new Vector3(100, 0, z));
		byte[] contents = new byte[8 + centre.Count * 24];
		BitConverter.GetBytes(0).CopyTo(contents, 0);
		BitConverter.GetBytes(centre.Count).CopyTo(contents, 4);
		for (int i = 0; i < centre.Count; i++)
		{
			Vector3 edge = centre[i] + (i < 11 ? new Vector3(0, 0, -4) : new Vector3(4, 0, 0));
			Vec(contents, 8 + i * 24, centre[i]);
			Vec(contents, 8 + i * 24 + 12, edge);
		}
		return Chunk("RSEG", contents);
	}

	/// <summary>The FSM chunk of one machine: entities 0 (the player) and 1 (the AI car), no sounds
	/// or paths, and the machine's slots, states and code.</summary>
	private static byte[] Script(int[] p_slots, int[] p_states, params (int Code, int[] Args)[] p_code)
	{
		var data = new List<byte>();
		void Int(int p_value) => data.AddRange(BitConverter.GetBytes(p_value));
		void Name(string p_name)
		{
			byte[] name = new byte[I76Script.NameSize];
			Text(name, 0, p_name);
			data.AddRange(name);
		}
		Int(2);
		Name("player");
		data.AddRange(BitConverter.GetBytes(Id("player")));
		Name("aicar");
		data.AddRange(BitConverter.GetBytes(Id("aicar")));
		Int(0);
		Int(0);
		Int(1);
		Name("test");
		Int(p_slots.Length);
		foreach (int slot in p_slots) Int(slot);
		Int(p_states.Length);
		foreach (int state in p_states) Int(state);
		Int(p_code.Length);
		foreach ((int code, int[] args) in p_code)
		{
			Int(code);
			Int(args.Length);
			foreach (int arg in args) Int(arg);
		}
		return data.ToArray();
	}

	// ---- the level's menu and keys ----

	[Fact]
	public void AbortPageLeftOnItsLastRowTakesKeysAfterLosingARow()
	{
		Play(new Vector3(0, 0, 200), Vector3.zero, 90f);
		// The menu: Abort Mission, up to its last row (Cancel) and back; Play Options, No Salv.
		// Manag. ticked, which leaves the abort page four rows, Done; Abort Mission again, a key,
		// then Escape back to the main menu and to the road.
		Mw2Install.Keys(run, "Escape", "Enter", "UpArrow", "Enter", "DownArrow", "Enter", "DownArrow", "RightArrow", "Enter",
			"UpArrow", "Enter", "DownArrow", "Escape", "Escape");
		Assert.NotEqual(0, I76Settings.PlayOptions & 2);
		Assert.False(I76GameMenu.Holding);
	}

	[Fact]
	public void EngineStartKeyStopsTheRunningEngine()
	{
		string map = Path.Combine(run.App, "persistent", "I76", "input.map");
		Directory.CreateDirectory(Path.GetDirectoryName(map));
		File.WriteAllText(map, "start_engine {\n   + keyboard E\n}\n");
		I76VehicleSim car = Play(new Vector3(0, 0, 200), Vector3.zero, 90f).GetComponent<I76CombatWorld>().Player.Body.Sim;
		Assert.NotEqual(0u, car.Flags & I76VehicleSim.EngineOn);
		Mw2Install.Keys(run, "E");
		Assert.Equal(0u, car.Flags & I76VehicleSim.EngineOn);
	}
}
