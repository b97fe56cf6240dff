using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static NitroInstall;

/// <summary>
/// Nitro Riders as the player meets it: the program started on an app whose gamefolder.txt names
/// one install made here, driven by clicks on the menus' hotspots, each job to its result (a level
/// launched, a file written, a setting kept).
/// </summary>
[Collection("PlayerHost")]
public class NitroShellTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public void Dispose() => run.Dispose();

	private string Folder => Path.Combine(run.App, "nitro");

	private string Saved(string p_file) => Path.Combine(run.App, "persistent", p_file);

	private static IShellScreen Screen => ShellMain.Instance?.CurrentScreen;

	private void Click(int p_x, int p_y) => Mw2Install.Click(run, p_x, p_y);

	private bool Launched() => run.Until(() => SceneManager.GetActiveScene().name == I76WorldScene.Scene, 30);

	[Fact]
	public void IntroMoviesPlayThenTheMainMenuOpens()
	{
		// The intro movie, then the credits movie that its end posts.
		File.WriteAllText(run.GameFolderTxt, "nitro=" + Build(Folder, ("smk/introf01.smk", I76Install.Smk(5)), ("smk/credf01.smk", I76Install.Smk(5))) + "\r\n");
		run.Start();
		Assert.True(run.Until(() => GameObject.Find("Shell movie introf01") != null, 30));
		Assert.True(run.Until(() => GameObject.Find("Shell movie credf01") != null, 60));
		Assert.Null(Screen);
		Assert.True(run.Until(() => Screen is NitroMainMenu, 60));
	}

	[Fact]
	public void TrainingLaunchesItsMissionInTheTrainingCar()
	{
		Assert.True(Play(run, Build(Folder)));
		Click(199, 311);	// SINGLE PLAYER SCENARIOS opens the character row
		Click(196, 379);	// LAUNCH TRAINING
		Assert.True(Launched());
		Assert.Equal(NitroMainMenu.TrainingMission, I76WorldHandoff.Mission);
		Assert.Equal(Car("vppa01"), I76WorldHandoff.Vcf);
	}

	[Fact]
	public void ScenarioOfTheChosenCharacterLaunches()
	{
		Assert.True(Play(run, Build(Folder, ("addon/SCENARIO.DAT", Encoding.ASCII.GetBytes("CHAR Taurus\r\nMISS 1\r\nFirst Blood,p01.msn,0,0\r\n")))));
		Click(199, 311);	// SINGLE PLAYER SCENARIOS
		Click(88, 351);		// TAURUS
		Assert.True(run.Until(() => Screen is NitroScenario, 10));
		Click(300, 462);	// into the first mission's area
		Assert.True(Launched());
		Assert.Equal("p01.msn", I76WorldHandoff.Mission);
		Assert.Equal(NitroShell.ShellScenario, I76WorldHandoff.ShellResult);
		Assert.Equal("Taurus", I76WorldHandoff.Driver);
		// No car saved yet: the first scenario car.
		Assert.Equal(Car("valepre1"), I76WorldHandoff.Vcf);
	}

	[Fact]
	public void InstantMeleeIsPlayedThenItsScoresShow()
	{
		Assert.True(Play(run, Build(Folder, ("miss16/a01.cbt", I76Install.Mission(Vector3.zero)))));
		Click(469, 311);	// ROADWARS MELEE
		Click(524, 351);	// QUICK FIRE SINGLE
		Assert.True(run.Until(() => Screen is NitroInstantMelee, 10));
		Click(300, 462);	// enter the arena
		Assert.True(run.Until(() => I76Install.Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		Assert.Equal("a01.cbt", I76WorldHandoff.Mission);
		Assert.Equal(Car("vagrapl1"), I76WorldHandoff.Vcf);
		// The player and one opponent, whose car goes to the level in nitmcar.def.
		Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Saved("Nitro/nitmcar.def")), 0));
		// Escape, then Abort Mission (the third entry of its page) and Yes.
		run.Input("0 key Escape\n3 key Enter\n6 key DownArrow\n9 key DownArrow\n12 key Enter\n15 key Enter");
		Assert.True(run.Until(() => Screen is NitroMeleeScores, 60));
		Assert.Equal("Unknown", Encoding.ASCII.GetString(File.ReadAllBytes(Saved("Nitro/NSCORE.DAT")), 16, 7));
	}

	[Fact]
	public void PartsCatalogGoesBackToTheGarageItWasOpenedFrom()
	{
		Assert.True(Play(run, Build(Folder)));
		Click(469, 311);	// ROADWARS MELEE
		Click(524, 351);	// QUICK FIRE SINGLE
		Click(536, 428);	// the melee's garage
		Assert.True(run.Until(() => Screen is NitroGarage, 10));
		Click(240, 460);	// the parts catalog
		Assert.True(run.Until(() => Screen is NitroPartsCatalog, 10));
		Click(318, 460);	// back
		Assert.True(run.Until(() => Screen is NitroGarage, 10));
		Click(561, 460);	// the garage's back: the melee again
		Assert.True(run.Until(() => Screen is NitroInstantMelee, 10));
	}

	[Fact]
	public void ControlConfigurationIsSavedToInputMap()
	{
		Assert.True(Play(run, Build(Folder)));
		Click(71, 40);		// OPTIONS
		Click(230, 214);	// Control Configuration
		Click(240, 55);		// the throttle_up row waits for a key
		Mw2Install.Keys(run, "A");
		Click(400, 460);	// save
		Assert.Matches(@"throttle_up \{\n\s+\+ keyboard\s+A\n", File.ReadAllText(Saved("Nitro/input.map")));
	}

	[Fact]
	public void PlayOptionsAreKept()
	{
		Assert.True(Play(run, Build(Folder)));
		Click(71, 40);		// OPTIONS
		Click(220, 122);	// Play Options
		int difficulty = I76Settings.Difficulty;
		Click(300, 328);	// the difficulty steps on
		Click(355, 441);	// Done
		Assert.Contains("\"Nitro.Difficulty\": " + (difficulty + 1) % 3, File.ReadAllText(Saved("PlayerPrefs.json")));
	}

	[Fact]
	public void ScenarioListScrollsToTheSeventhMission()
	{
		var missions = new StringBuilder("CHAR Taurus\r\nMISS 7\r\n");
		for (int i = 1; i <= 7; i++) missions.Append($"Mission {i},p0{i}.msn,0,0\r\n");
		Assert.True(Play(run, Build(Folder, ("addon/SCENARIO.DAT", Encoding.ASCII.GetBytes(missions.ToString())))));
		Click(199, 311);	// SINGLE PLAYER SCENARIOS
		Click(88, 351);		// TAURUS
		Assert.True(run.Until(() => Screen is NitroScenario, 10));
		Click(18, 259);		// the mission list's scroll down
		Click(100, 244);	// the sixth row shown, now the seventh mission
		Click(300, 462);	// into its area
		Assert.True(Launched());
		Assert.Equal("p07.msn", I76WorldHandoff.Mission);
	}

	[Fact]
	public void ControlConfigurationKeepsAKeyBesideAButtonOnTheOtherHalf()
	{
		Assert.True(Play(run, Build(Folder)));
		Click(71, 40);		// OPTIONS
		Click(230, 214);	// Control Configuration
		Click(240, 70);		// the throttle_down row waits for a key
		Mw2Install.Keys(run, "Z");
		Click(240, 55);		// the throttle_up row waits ...
		Click(240, 55);		// ... and takes the left mouse button
		Click(400, 460);	// save
		string map = File.ReadAllText(Saved("Nitro/input.map"));
		Assert.Matches(@"throttle_up \{\n\s+\+ Mouse\s+LeftBtn\n", map);
		Assert.Matches(@"throttle_down \{\n\s+\+ keyboard\s+Z\n", map);
	}
}
