using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Tiny Interstate '76 installs for the tests: the folder the install checks ask for (I76.ZFS,
/// DATABASE.MW2, miss16/, smk/) and the files the game reads from it. The archive holds one car
/// (a .vcf, its .vdf with four wheel places, a .wdf, the components' file) under the names the
/// trip, the melee and the missions ask for; the database holds the shell's fonts.
/// </summary>
internal static class I76Install
{
	/// <summary>Fills p_folder with an install; p_files are more of its files by their path in it
	/// ("miss16/t01.msn", "smk/introf01.smk"). Returns p_folder.</summary>
	internal static string Build(string p_folder, params (string Path, byte[] Data)[] p_files)
	{
		Directory.CreateDirectory(Path.Combine(p_folder, "miss16"));
		Directory.CreateDirectory(Path.Combine(p_folder, "smk"));
		WriteZfs(Path.Combine(p_folder, "I76.ZFS"), Archive());
		// The fonts I76Shell reads, items 66 and 68 to 71.
		byte[] font = Mw2Install.Font();
		Mw2Install.Database(Path.Combine(p_folder, "DATABASE.MW2"), (66, font), (68, font), (69, font), (70, font), (71, font));
		foreach ((string path, byte[] data) in p_files)
			File.WriteAllBytes(Path.Combine(p_folder, path), data);
		return p_folder;
	}

	/// <summary>The archive's files by name.</summary>
	private static Dictionary<string, byte[]> Archive()
	{
		byte[] vcf = Vcf();
		return new Dictionary<string, byte[]>
		{
			// The AI car, the trip's first car and the first car of the melee lists.
			["aicar.vcf"] = vcf, ["vppt01.vcf"] = vcf, ["valepre1.vcf"] = vcf,
			["car.vdf"] = Vdf(), ["tire.wdf"] = Chunk("WDFC", Floats(60, (44, 20f), (48, 1f))),
			["compnent.cdf"] = Components(),
		};
	}

	/// <summary>Starts the program on an app whose gamefolder.txt names p_folder, the one install,
	/// which the shell takes without asking.</summary>
	internal static void Play(ProgramRun p_run, string p_folder, string p_scene = ShellMain.Scene)
	{
		File.WriteAllText(p_run.GameFolderTxt, "i76=" + p_folder + "\r\n");
		p_run.Start(p_scene);
		p_run.Frames(10);
	}

	/// <summary>The scene of the level being played, or null.</summary>
	internal static I76WorldScene Level()
	{
		var scenes = UnityEngine.Object.FindObjectsByType<I76WorldScene>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
		return scenes.Length > 0 ? scenes[0] : null;
	}

	/// <summary>A Smacker movie of p_frames frames at ten a second.</summary>
	internal static byte[] Smk(int p_frames) => Concat(new[] { Encoding.ASCII.GetBytes("SMK2"), Ints(20, (0, 320), (4, 200), (8, p_frames), (12, 100)) });

	/// <summary>A mission: its world, the player's start and p_more chunks.</summary>
	internal static byte[] Mission(Vector3 p_player, params byte[][] p_more)
	{
		var chunks = new List<byte[]> { Chunk("WRLD", World()), Object("player", p_player, 270f, 0x10) };
		chunks.AddRange(p_more);
		return Concat(chunks);
	}

	// ---- the files' pieces ----

	internal static byte[] Chunk(string p_tag, byte[] p_contents)
	{
		byte[] chunk = new byte[8 + p_contents.Length];
		Encoding.ASCII.GetBytes(p_tag, 0, p_tag.Length, chunk, 0);
		BitConverter.GetBytes(chunk.Length).CopyTo(chunk, 4);
		p_contents.CopyTo(chunk, 8);
		return chunk;
	}

	internal static byte[] Concat(IEnumerable<byte[]> p_parts)
	{
		var all = new List<byte>();
		foreach (byte[] part in p_parts)
			all.AddRange(part);
		return all.ToArray();
	}

	internal static byte[] Ints(int p_size, params (int At, int Value)[] p_values)
	{
		byte[] data = new byte[p_size];
		foreach ((int at, int value) in p_values)
			BitConverter.GetBytes(value).CopyTo(data, at);
		return data;
	}

	internal static byte[] Floats(int p_size, params (int At, float Value)[] p_values)
	{
		byte[] data = new byte[p_size];
		foreach ((int at, float value) in p_values)
			BitConverter.GetBytes(value).CopyTo(data, at);
		return data;
	}

	internal static void Text(byte[] p_data, int p_at, string p_text) => Encoding.ASCII.GetBytes(p_text).CopyTo(p_data, p_at);

	internal static void Vec(byte[] p_data, int p_at, Vector3 p_v)
	{
		BitConverter.GetBytes(p_v.x).CopyTo(p_data, p_at);
		BitConverter.GetBytes(p_v.y).CopyTo(p_data, p_at + 4);
		BitConverter.GetBytes(p_v.z).CopyTo(p_data, p_at + 8);
	}

	/// <summary>No music, and every ground surface's grip 1 (the five fields a surface from offset 151).</summary>
	internal static byte[] World()
	{
		byte[] wrld = Ints(320, (0, -1));
		for (int surface = 0; surface < 8; surface++)
			BitConverter.GetBytes(1f).CopyTo(wrld, 151 + surface * 20);
		return wrld;
	}

	/// <summary>The car: car.vdf, tires on the front and rear axles, 100 on every defence.</summary>
	internal static byte[] Vcf()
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
	internal static byte[] Vdf()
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

	/// <summary>COMPNENT.CDF: one engine, brake and suspension, each component 0 of its kind, the
	/// car's.</summary>
	internal static byte[] Components()
	{
		var chunks = new List<byte[]>();
		foreach ((string tag, int codeAt) in new[] { ("ENGN", 12), ("BRAK", 12), ("SUSP", 16) })
		{
			byte[] part = Ints(32, (0, 100));
			Text(part, codeAt, tag.ToLowerInvariant());
			chunks.Add(Chunk(tag, part));
		}
		return Concat(chunks);
	}

	/// <summary>A placed vehicle: its 8-byte name (also its id), the basis turned to the heading
	/// (degrees from north, clockwise), the place, class 1 and the flags.</summary>
	internal static byte[] Object(string p_name, Vector3 p_at, float p_heading, int p_flags)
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

	/// <summary>A ZFS archive: the header, one directory table of every entry, then the files stored
	/// as they are.</summary>
	internal static void WriteZfs(string p_path, Dictionary<string, byte[]> p_files)
	{
		const int header = 28, entry = 36;
		int at = header + 4 + p_files.Count * entry;
		var directory = new List<byte>(BitConverter.GetBytes(0));
		var contents = new List<byte>();
		foreach (KeyValuePair<string, byte[]> file in p_files)
		{
			byte[] record = new byte[entry];
			Encoding.ASCII.GetBytes(file.Key).CopyTo(record, 0);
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

	/// <summary>Rewrites p_folder's archive as Build writes it, but car.vdf has one hardpoint (HLOC id 1,
	/// a metre up) and handgun.gdf is a handgun (class 1, sub 1, ordnance 18) of ten rounds, two a
	/// second. Returns a car that mounts the handgun there.</summary>
	internal static byte[] Handgun(string p_folder)
	{
		byte[] gdfc = Floats(164, (70, 2f), (78, 2f), (86, 100f));
		foreach ((int at, int value) in new[] { (16, 1), (20, 1), (48, 100), (90, 18), (94, 10) })
			BitConverter.GetBytes(value).CopyTo(gdfc, at);
		byte[] hloc = Ints(76, (16, 1), (24, 6));
		Vec(hloc, 64, Vector3.up);
		byte[] wepn = new byte[17];
		BitConverter.GetBytes(1).CopyTo(wepn, 0);
		Text(wepn, 4, "handgun.gdf");
		Dictionary<string, byte[]> archive = Archive();
		archive["car.vdf"] = Concat(new[] { Vdf(), Chunk("HLOC", hloc) });
		archive["handgun.gdf"] = Chunk("GDFC", gdfc);
		WriteZfs(Path.Combine(p_folder, "I76.ZFS"), archive);
		return Concat(new[] { Vcf(), Chunk("WEPN", wepn) });
	}
}
