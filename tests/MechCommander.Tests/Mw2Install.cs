using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MWImporter;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Tiny MechWarrior 2, Ghost Bear's Legacy and Mercenaries installs (the Classic
/// layout): the folders and files a complete copy is checked for, a catalogue padded to the
/// 1 MiB the check asks and a database of the shell's fonts; and the player's steps on the
/// shell started over one (clicks and keys at view positions).</summary>
internal static class Mw2Install
{
	/// <summary>Fills p_folder with a complete copy of p_game; p_prj are the catalogue's types
	/// (tag, table, files). Returns p_folder.</summary>
	internal static string Build(string p_folder, MechWarriorGame p_game, params (string Tag, int Table, (string Name, byte[] Data)[] Files)[] p_prj)
	{
		string[] folders = p_game == MechWarriorGame.GBL ? new[] { "MEK", "SMK", "VFX", "LAUNCH", "GIDDIWIN" }
			: p_game == MechWarriorGame.Mercs ? new[] { "MEK", "SMK", "RMG", "MISSIONS", "GIDDIWIN" }
			: new[] { "KEATING", "MEK", "SMK" };
		string[] files = p_game == MechWarriorGame.GBL ? new[] { "DBSOUND.MW2", "INPUTW.MAP", "GAMEKEY.MAP", "MW2SND.CFG" }
			: p_game == MechWarriorGame.Mercs ? new string[0]
			: new[] { "ARCHWO.MW2", "ARCHJF.MW2" };
		foreach (string folder in folders) Directory.CreateDirectory(Path.Combine(p_folder, folder));
		foreach (string file in files) File.WriteAllBytes(Path.Combine(p_folder, file), new byte[4]);
		// Difficulty settings a career advances under: nothing altered, medium.
		if (p_game != MechWarriorGame.MW2) File.WriteAllBytes(Path.Combine(p_folder, "MW2DIF.CFG"), new byte[] { 0, 0, 1, 1, 1, 1 });
		Prj(p_folder, p_prj);
		// Mercenaries' screens name their fonts by item.
		byte[] font = Font();
		if (p_game == MechWarriorGame.Mercs) Database(Path.Combine(p_folder, "DATABASE.MW2"), (1, font), (6, font), (7, font), (11, font));
		else Database(Path.Combine(p_folder, "DATABASE.MW2"), (1, font));
		return p_folder;
	}

	/// <summary>The gamefolder.txt lines that remember p_folder as p_game's Classic install.</summary>
	internal static string Section(MechWarriorGame p_game, string p_folder)
	{
		string key = p_game == MechWarriorGame.MW2 ? "Classic" : (p_game == MechWarriorGame.GBL ? "GBL" : p_game.ToString()) + ":Classic";
		return "[" + key + "]\r\npath=" + p_folder + "\r\n";
	}

	/// <summary>Starts the program on an app whose gamefolder.txt names p_folder as p_game's
	/// install, the one install, which the shell takes without asking; p_tables replace the game
	/// tables of those names (Tables/NAME.json).</summary>
	internal static void Play(ProgramRun p_run, MechWarriorGame p_game, string p_folder, params (string Name, string Json)[] p_tables)
	{
		File.WriteAllText(p_run.GameFolderTxt, Section(p_game, p_folder));
		p_run.Start();
		if (p_tables.Length > 0)
		{
			// The run's own copy of the shipped tables, read from here on.
			string tables = Path.Combine(p_run.App, "StreamingAssets", "Tables");
			Directory.CreateDirectory(tables);
			foreach (string shipped in Directory.GetFiles(Path.Combine(Application.streamingAssetsPath, "Tables")))
				File.Copy(shipped, Path.Combine(tables, Path.GetFileName(shipped)));
			foreach (var table in p_tables) File.WriteAllText(Path.Combine(tables, table.Name + ".json"), table.Json);
			PlayerHost.SetPaths(Application.dataPath, Application.persistentDataPath, Path.GetDirectoryName(tables));
		}
		p_run.Frames(10);
	}

	/// <summary>Clicks p_game's row of the game picker on screen; the game's shell starts.</summary>
	internal static void Pick(ProgramRun p_run, MechWarriorGame p_game)
	{
		var picker = (ShellGamePicker)ShellMain.Instance.CurrentScreen;
		Click(p_run, ShellGamePicker.RowCentre(picker.Choices.ToList().FindIndex(c => c.Game == p_game)));
		p_run.Frames(10);
	}

	/// <summary>Moves the pointer to a view position.</summary>
	internal static void Move(ProgramRun p_run, int p_x, int p_y)
	{
		Vector2 at = ShellView.Current.ToScreen(p_x, p_y);
		p_run.Input(string.Format(CultureInfo.InvariantCulture, "0 move {0} {1}", at.x, at.y));
		p_run.Frames(2);
	}

	/// <summary>A left click on a view position.</summary>
	internal static void Click(ProgramRun p_run, Vector2Int p_at)
	{
		Vector2 at = ShellView.Current.ToScreen(p_at.x, p_at.y);
		p_run.Input(string.Format(CultureInfo.InvariantCulture, "0 click {0} {1}", at.x, at.y));
		// Long enough that the next click is no double click.
		p_run.Frames(15);
	}

	internal static void Click(ProgramRun p_run, int p_x, int p_y) => Click(p_run, new Vector2Int(p_x, p_y));

	/// <summary>Clicks a room's button p_row (ShellRoom's column, first 0).</summary>
	internal static void Door(ProgramRun p_run, int p_row) => Click(p_run, 320, 163 + 36 * p_row);

	/// <summary>The widths of the text lines shown, in pixels (the test font's letters are 6 wide).</summary>
	internal static int[] Lines() => ShellView.Current.Glyphs.GetComponentsInChildren<ShellImage>()
		.Where(line => line.name == "Typed line").Select(line => line.mainTexture.width).ToArray();

	/// <summary>A BWD holding one ORDR node of p_text: a mission's briefing.</summary>
	internal static byte[] Briefing(string p_text)
	{
		byte[] text = Encoding.ASCII.GetBytes(p_text + "\0");
		int node = (8 + text.Length + 3) & ~3;
		byte[] bwd = new byte[12 + node];
		Encoding.ASCII.GetBytes("BWD").CopyTo(bwd, 0);
		BitConverter.GetBytes(bwd.Length).CopyTo(bwd, 4);
		Encoding.ASCII.GetBytes("ORDR").CopyTo(bwd, 12);
		BitConverter.GetBytes(node).CopyTo(bwd, 16);
		text.CopyTo(bwd, 20);
		return bwd;
	}

	/// <summary>A right click on a view position: the shell's context menu opens there.</summary>
	internal static void RightClick(ProgramRun p_run, int p_x = 10, int p_y = 10)
	{
		Mouse.current.SetPosition(ShellView.Current.ToScreen(p_x, p_y));
		Mouse.current.SetButton(1, true);
		p_run.Frames(1);
		Mouse.current.SetButton(1, false);
		p_run.Frames(2);
	}

	/// <summary>Keys pressed one after another, two frames apart.</summary>
	internal static void Keys(ProgramRun p_run, params string[] p_keys)
	{
		p_run.Input(string.Join("\n", p_keys.Select((key, i) => (2 * i) + " key " + key)));
		p_run.Frames(2 * p_keys.Length + 1);
	}

	/// <summary>MW2.PRJ in p_folder: the catalogue of p_types, padded to 1 MiB.</summary>
	internal static void Prj(string p_folder, params (string Tag, int Table, (string Name, byte[] Data)[] Files)[] p_types)
	{
		string path = Path.Combine(p_folder, "MW2.PRJ");
		File.Move(FormatsPrj.Write((int)MWArchive.ArchiveVersion.Classic, p_types).Path, path, true);
		using FileStream file = File.OpenWrite(path);
		if (file.Length < 1 << 20) file.SetLength(1 << 20);
	}

	/// <summary>A database of as many items as the highest one given; the others are empty.</summary>
	internal static void Database(string p_path, params (int Item, byte[] Data)[] p_items)
	{
		int count = 0;
		foreach (var item in p_items) count = Math.Max(count, item.Item);
		byte[][] data = new byte[count][];
		foreach (var item in p_items) data[item.Item - 1] = item.Data;
		var file = new List<byte>(BitConverter.GetBytes(count));
		int at = 4 + 4 * count;
		for (int i = 0; i < count; i++)
		{
			file.AddRange(BitConverter.GetBytes(at));
			at += data[i]?.Length ?? 0;
		}
		foreach (byte[] item in data) if (item != null) file.AddRange(item);
		File.WriteAllBytes(p_path, file.ToArray());
	}

	/// <summary>A font 8 pixels high whose printable characters are one solid glyph 6 wide.</summary>
	internal static byte[] Font()
	{
		const int glyph = 16 + 256 * 4;
		byte[] font = new byte[glyph + 4 + 6 * 8];
		BitConverter.GetBytes(8).CopyTo(font, 8);
		for (int c = 32; c < 128; c++) BitConverter.GetBytes(glyph).CopyTo(font, 16 + c * 4);
		BitConverter.GetBytes(6).CopyTo(font, glyph);
		for (int i = glyph + 4; i < font.Length; i++) font[i] = 1;
		return font;
	}
}
