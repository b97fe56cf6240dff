using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The shell as the player starts it: the MainMenu scene's one object with ShellMain,
/// over an app folder whose gamefolder.txt names an Interstate '76 and a Nitro Riders install
/// made here (the files the installs are checked for, and empty databases).</summary>
public class ShellTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));

	public ShellTests()
	{
		string i76 = Install("i76", "I76.ZFS", "DATABASE.MW2");
		string nitro = Install("nitro", "nitro.zfs", "database.tvf");
		Directory.CreateDirectory(Path.Combine(app, "Data"));
		File.WriteAllText(GameFolderTxt, "i76=" + i76 + "\r\nnitro=" + nitro + "\r\n");
		// The test runner's arguments aren't a mission to run.
		typeof(SimCommandLine).GetField("s_parsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(app, "Data", "StreamingAssets"));
		PlayerHost.SetScenes(new[] { ShellMain.Scene, WorldScene.Scene, I76WorldScene.Scene },
			name => { if (name == ShellMain.Scene) new GameObject("Shell").AddComponent<ShellMain>(); });
		PlayerHost.LoadFirstScene(ShellMain.Scene, typeof(ShellMain).Assembly, typeof(Demech2.Host).Assembly, typeof(GameFs).Assembly);
		Frames(2);
	}

	public void Dispose()
	{
		if (ShellMain.Instance != null) UnityEngine.Object.DestroyImmediate(ShellMain.Instance.gameObject);
		// A quit ends the frame loop for good; the next test's player starts afresh.
		const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
		typeof(PlayerHost).GetProperty("IsQuitting", flags).SetValue(null, false);
		typeof(Application).GetProperty("QuitRequested", flags).SetValue(null, false);
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	private string GameFolderTxt => Path.Combine(app, "gamefolder.txt");

	private string Install(string p_name, string p_archive, string p_database)
	{
		string folder = Path.Combine(app, p_name);
		Directory.CreateDirectory(Path.Combine(folder, "miss16"));
		Directory.CreateDirectory(Path.Combine(folder, "smk"));
		File.WriteAllBytes(Path.Combine(folder, p_archive), new byte[16]);
		// A database of no items: its item count, 0.
		File.WriteAllBytes(Path.Combine(folder, p_database), new byte[4]);
		return folder;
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

	private static void Pick(int p_row)
	{
		Vector2Int row = ShellGamePicker.RowCentre(p_row);
		Click(row.x, row.y);
		// The game's shell starts over a few frames.
		Frames(10);
	}

	[Fact]
	public void PickerListsTheInstallsAndRemembersTheOneChosen()
	{
		var picker = Assert.IsType<ShellGamePicker>(ShellMain.Instance.CurrentScreen);
		Assert.Equal(2, picker.Choices.Count);
		Pick(1);
		Assert.Equal(MechWarriorGame.Interstate76Nitro, MechWarriorGames.Current);
		Assert.Contains("lastgame=Interstate76Nitro", File.ReadAllText(GameFolderTxt));
	}

	[Fact]
	public void MessagePostedByAScreenReachesTheNextScreen()
	{
		Pick(0);
		// No intro movie: the shell goes on to the main menu.
		var menu = Assert.IsType<I76MainMenu>(ShellMain.Instance.CurrentScreen);
		Click(200, 300);	// TRIP opens its row
		Click(110, 350);	// TRAINING: no trip yet, so the launch goes back to the main menu
		Assert.IsType<I76MainMenu>(ShellMain.Instance.CurrentScreen);
		Assert.NotSame(menu, ShellMain.Instance.CurrentScreen);
	}

	[Fact]
	public void QuitEndsTheProgram()
	{
		Pick(0);
		ShellMain.Instance.PostMessage(I76Shell.Message(I76Shell.Quit), I76Shell.Message(I76Shell.MainMenu));
		Assert.False(Frames(3));
	}

	[Fact]
	public void DialogButtonResultReachesItsCallback()
	{
		int result = -2;
		var template = new ShellDialog.Template { caption = "TEST", x = 100, y = 100, width = 100, height = 60 }
			.Button(7, "Go", 0, 0, 100, 60, true);
		ShellDialog.Open(template, null, (dialog, id) => false, r => result = r);
		Click(225, 220);
		Assert.Equal(7, result);
		Assert.Null(ShellDialog.Current);
	}
}
