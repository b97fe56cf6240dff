using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MWImporter;

/// <summary>
/// A tiny MechWarrior 2 install holding one mission, TESTMSN: the player's mech, a nav point and
/// star 0's table (destroy what EN01STAR places, mandatory); EN01STAR stands the enemy's mech.
/// Both mechs are TESTMECH: one box part (section 2, the BODY shape) and TESTMK, a config without
/// weapons. Its INPUT.MAP binds the throttle-up key.
/// </summary>
internal static class MissionInstall
{
	/// <summary>Builds the install in p_app/mw2, its catalogue holding the mission's records and
	/// p_more, and names it in p_app's gamefolder.txt. Returns the install's folder.</summary>
	internal static string Build(string p_app, params (string Tag, int Table, (string Name, byte[] Data)[] Files)[] p_more)
	{
		var types = new List<(string Tag, int Table, (string Name, byte[] Data)[] Files)>
		{
			("BWD", 14, new[] { ("TESTMSN.BWD", Mission()), ("EN01STAR.BWD", Bwd(Gps(1, false))), ("TESTMECH.BWD", Mech()) }),
			("POLY", 1, new[] { ("BODY.WTB", Box()) }),
			("MEK", 6, new[] { ("TESTMK.MEK", Config()) })
		};
		types.AddRange(p_more);
		if (!types.Exists(t => t.Tag == "SNDS"))
			types.Add(Sounds);
		string install = Mw2Install.Build(Path.Combine(p_app, "mw2"), MechWarriorGame.MW2, types.ToArray());
		// The install's input map, which the default controls come from: W raises the throttle.
		File.WriteAllText(Path.Combine(install, "INPUT.MAP"), "drive.throttle.inc {\r\n+ keyboard w\r\n}\r\n");
		File.WriteAllText(Path.Combine(p_app, "gamefolder.txt"), "last=Classic\r\n" + Mw2Install.Section(MechWarriorGame.MW2, install));
		return install;
	}

	/// <summary>The sounds a mission plays (the catalogue's highest is 328), each one 8-bit sample.</summary>
	internal static readonly (string Tag, int Table, (string Name, byte[] Data)[] Files) Sounds =
		("SNDS", 11, Enumerable.Range(1, 328).Select(i => ("S" + i + ".SFL", new byte[] { 128 })).ToArray());

	/// <summary>As Build, the mission going by p_names too, and p_bwd beside its records in the BWD
	/// table (the catalogue looks a name up in a table's first type only): briefings, say.</summary>
	internal static string BuildWith(string p_app, string[] p_names, params (string Name, byte[] Data)[] p_bwd)
	{
		string install = Build(p_app);
		var bwd = new[] { ("TESTMSN.BWD", Mission()), ("EN01STAR.BWD", Bwd(Gps(1, false))), ("TESTMECH.BWD", Mech()) }
			.Concat(p_names.Select(name => (name + ".BWD", Mission()))).Concat(p_bwd).ToArray();
		Mw2Install.Prj(install, ("BWD", 14, bwd), ("POLY", 1, new[] { ("BODY.WTB", Box()) }), ("MEK", 6, new[] { ("TESTMK.MEK", Config()) }), Sounds);
		return install;
	}

	/// <summary>An install like Build's whose mission is PLAYMSN: the player's star, PLAYSTAR, holds
	/// the player and a mate (AI 2), both in ARMEDMK (TESTMK with one type-10 weapon on hardpoint 0, which TESTMECH's body holds); EN02STAR stands an
	/// enemy under AI 2 that the mission marks seen (options 4096). The HUD fonts are the shell's. AIT 1 to 9 are one script that
	/// sends an AI mech from the state its star's objective gives it to attack an enemy, and knows the shutdown state. PLAYSTAR also places
	/// the looks of shot and effect record 0 (ShotShapes). INPUT.MAP binds W to
	/// the throttle, D to the steer, F to fire and T to lock the nearest.</summary>
	internal static string BuildPlay(string p_app)
	{
		// Four state blocks: idle (0) and rest (10), the states a star's objective hands out, with
		// one rule each, attack (3) and shutdown (11) with none. The rule: message 4 on the enemy
		// selector, a plain transition, state 3 on the target found.
		byte[] script = new byte[18 + 2 * 12];
		new short[] { 4, 0, 1, 10, 1, 3, 0, 11, 0 }.Select(BitConverter.GetBytes).SelectMany(b => b).ToArray().CopyTo(script, 0);
		for (int at = 18; at < script.Length; at += 12)
		{
			new short[] { 4, 0x4201, 0 }.Select(BitConverter.GetBytes).SelectMany(b => b).ToArray().CopyTo(script, at);
			BitConverter.GetBytes((short)3).CopyTo(script, at + 7);
			BitConverter.GetBytes((short)37).CopyTo(script, at + 9);
		}
		string install = Mw2Install.Build(Path.Combine(p_app, "mw2"), MechWarriorGame.MW2,
			("BWD", 14, new[] { ("PLAYMSN.BWD", PlayMission()),
				("PLAYSTAR.BWD", Bwd(new[] { Gps(0, true, 0, 0, "ARMEDMK", "PLAYER"), Gps(0, false, 2, 0, "ARMEDMK", "MATE") }.Concat(ShotShapes()).ToArray())), ("EN02STAR.BWD", Bwd(Gps(1, true, 2, 4096, "TESTMK", "ENEMY"), EnemyTable())), ("TESTMECH.BWD", Mech(Chunk("POFO", 12, w => { w.Write((short)1); w.Write((short)0); }))) }),
			("POLY", 1, new[] { ("BODY.WTB", Box()) }),
			("MEK", 6, new[] { ("TESTMK.MEK", Config()), ("ARMEDMK.MEK", Armed(1000)) }),
			("AIT", 15, Enumerable.Range(1, 9).Select(i => ("AI" + i + ".AIT", script)).ToArray()),
			("FONT", 16, Enumerable.Range(1, 3).Select(i => ("HUD" + i + ".FNT", Mw2Install.Font())).ToArray()), Sounds);
		File.WriteAllText(Path.Combine(p_app, "gamefolder.txt"), "last=Classic\r\n" + Mw2Install.Section(MechWarriorGame.MW2, install));
		// Difficulty: splash and collision damage and heat tracking on, medium skill.
		File.WriteAllBytes(Path.Combine(install, "MW2DIF.CFG"), new byte[] { 0, 0, 1, 1, 1, 1 });
		File.WriteAllText(Path.Combine(install, "INPUT.MAP"), "drive.throttle.inc {\r\n+ keyboard w\r\n}\r\n"
			+ "drive.steer.inc {\r\n+ keyboard d\r\n}\r\narms.fire {\r\n+ keyboard f\r\n}\r\nlock.nearest {\r\n+ keyboard t\r\n}\r\nhead.yaw.inc {\r\n+ keyboard l\r\n}\r\n");
		return install;
	}

	/// <summary>The looks of shot and effect record 0, both of type 0: objects 1 and 2, BODY boxes that
	/// take no hits (type 0x70) in a block, named by a BTHG and an XPLO record.</summary>
	private static byte[][] ShotShapes()
	{
		byte[] Obj(short p_id) => Chunk("OBJ", 60, w =>
		{
			w.Write(p_id); w.Write((short)0); w.Write((short)0);
			w.Write(Bytes(new int[9]));
			w.Write((short)0); w.Write(0x70); w.Write(1);
		});
		return new[] {
			Chunk("BLK", 32, w => { }), Obj(1), Obj(2), Chunk("ENDB", 8, w => { }),
			Chunk("BTHG", 12, w => { w.Write((short)1); w.Write((short)0); }),
			Chunk("XPLO", 16, w => { w.Write((short)2); w.Write((short)0); w.Write((short)0); }) };
	}

	/// <summary>TESTMSN with PLAYSTAR's units in place of its player, EN02STAR in place of EN01STAR.</summary>
	private static byte[] PlayMission()
	{
		byte[] mission = Mission();
		int gps = Find(mission, Encoding.ASCII.GetBytes("GPS"));
		byte[] include = Chunk("INCL", 20, w => { w.Write((short)-1); w.Write(Field("PLAYSTAR", 10)); });
		byte[] play = mission.Take(12).Concat(include).Concat(mission.Skip(12).Take(gps - 12)).Concat(mission.Skip(gps + 100)).ToArray();
		Encoding.ASCII.GetBytes("EN02STAR").CopyTo(play, Find(play, Encoding.ASCII.GetBytes("EN01STAR")));
		Encoding.ASCII.GetBytes("EN02STAR").CopyTo(play, Find(play, Encoding.ASCII.GetBytes("EN01STAR")));
		BitConverter.GetBytes(play.Length).CopyTo(play, 4);
		return play;
	}

	/// <summary>Star 1's table: TESTMSN's, destroying what PLAYSTAR places.</summary>
	private static byte[] EnemyTable()
	{
		byte[] mission = Mission();
		byte[] table = mission.Skip(Find(mission, Encoding.ASCII.GetBytes("MTBL"))).Take(189).ToArray();
		BitConverter.GetBytes(1).CopyTo(table, 8);
		Field("PLAYSTAR", 9).CopyTo(table, Find(table, Encoding.ASCII.GetBytes("EN01STAR")));
		return table;
	}

	private static int Find(byte[] p_data, byte[] p_part)
	{
		for (int i = 0; i + p_part.Length <= p_data.Length; i++)
			if (p_data.Skip(i).Take(p_part.Length).SequenceEqual(p_part)) return i;
		return -1;
	}

	/// <summary>A unit of TESTMECH with p_config (TESTMK is MEK 1, ARMEDMK 2): team, leader, AI mode and options as given.</summary>
	private static byte[] Gps(int p_team, bool p_leader, int p_ai, int p_options, string p_config, string p_name)
	{
		return Chunk("GPS", 100, w =>
		{
			w.Write((short)-1); w.Write((short)(p_config == "ARMEDMK" ? 2 : 1));
			w.Write(new byte[] { (byte)p_team, (byte)(p_leader ? 1 : 0), (byte)p_ai, 0 });
			w.Write(new byte[16]);
			w.Write((short)6); w.Write((short)p_options);
			w.Write(Field("TESTMECH", 9)); w.Write(Field(p_config, 9));
			w.Write(Field(p_name, 22)); w.Write(Field("", 22));
		});
	}

	/// <summary>TESTMK's config with one weapon of the id given, on hardpoint 0, without ammo.</summary>
	private static byte[] Armed(int p_weapon)
	{
		byte[] data = Config().Concat(BitConverter.GetBytes(p_weapon)).Concat(new byte[4]).ToArray();
		BitConverter.GetBytes(1).CopyTo(data, 16);
		return data;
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
				w.Write(Bytes(new short[] { 0, 0, 0, 0, 0, 0, 50, 0 }));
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

	/// <summary>The chassis: its body is object 1, a mech (type 1); object 1 is part 2, the BODY
	/// shape; then p_more records.</summary>
	internal static byte[] Mech(params byte[][] p_more)
	{
		return Bwd(new[] {
			Chunk("GP", 12, w => { w.Write((short)1); w.Write((short)1); }),
			Chunk("OBJL", 12, w => { w.Write((short)1); w.Write((short)2); }),
			Chunk("OBJ", 60, w =>
			{
				w.Write((short)1); w.Write((short)0); w.Write((short)0);
				w.Write(Bytes(new int[9]));
				w.Write((short)0); w.Write(0); w.Write(1);
			}) }.Concat(p_more).ToArray());
	}

	/// <summary>A 2 x 4 x 2 m box, in centimetres.</summary>
	internal static byte[] Box()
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

	/// <summary>50 tons, 64 kph, no weapons or ammo; each section 20 points of armour front and back and 10 of structure.</summary>
	private static byte[] Config()
	{
		byte[] data = new byte[24 + 8 * 40];
		BitConverter.GetBytes(50).CopyTo(data, 0);
		BitConverter.GetBytes(64).CopyTo(data, 4);
		for (int i = 0; i < 8; i++)
		{
			BitConverter.GetBytes(20).CopyTo(data, 24 + i * 40);
			BitConverter.GetBytes(20).CopyTo(data, 24 + i * 40 + 4);
			BitConverter.GetBytes(10).CopyTo(data, 24 + i * 40 + 8);
		}
		return data;
	}

	// ---- BWD writing ----------------------------------------------------------------------------

	internal static byte[] Bwd(params byte[][] p_chunks)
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

	internal static byte[] Chunk(string p_tag, int p_size, Action<BinaryWriter> p_fields)
	{
		byte[] chunk = new byte[p_size];
		using MemoryStream data = new MemoryStream(chunk);
		using BinaryWriter w = new BinaryWriter(data);
		w.Write(Field(p_tag, 4));
		w.Write(p_size);
		p_fields(w);
		return chunk;
	}

	internal static byte[] Field(string p_text, int p_length)
	{
		byte[] field = new byte[p_length];
		Encoding.ASCII.GetBytes(p_text).CopyTo(field, 0);
		return field;
	}

	private static byte[] Bytes(Array p_values)
	{
		byte[] bytes = new byte[Buffer.ByteLength(p_values)];
		Buffer.BlockCopy(p_values, 0, bytes, 0, bytes.Length);
		return bytes;
	}
}
