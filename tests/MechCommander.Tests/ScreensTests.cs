using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using I76ListPopup = NitroListPopup;

/// <summary>The shell's screens over an app folder made here: an Interstate '76 or a
/// Mercenaries install whose database holds a small font (and nothing else), chosen as the
/// shell is made, the way the game picker chooses.</summary>
public class ScreensTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "screens-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		MercsGame.Current = null;
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	/// <summary>A font 8 pixels high whose first 128 characters are one glyph 6 wide.</summary>
	private static byte[] Font()
	{
		const int glyph = 16 + 128 * 4;
		byte[] font = new byte[glyph + 4 + 6 * 8];
		BitConverter.GetBytes(8).CopyTo(font, 8);
		for (int c = 0; c < 128; c++) BitConverter.GetBytes(glyph).CopyTo(font, 16 + c * 4);
		BitConverter.GetBytes(6).CopyTo(font, glyph);
		for (int i = glyph + 4; i < font.Length; i++) font[i] = 1;
		return font;
	}

	/// <summary>A database of p_count items, those listed fonts, the others empty.</summary>
	private static byte[] Database(int p_count, params int[] p_fonts)
	{
		var items = new List<byte[]>();
		var file = new List<byte>(BitConverter.GetBytes(p_count));
		int at = 4 + 4 * p_count;
		for (int item = 1; item <= p_count; item++)
		{
			items.Add(Array.IndexOf(p_fonts, item) >= 0 ? Font() : new byte[0]);
			file.AddRange(BitConverter.GetBytes(at));
			at += items[items.Count - 1].Length;
		}
		foreach (byte[] item in items) file.AddRange(item);
		return file.ToArray();
	}

	private string Install(string p_name, byte[] p_database, params string[] p_folders)
	{
		string folder = Path.Combine(app, p_name);
		foreach (string sub in p_folders) Directory.CreateDirectory(Path.Combine(folder, sub));
		Directory.CreateDirectory(folder);
		File.WriteAllBytes(Path.Combine(folder, "DATABASE.MW2"), p_database);
		return folder;
	}

	/// <summary>The MainMenu scene; p_choose runs after the start-up resets, as the shell is made.</summary>
	private void Start(Action p_choose)
	{
		// The test runner's arguments aren't a mission to run.
		typeof(SimCommandLine).GetField("s_parsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		Directory.CreateDirectory(Path.Combine(app, "Data", "StreamingAssets", "Tables"));
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(app, "Data", "StreamingAssets"));
		PlayerHost.SetScenes(new[] { ShellMain.Scene, WorldScene.Scene, I76WorldScene.Scene }, name =>
		{
			if (name != ShellMain.Scene) return;
			p_choose?.Invoke();
			new GameObject("Shell").AddComponent<ShellMain>();
		});
		PlayerHost.LoadFirstScene(ShellMain.Scene, typeof(ShellMain).Assembly, typeof(Demech2.Host).Assembly, typeof(GameFs).Assembly);
		Frames(10);
	}

	/// <summary>Interstate '76, its shell fonts (items 66 to 71) in the database.</summary>
	private void StartI76()
	{
		string folder = Install("i76", Database(71, 66, 68, 69, 70, 71), "miss16", "smk");
		File.WriteAllBytes(Path.Combine(folder, "I76.ZFS"), new byte[16]);
		Start(() =>
		{
			MechWarriorGames.Current = MechWarriorGame.Interstate76;
			I76Files.SetInstall(folder);
			GameFiles.SelectEdition(GameFiles.Edition);
		});
	}

	private static bool Frames(int p_count)
	{
		for (int i = 0; i < p_count; i++)
		{
			InputSystem.Update();
			if (!PlayerHost.RunFrame()) return false;
		}
		return true;
	}

	private static void Click(int p_x, int p_y)
	{
		Mouse.current.SetPosition(ShellView.Current.ToScreen(p_x, p_y));
		Mouse.current.SetButton(0, true);
		Frames(1);
		Mouse.current.SetButton(0, false);
		Frames(2);
	}

	private static void Type(params Key[] p_keys)
	{
		foreach (Key key in p_keys)
		{
			Keyboard.current.SetKey(key, true);
			Frames(1);
			Keyboard.current.SetKey(key, false);
			Frames(1);
		}
	}

	[Fact]
	public void MercsRegistrationAcceptedGoesToTheNews()
	{
		string folder = Install("mercs", Database(11, 11));
		Start(() =>
		{
			MechWarriorGames.Current = MechWarriorGame.Mercs;
			GameFiles.SelectEdition(GameEdition.Classic);
			GameFiles.SetRoot(folder);
			MercsGame.Current = new MercsGame { Mode = 1 };
		});
		Assert.IsType<MechCommander.MercsRegistration>(ShellMain.Instance.CurrentScreen);
		Type(Key.A, Key.C, Key.E, Key.Enter);
		Frames(2);
		// The unit's name is confirmed with the pointer on ACCEPT.
		Mouse.current.SetPosition(ShellView.Current.ToScreen(550, 450));
		Type(Key.W, Key.Enter);
		Frames(3);
		Assert.IsType<MechCommander.MercsNews>(ShellMain.Instance.CurrentScreen);
		Assert.True(MercsGame.Current.Registered);
		Assert.Equal("ACE", MercsGame.Current.Pilots[0].Name);
		Assert.Equal(MercsShell.Registration, MercsGame.Current.PreviousScreen);
	}

	[Fact]
	public void I76PlayOptionCheckedIsSavedByDone()
	{
		StartI76();
		I76Options.Go(ShellMain.Instance, I76Options.OptionsMenu);
		Frames(1);
		Click(205, 122);	// Play Options
		Click(210, 145);	// Arcade Phys.
		Click(352, 441);	// Done
		Assert.Equal(I76Settings.ArcadePhysics, PlayerPrefs.GetInt("I76.PlayOptions", 0));
	}

	[Fact]
	public void I76ListPopupPickReachesItsCaller()
	{
		StartI76();
		ShellMain shell = ShellMain.Instance;
		int picked = -2;
		var popup = new I76ListPopup(shell, I76ListPopup.Control, 5, i => "ROW", 0, pick => picked = pick, null, 17);
		Action<bool> frame = null;
		frame = running => { if (popup.Frame(shell.Mouse, Time.deltaTime)) shell.UnregisterMenuFunction(frame); };
		shell.RegisterMenuFunction(frame);
		// Rows start 48 below the popup's top (123), 17 apart: y 208 is the third.
		Click(300, 208);
		Assert.Equal(2, picked);
	}

	[Fact]
	public void LoadingScreenIsShownOnceItsFadeHasRun()
	{
		Start(null);
		// The loading screen's first sixteen colours.
		string black = "{\"r\":0,\"g\":0,\"b\":0}";
		File.WriteAllText(Path.Combine(app, "Data", "StreamingAssets", "Tables", "LoadingPalette.json"),
			"{\"colors\":[" + string.Join(",", Enumerable.Repeat(black, 16)) + "]}");
		LoadingScreen loading = LoadingScreen.Begin(null, null, true);
		Frames(10);
		Assert.False(loading.Shown);
		Frames(10);
		Assert.True(loading.Shown);
		loading.Stop();
	}
}
