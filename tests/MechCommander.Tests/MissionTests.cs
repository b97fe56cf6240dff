using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Demech2;
using UnityEngine;
using Xunit;

/// <summary>
/// A mission as the program plays it: mw2prm.cfg names TESTMSN, the World scene builds it
/// (WorldScene, then CombatSession and SimLoop) from an MW2 install made here. TESTMSN stands the
/// player's mech, a nav point and star 0's table (destroy what EN01STAR places, mandatory);
/// EN01STAR stands the enemy's mech. Both mechs are TESTMECH: one box part (section 2) and a
/// config without weapons.
/// </summary>
[Collection("PlayerHost")]
public class MissionTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "mission-" + Guid.NewGuid().ToString("N"));

	public MissionTests()
	{
		string install = Path.Combine(app, "mw2");
		foreach (string folder in new[] { "KEATING", "MEK", "SMK" })
			Directory.CreateDirectory(Path.Combine(install, folder));
		foreach (string file in new[] { "DATABASE.MW2", "ARCHWO.MW2", "ARCHJF.MW2" })
			File.WriteAllBytes(Path.Combine(install, file), new byte[4]);
		WritePrj(Path.Combine(install, "MW2.PRJ"));
		string assets = Path.Combine(app, "Data", "StreamingAssets");
		WriteTables(Path.Combine(assets, "Tables"));
		File.WriteAllText(Path.Combine(app, "gamefolder.txt"), install + "\r\n");
		// The test host's own arguments are no mission command line.
		typeof(SimCommandLine).GetField("s_parsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), assets);
		PlayerHost.SetScenes(new[] { ShellMain.Scene, WorldScene.Scene }, BuildScene);
		PlayerHost.LoadFirstScene(WorldScene.Scene, typeof(WorldScene).Assembly, typeof(Host).Assembly, typeof(GameFs).Assembly);
		// Written once the game's statics are fresh; the scene starts on the first frame.
		SimHandoff.Write("TESTMSN");
		for (int i = 0; i < 600 && (CombatSession.World == null || SimLoop.Loading); i++)
			Frames(1);
	}

	public void Dispose()
	{
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	/// <summary>The World scene as the Unity project holds it: WorldScene, and the camera it flies
	/// (the cockpit's camera once the mech is built).</summary>
	private static void BuildScene(string p_name)
	{
		if (p_name != WorldScene.Scene)
			return;
		GameObject eye = new GameObject("Main Camera") { tag = "MainCamera" };
		eye.AddComponent<Camera>();
		FreeCamera free = eye.AddComponent<FreeCamera>();
		WorldScene scene = new GameObject("World").AddComponent<WorldScene>();
		typeof(WorldScene).GetField("freeCamera", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scene, free);
	}

	private static bool Frames(int p_count)
	{
		for (int i = 0; i < p_count; i++)
			if (!PlayerHost.RunFrame())
				return false;
		return true;
	}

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
		for (int i = 0; i < 900 && !SimMain.g_mechPoweredUp; i++)
			Frames(1);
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
		Frames(12);
		Assert.Equal(armor - (2 << 16), enemy.m_config.m_sections[1].m_armor[0]);
	}

	[Fact]
	public void ObjectiveMetEndsTheMissionWithTheResultHandedBack()
	{
		SimMain.MechOf(1).KillMech(0);
		// The end waits out its delay, then writes the result and returns to the shell.
		for (int i = 0; i < 1200 && SimHandoff.MissionResults == null; i++)
			Frames(1);
		// The shell's scene, asked for on the way out, comes in here rather than in the next test.
		Frames(1);
		byte[] result = SimHandoff.MissionResults;
		Assert.NotNull(result);
		Assert.Equal(2, BitConverter.ToInt32(result, 16));
		Assert.Equal(1, BitConverter.ToInt32(result, 20));
		Assert.StartsWith("Destroy the enemy", Encoding.ASCII.GetString(result, 40, 32));
	}

	[Fact]
	public void CockpitMenuOpensOnItsKey()
	{
		Assert.False(SimMenus.AnyMenuOpen);
		GameKeys.RunGameKey(51);
		Frames(1);
		Assert.True(SimMenus.AnyMenuOpen);
	}

	// ---- the install --------------------------------------------------------------------------

	private static void WritePrj(string p_path)
	{
		var types = new List<(string Tag, int Table, (string Name, byte[] Data)[] Files)>
		{
			("BWD", 14, new[] { ("TESTMSN.BWD", Mission()), ("EN01STAR.BWD", Bwd(Gps(1, false))), ("TESTMECH.BWD", Mech()) }),
			("POLY", 1, new[] { ("BODY.WTB", Box()) }),
			("MEK", 6, new[] { ("TESTMK.MEK", Config()) })
		};
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		w.Write(Encoding.ASCII.GetBytes("PRJ\0"));
		w.Write(1);
		w.Write(types.Count);
		w.Write(0);
		int directory = 16 + types.Count * 16;
		int data = directory;
		foreach (var type in types)
			data += type.Files.Length * 24;
		foreach (var type in types)
		{
			w.Write(Field(type.Tag, 4));
			w.Write(type.Table);
			w.Write(type.Files.Length);
			w.Write(directory);
			directory += type.Files.Length * 24;
		}
		foreach (var type in types)
			foreach (var entry in type.Files)
			{
				w.Write(Field(entry.Name, 16));
				w.Write(data);
				w.Write(entry.Data.Length);
				data += entry.Data.Length;
			}
		foreach (var type in types)
			foreach (var entry in type.Files)
				w.Write(entry.Data);
		// A catalog is at least a mebibyte.
		w.Write(new byte[(1 << 20) - (int)file.Length]);
		File.WriteAllBytes(p_path, file.ToArray());
	}

	private static byte[] Mission()
	{
		return Bwd(
			Chunk("INCL", 20, w => { w.Write((short)-1); w.Write(Field("EN01STAR", 10)); }),
			Chunk("STAR", 56, w =>
			{
				w.Write(0); w.Write(0); w.Write(Field("WEDGE", 16));
				w.Write(1); w.Write(1); w.Write(Field("WEDGE", 16));
			}),
			Gps(0, true),
			Chunk("NAVP", 60, w =>
			{
				w.Write(0); w.Write(0); w.Write(50000);
				w.Write(new short[] { 0, 0, 0, 0, 0, 0, 50, 0 }.AsBytes());
				w.Write(Field("NAV ALPHA", 20));
			}),
			// Last, as its size, 38 and a 151-byte objective, isn't a multiple of 4.
			Chunk("MTBL", 189, w =>
			{
				w.Write(0); w.Write(-1);
				w.Write((short)-1); w.Write(new byte[9]);
				w.Write((short)-1); w.Write(new byte[9]);
				w.Write(2); w.Write((short)'V'); w.Write(1);
				for (int i = 0; i < 8; i++)
					w.Write(new byte[] { 255, 0, 0, 0 });
				w.Write(-1);
				w.Write(new byte[] { 1, (byte)'M', 0, 0 });
				w.Write((short)-1); w.Write(new byte[9]);
				w.Write((short)-1); w.Write(new byte[9]);
				w.Write((short)-1); w.Write(Field("EN01STAR", 9));
				w.Write((short)0); w.Write((short)0);
				w.Write(Field("Destroy the enemy", 64));
			}));
	}

	/// <summary>A unit of TESTMECH with TESTMK; the local player drives his own (AI 0), the enemy's AI is off (1).</summary>
	private static byte[] Gps(int p_team, bool p_player)
	{
		return Chunk("GPS", 100, w =>
		{
			w.Write((short)-1); w.Write((short)1);
			w.Write(new byte[] { (byte)p_team, 1, (byte)(p_player ? 0 : 1), 0 });
			w.Write(new byte[16]);
			w.Write((short)6); w.Write((short)0);
			w.Write(Field("TESTMECH", 9)); w.Write(Field("TESTMK", 9));
			w.Write(Field(p_player ? "PLAYER" : "ENEMY", 22)); w.Write(Field("", 22));
		});
	}

	/// <summary>The chassis: its body is object 1, a mech (type 1); object 1 is part 2, the BODY shape.</summary>
	private static byte[] Mech()
	{
		return Bwd(
			Chunk("GP", 12, w => { w.Write((short)1); w.Write((short)1); }),
			Chunk("OBJL", 12, w => { w.Write((short)1); w.Write((short)2); }),
			Chunk("OBJ", 60, w =>
			{
				w.Write((short)1); w.Write((short)0); w.Write((short)0);
				w.Write(new int[9].AsBytes());
				w.Write((short)0); w.Write(0); w.Write(1);
			}));
	}

	/// <summary>A 2 x 4 x 2 m box, in centimetres.</summary>
	private static byte[] Box()
	{
		using MemoryStream data = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(data);
		w.Write(8); w.Write(6);
		for (int i = 0; i < 8; i++)
		{
			w.Write((i & 1) != 0 ? 100 : -100); w.Write((i & 2) != 0 ? 400 : 0); w.Write((i & 4) != 0 ? 100 : -100);
			w.Write((short)0); w.Write((short)0);
		}
		ushort[][] faces = { new ushort[] { 0, 1, 3, 2 }, new ushort[] { 4, 6, 7, 5 }, new ushort[] { 0, 4, 5, 1 },
			new ushort[] { 2, 3, 7, 6 }, new ushort[] { 0, 2, 6, 4 }, new ushort[] { 1, 5, 7, 3 } };
		foreach (ushort[] face in faces)
		{
			w.Write((ushort)0); w.Write((ushort)4);
			foreach (ushort corner in face)
				w.Write(corner);
			w.Write((ushort)0);
		}
		return data.ToArray();
	}

	/// <summary>50 tons, no weapons or ammo; each section 20 points of armour front and back and 10 of structure.</summary>
	private static byte[] Config()
	{
		byte[] data = new byte[24 + 8 * 40];
		BitConverter.GetBytes(50).CopyTo(data, 0);
		for (int i = 0; i < 8; i++)
		{
			BitConverter.GetBytes(20).CopyTo(data, 24 + i * 40);
			BitConverter.GetBytes(20).CopyTo(data, 24 + i * 40 + 4);
			BitConverter.GetBytes(10).CopyTo(data, 24 + i * 40 + 8);
		}
		return data;
	}

	/// <summary>The sim's tables, empty but for the voice pitches, the loading palette's 16 colours,
	/// the 23 slot worths a config's value is counted over, blank effect kinds and the command
	/// computer's texts.</summary>
	private static void WriteTables(string p_folder)
	{
		Directory.CreateDirectory(p_folder);
		string[] texts = new string[16];
		Array.Fill(texts, "\"X\"");
		string list = "[" + string.Join(",", texts) + "]";
		var tables = new Dictionary<string, string>
		{
			["Armament"] = "{\"weapons\":[]}", ["ArmamentWorth"] = "{\"worth\":[]}", ["SlotWorth"] = "{\"slots\":[" + string.Join(",", Array.ConvertAll(new int[23], c => "{\"code\":60000,\"weight\":0,\"startCount\":0}")) + "]}",
			["BlastKinds"] = "{\"kinds\":[" + string.Join(",", Array.ConvertAll(new int[40], c => "{}")) + "]}", ["VoicePitches"] = "{\"hz\":[11025,11025,11025,11025,11025,11025,11025,11025,11025,11025]}",
			["SoundCaps"] = "{\"caps\":[]}", ["CritCallouts"] = "{\"lines\":[]}", ["PilotProbeRays"] = "{\"rays\":[]}",
			["PilotManeuvers"] = "{\"standard\":[],\"featherweight\":[],\"plain\":[],\"orbiting\":[],\"flanking\":[]}",
			["ScriptPicks"] = "{\"picks\":[]}", ["LoadingPalette"] = "{\"colors\":[" + string.Join(",", Array.ConvertAll(new int[16], c => "{\"r\":0,\"g\":0,\"b\":0}")) + "]}", ["CreditPages"] = "{\"pages\":[]}",
			["LanceMenuTexts"] = "{\"formations\":" + list + ",\"orders\":" + list + ",\"slotStates\":" + list
				+ ",\"startingOrders\":[0,0,0,0,0,0,0,0]}",
			["CommandKeys"] = "{\"commands\":[]}", ["LegacyMapNames"] = "{\"commandKeys\":[],\"channels\":[]}",
			["ControlChannels"] = "{\"channels\":[]}"
		};
		foreach (KeyValuePair<string, string> table in tables)
			File.WriteAllText(Path.Combine(p_folder, table.Key + ".json"), table.Value);
	}

	// ---- BWD writing ----------------------------------------------------------------------------

	private static byte[] Bwd(params byte[][] p_chunks)
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		int length = 12;
		foreach (byte[] chunk in p_chunks)
			length += chunk.Length;
		w.Write(Field("BWD", 4));
		w.Write(length);
		w.Write(0);
		foreach (byte[] chunk in p_chunks)
			w.Write(chunk);
		return file.ToArray();
	}

	private static byte[] Chunk(string p_tag, int p_size, Action<BinaryWriter> p_fields)
	{
		byte[] chunk = new byte[p_size];
		using MemoryStream data = new MemoryStream(chunk);
		using BinaryWriter w = new BinaryWriter(data);
		w.Write(Field(p_tag, 4));
		w.Write(p_size);
		p_fields(w);
		return chunk;
	}

	private static byte[] Field(string p_text, int p_length)
	{
		byte[] field = new byte[p_length];
		Encoding.ASCII.GetBytes(p_text).CopyTo(field, 0);
		return field;
	}
}

internal static class MissionBytes
{
	public static byte[] AsBytes(this short[] p_values)
	{
		byte[] bytes = new byte[p_values.Length * 2];
		Buffer.BlockCopy(p_values, 0, bytes, 0, bytes.Length);
		return bytes;
	}

	public static byte[] AsBytes(this int[] p_values)
	{
		byte[] bytes = new byte[p_values.Length * 4];
		Buffer.BlockCopy(p_values, 0, bytes, 0, bytes.Length);
		return bytes;
	}
}
