using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// An Interstate '76 level as the program plays it: I76WorldScene.Launch over an install made
/// here. The I76.ZFS holds one car (a .vcf, its .vdf with four wheel places, a .wdf); the
/// mission in miss16 places the player's car and an AI car on flat ground, with an L-shaped road
/// and, in one test, a script.
/// </summary>
[Collection("PlayerHost")]
public class I76WorldTests : IDisposable
{
	private const string Mission = "test.msn";
	private readonly string app = Path.Combine(Path.GetTempPath(), "i76world-" + Guid.NewGuid().ToString("N"));
	private readonly string install;

	public I76WorldTests()
	{
		install = Path.Combine(app, "i76");
		Directory.CreateDirectory(Path.Combine(install, "miss16"));
		Directory.CreateDirectory(Path.Combine(install, "smk"));
		File.WriteAllBytes(Path.Combine(install, "DATABASE.MW2"), new byte[4]);
		byte[] vcf = Vcf();
		WriteZfs(Path.Combine(install, "I76.ZFS"), new Dictionary<string, byte[]>
		{
			["aicar.vcf"] = vcf, ["car.vdf"] = Vdf(), ["tire.wdf"] = Chunk("WDFC", Floats(60, (44, 20f), (48, 1f))),
		});
		typeof(SimCommandLine).GetField("s_parsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(app, "Data", "StreamingAssets"));
		PlayerHost.SetScenes(new[] { ShellMain.Scene, I76WorldScene.Scene }, BuildScene);
		PlayerHost.LoadFirstScene(ShellMain.Scene, typeof(I76WorldScene).Assembly, typeof(Demech2.Host).Assembly, typeof(GameFs).Assembly);
		MechWarriorGames.Current = MechWarriorGame.Interstate76;
		I76Files.SetInstall(install);
	}

	public void Dispose()
	{
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	/// <summary>The scenes as the Unity project holds them: the shell's is left empty here, the
	/// world's is I76WorldScene with the camera it is wired to.</summary>
	private static void BuildScene(string p_name)
	{
		if (p_name != I76WorldScene.Scene)
			return;
		Camera view = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
		I76WorldScene scene = new GameObject("I76World").AddComponent<I76WorldScene>();
		typeof(I76WorldScene).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scene, view);
	}

	private static void Frames(int p_count)
	{
		for (int i = 0; i < p_count; i++)
			PlayerHost.RunFrame();
	}

	/// <summary>Writes the mission, launches it and runs the load frames.</summary>
	private I76WorldScene Play(Vector3 p_player, Vector3 p_ai, float p_aiHeading, byte[] p_script = null)
	{
		var chunks = new List<byte[]>
		{
			Chunk("WRLD", World()),
			Object("player", p_player, 270f, 0x10),
			Object("aicar", p_ai, p_aiHeading, 1 << 16),
			Road(),
		};
		if (p_script != null)
			chunks.Add(Chunk("FSM\0", p_script));
		File.WriteAllBytes(Path.Combine(install, "miss16", Mission), Concat(chunks));
		I76WorldScene.Launch(0, Mission, Vcf(), "player", "TESTER");
		Frames(3);
		return UnityEngine.Object.FindObjectsByType<I76WorldScene>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)[0];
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
		Frames(60);
		Assert.False(I76WorldHandoff.Won);
		Frames(180);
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
			Frames(1);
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
			Frames(1);
		Assert.True(player.Damage.HealthPercent() < 100f);
		Assert.True(other.Damage.HealthPercent() < 100f);
		Assert.Same(other, scene.GetComponent<I76AiWorld>().DriverOf(player).Rammer);
	}

	// ---- the install's files ----

	private static byte[] Chunk(string p_tag, byte[] p_contents)
	{
		byte[] chunk = new byte[8 + p_contents.Length];
		Encoding.ASCII.GetBytes(p_tag, 0, p_tag.Length, chunk, 0);
		BitConverter.GetBytes(chunk.Length).CopyTo(chunk, 4);
		p_contents.CopyTo(chunk, 8);
		return chunk;
	}

	private static byte[] Concat(IEnumerable<byte[]> p_parts)
	{
		var all = new List<byte>();
		foreach (byte[] part in p_parts)
			all.AddRange(part);
		return all.ToArray();
	}

	private static byte[] Ints(int p_size, params (int At, int Value)[] p_values)
	{
		byte[] data = new byte[p_size];
		foreach ((int at, int value) in p_values)
			BitConverter.GetBytes(value).CopyTo(data, at);
		return data;
	}

	private static byte[] Floats(int p_size, params (int At, float Value)[] p_values)
	{
		byte[] data = new byte[p_size];
		foreach ((int at, float value) in p_values)
			BitConverter.GetBytes(value).CopyTo(data, at);
		return data;
	}

	private static void Text(byte[] p_data, int p_at, string p_text) => Encoding.ASCII.GetBytes(p_text).CopyTo(p_data, p_at);

	private static void Vec(byte[] p_data, int p_at, Vector3 p_v)
	{
		BitConverter.GetBytes(p_v.x).CopyTo(p_data, p_at);
		BitConverter.GetBytes(p_v.y).CopyTo(p_data, p_at + 4);
		BitConverter.GetBytes(p_v.z).CopyTo(p_data, p_at + 8);
	}

	/// <summary>No music, and every ground surface's grip 1 (the five fields a surface from offset 151).</summary>
	private static byte[] World()
	{
		byte[] wrld = Ints(320, (0, -1));
		for (int surface = 0; surface < 8; surface++)
			BitConverter.GetBytes(1f).CopyTo(wrld, 151 + surface * 20);
		return wrld;
	}

	/// <summary>The car: car.vdf, tires on the front and rear axles, 100 on every defence.</summary>
	private static byte[] Vcf()
	{
		byte[] vcfc = new byte[129];
		Text(vcfc, 0, "testcar");
		Text(vcfc, 16, "car.vdf");
		Text(vcfc, 54, "tire.wdf");
		Text(vcfc, 67, "null");
		Text(vcfc, 80, "tire.wdf");
		for (int i = 0; i < 8; i++)
			BitConverter.GetBytes(100).CopyTo(vcfc, 93 + i * 4);
		return Chunk("VCFC", vcfc);
	}

	/// <summary>1500 kg, and the four corner wheels 1 m out and 1.5 m ahead and back: slots 0 and 1
	/// the front right and left, 4 and 5 the rear right and left.</summary>
	private static byte[] Vdf()
	{
		byte[] wloc = new byte[6 * 56];
		foreach ((int slot, Vector3 at) in new[] { (0, new Vector3(1, 0.4f, 1.5f)), (1, new Vector3(-1, 0.4f, 1.5f)),
			(4, new Vector3(1, 0.4f, -1.5f)), (5, new Vector3(-1, 0.4f, -1.5f)) })
		{
			BitConverter.GetBytes(1).CopyTo(wloc, slot * 56);
			Vec(wloc, slot * 56 + 40, at);
		}
		return Concat(new[] { Chunk("VDFC", Floats(60, (48, 1500f))), Chunk("WLOC", wloc) });
	}

	/// <summary>A placed vehicle: its 8-byte name (also its id), the basis turned to the heading
	/// (degrees from north, clockwise), the place, class 1 and the flags.</summary>
	private static byte[] Object(string p_name, Vector3 p_at, float p_heading, int p_flags)
	{
		byte[] record = new byte[100];
		Text(record, 0, p_name.Length > 8 ? p_name.Substring(0, 8) : p_name);
		Quaternion turn = Quaternion.Euler(0f, p_heading, 0f);
		Vec(record, 8, turn * Vector3.right);
		Vec(record, 20, turn * Vector3.up);
		Vec(record, 32, turn * Vector3.forward);
		Vec(record, 44, p_at);
		BitConverter.GetBytes(1).CopyTo(record, 92);
		BitConverter.GetBytes(p_flags).CopyTo(record, 96);
		return Chunk("OBJ\0", record);
	}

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

	/// <summary>A ZFS archive: the header, one directory table of every entry, then the files stored
	/// as they are.</summary>
	private static void WriteZfs(string p_path, Dictionary<string, byte[]> p_files)
	{
		const int header = 28, entry = 36;
		int at = header + 4 + p_files.Count * entry;
		var directory = new List<byte>(BitConverter.GetBytes(0));
		var contents = new List<byte>();
		foreach (KeyValuePair<string, byte[]> file in p_files)
		{
			byte[] record = new byte[entry];
			Text(record, 0, file.Key);
			BitConverter.GetBytes(at + contents.Count).CopyTo(record, 16);
			BitConverter.GetBytes(file.Value.Length).CopyTo(record, 24);
			directory.AddRange(record);
			contents.AddRange(file.Value);
		}
		var zfs = new List<byte>(Encoding.ASCII.GetBytes("ZFSF"));
		foreach (int value in new[] { 0, 0, p_files.Count, p_files.Count, 0, header })
			zfs.AddRange(BitConverter.GetBytes(value));
		zfs.AddRange(directory);
		zfs.AddRange(contents);
		File.WriteAllBytes(p_path, zfs.ToArray());
	}
}
