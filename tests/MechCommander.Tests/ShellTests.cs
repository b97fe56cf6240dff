using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The shell as the player starts it, over installs made here: the game picker, the
/// right-click menu's Change Game, Quit and settings dialogs, and a message one screen posts
/// reaching the next.</summary>
[Collection("PlayerHost")]
public class ShellTests
{
	/// <summary>The shell over one MechWarrior 2 install.</summary>
	private static ProgramRun Mw2()
	{
		var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2));
		return run;
	}

	/// <summary>The shell over one Interstate '76 install.</summary>
	internal static ProgramRun I76()
	{
		var run = new ProgramRun();
		I76Install.Play(run, I76Install.Build(Path.Combine(run.App, "i76")));
		return run;
	}

	[Fact]
	public void PickerListsTheInstallsAndChangeGameAsksAgain()
	{
		using var run = new ProgramRun();
		string text = "i76=" + I76Install.Build(Path.Combine(run.App, "i76")) + "\r\nnitro=" + NitroInstall.Build(Path.Combine(run.App, "nitro")) + "\r\n";
		foreach (MechWarriorGame game in new[] { MechWarriorGame.MW2, MechWarriorGame.GBL, MechWarriorGame.Mercs })
			text += Mw2Install.Section(game, Mw2Install.Build(Path.Combine(run.App, game.ToString()), game));
		File.WriteAllText(run.GameFolderTxt, text);
		run.Start();
		run.Frames(2);

		var picker = Assert.IsType<ShellGamePicker>(ShellMain.Instance.CurrentScreen);
		Assert.Equal(new[] { MechWarriorGame.MW2, MechWarriorGame.GBL, MechWarriorGame.Mercs, MechWarriorGame.Interstate76, MechWarriorGame.Interstate76Nitro },
			picker.Choices.Select(c => c.Game));
		Mw2Install.Pick(run, MechWarriorGame.GBL);
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Assert.Contains("lastgame=GBL", File.ReadAllText(run.GameFolderTxt));

		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "C", "G");	// Clan, Change Game...
		Mw2Install.Pick(run, MechWarriorGame.Interstate76Nitro);
		Assert.Equal(MechWarriorGame.Interstate76Nitro, MechWarriorGames.Current);
		Assert.Contains("lastgame=Interstate76Nitro", File.ReadAllText(run.GameFolderTxt));
	}

	[Fact]
	public void PickerWithNoInstallLabelsItsRowsAndTheTypedPath()
	{
		using var run = new ProgramRun();
		run.Start();
		run.Frames(2);
		Assert.Equal(new[] { "NO GAME FOUND (GAMEFOLDER.TXT)", "Install from disc...", "Quit" }, Labels());
		Mw2Install.Click(run, ShellGamePicker.RowCentre(0));	// Install from disc...
		run.Input("0 type nodisc");
		run.Frames(14);
		Assert.Contains("nodisc_", Labels());
	}

	/// <summary>The IMGUI labels shown, in the order they were made.</summary>
	private static string[] Labels() => Object.FindObjectsByType<ShellGuiLabel>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).Select(l => l.Text).ToArray();

	[Fact]
	public void QuitFromTheMenuEndsTheProgram()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "C", "F");	// Clan, Flee to Windows
		Assert.False(run.Frames(3));
	}

	[Fact]
	public void AudioSettingChangedIsKept()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "O", "A");	// Options, Audio...
		Mw2Install.Click(run, 424, 159);	// the music volume's "<"
		Mw2Install.Keys(run, "Enter");	// OK
		Assert.Equal(0.98f, JsonUtility.FromJson<AudioConfig.Settings>(PlayerPrefs.GetString("AudioConfig", "")).redbook, 3);
	}

	[Fact]
	public void VoiceSettingChangedIsKept()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "V", "S");	// Voice, Voice Settings...
		Mw2Install.Click(run, 424, 257);	// the squelch volume's "<"
		Mw2Install.Keys(run, "Enter");	// OK
		Assert.Equal(0.45f, JsonUtility.FromJson<VoiceConfig.Settings>(PlayerPrefs.GetString("VoiceConfig", "")).squelchVolume, 3);
	}

	[Fact]
	public void I76GameplaySettingChangedIsKept()
	{
		using var run = I76();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "G", "G", "Enter");	// past Change Game to Gameplay...
		Mw2Install.Click(run, 200, 186);	// the check box
		Mw2Install.Keys(run, "Enter");	// OK
		Assert.Equal(1, PlayerPrefs.GetInt("I76.FixRepairOverflow", 0));
	}

	[Fact]
	public void MessagePostedByAScreenReachesTheNextScreen()
	{
		using var run = I76();
		// No intro movie: the shell goes on to the main menu.
		var menu = Assert.IsType<I76MainMenu>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(run, 200, 300);	// TRIP opens its row
		Mw2Install.Click(run, 110, 350);	// TRAINING: no trip yet, so the launch goes back to the main menu
		Assert.IsType<I76MainMenu>(ShellMain.Instance.CurrentScreen);
		Assert.NotSame(menu, ShellMain.Instance.CurrentScreen);
	}
}
