using System;
using System.IO;
using System.Text;
using Xunit;

/// <summary>The MechWarrior 2 family's shell as the player starts it: each game from a tiny
/// install, the Wolf's training, briefing and archive, and the Ghost Bears' debrief.</summary>
[Collection("PlayerHost")]
public class Mw2ShellTests
{
	[Theory]
	[InlineData(MechWarriorGame.MW2)]
	[InlineData(MechWarriorGame.GBL)]
	[InlineData(MechWarriorGame.Mercs)]
	public void EachGameStartsAtItsFirstScreen(MechWarriorGame p_game)
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, p_game, Mw2Install.Build(Path.Combine(run.App, "game"), p_game));
		Assert.Equal(p_game, MechWarriorGames.Current);
		if (p_game == MechWarriorGame.Mercs) Assert.IsType<MechCommander.MercsRegistration>(ShellMain.Instance.CurrentScreen);
		else Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
	}

	/// <summary>The launch's hand-off to the sim: its command line.</summary>
	private static string Launched(ProgramRun p_run) =>
		File.ReadAllText(Path.Combine(p_run.App, "persistent", "Classic", SimHandoff.FileName)).TrimEnd('\0');

	[Fact]
	public void TrainingMissionPickedIsLaunched()
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2));
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 0);	// TRAINING
		Assert.IsType<CadetTrainingScreen>(ShellMain.Instance.CurrentScreen);
		run.Frames(2);
		Mw2Install.Keys(run, "Enter");	// the QuickTips
		Mw2Install.Click(run, 540, 25);	// NAV COMPUTER
		run.Frames(2);
		Assert.Equal("tnw1SCN1", Launched(run));
	}

	/// <summary>The roster file the clans' pilots are kept in.</summary>
	private static string Roster(ProgramRun p_run) => Path.Combine(p_run.App, "persistent", "Classic", "MW2REG.CFG");

	/// <summary>A roster whose one pilot, in use and active, is the Wolf's, at p_mission of his trek.</summary>
	private static void WolfPilotAt(ProgramRun p_run, int p_mission)
	{
		byte[] roster = new byte[20 * 60];
		int[] record = { 1, 1, 0, p_mission };
		for (int i = 0; i < record.Length; i++) BitConverter.GetBytes(record[i]).CopyTo(roster, i * 4);
		Directory.CreateDirectory(Path.GetDirectoryName(Roster(p_run)));
		File.WriteAllBytes(Roster(p_run), roster);
	}

	[Fact]
	public void ClanPilotWinsHisMissionAndIsBriefedOnTheNextAfterARestartToo()
	{
		using var run = new ProgramRun();
		MissionInstall.BuildWith(run.App, new[] { "YELLSCN1" }, ("YELLBRF1.BWD", Mw2Install.Briefing("PYRE LIGHT")),
			("ORANBRF1.BWD", Mw2Install.Briefing("FLAME TONGUE")), ("PINKBRF1.BWD", Mw2Install.Briefing("SILENT THUNDER")));
		run.Start();
		run.Frames(10);
		Mw2Install.Door(run, 0);	// WOLF: a new install's roster, no pilot yet
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.Equal(new[] { 10 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 320, 460);	// LAUNCH
		Assert.Equal("yellSCN1", Launched(run));
		// Won through the sim's own end: the enemy destroyed meets the objective.
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
		Demech2.SimMain.MechOf(1).KillMech(0);
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is GblDebriefScreen, 1500));
		Mw2Install.Click(run, 40, 300);	// the exit: to the ready room
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.Equal(new[] { 12 * 6 }, Mw2Install.Lines());
		Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Roster(run)), 12));

		// Started again: the Wolf's pilot is on his second mission, the Jade Falcon's on his first.
		run.Start();
		run.Frames(10);
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.Equal(new[] { 12 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 480, 460);	// ABORT
		Mw2Install.Door(run, 1);	// CLAN HALL
		Mw2Install.Door(run, 3);	// MAIN MENU
		Mw2Install.Door(run, 1);	// JADE FALCON
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.Equal(new[] { 14 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 320, 460);	// LAUNCH
		Assert.Equal("pinkSCN1", Launched(run));
	}

	[Fact]
	public void ClanPilotWinningHisTrialWithAKillIsPromotedAndKeepsHisHonorAndKills()
	{
		using var run = new ProgramRun();
		WolfPilotAt(run, 4);	// his first trial
		MissionInstall.BuildWith(run.App, new[] { "JENNSCN1" }, ("JENNBRF1.BWD", Mw2Install.Briefing("TRIAL")));
		run.Start();
		run.Frames(10);
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Mw2Install.Click(run, 320, 460);	// LAUNCH
		Assert.Equal("jennSCN1", Launched(run));
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
		// The enemy, seen (a unit's options 4096), is killed by the player.
		Demech2.SimMain.MechOf(1).PlayerFlags |= 4096;
		Demech2.SimMain.MechOf(1).KillMech(0);
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is GblDebriefScreen, 1500));
		// The roster's record: mission, rank, honor and kills.
		byte[] saved = File.ReadAllBytes(Roster(run));
		Assert.Equal(5, BitConverter.ToInt32(saved, 12));
		Assert.True(BitConverter.ToInt32(saved, 16) > 0);
		Assert.True(BitConverter.ToInt32(saved, 20) > 0);
		Assert.Equal(1, BitConverter.ToInt32(saved, 24));
	}

	[Fact]
	public void LostMissionIsBriefedAgain()
	{
		using var run = new ProgramRun();
		string folder = Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2);
		Mw2Install.Prj(folder, ("BWD", ShellBwd.TableBwd, new[] { ("YELLBRF1.BWD", Mw2Install.Briefing("PYRE LIGHT")) }));
		Mw2Install.Play(run, MechWarriorGame.MW2, folder);
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Mw2Install.Click(run, 320, 460);	// LAUNCH
		// The sim's end: the mission failed.
		byte[] results = new byte[2516];
		BitConverter.GetBytes(3).CopyTo(results, 16);
		SimHandoff.WriteMissionResults(results);
		MissionEnd.Quit();
		run.Frames(10);
		Assert.IsType<GblDebriefScreen>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(run, 40, 300);	// the exit
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.Equal(new[] { 10 * 6 }, Mw2Install.Lines());
		Assert.Equal(0, PilotRoster.CurrentPilot.Mission);
	}

	[Fact]
	public void RetiredPilotIsLaunchedNowhere()
	{
		using var run = new ProgramRun();
		WolfPilotAt(run, 16);	// "Retired"
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2));
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 2);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING
		run.Frames(5);
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Assert.False(File.Exists(Path.Combine(run.App, "persistent", "Classic", SimHandoff.FileName)));
	}

	[Fact]
	public void GblBriefingWithNoKnownMissionLaunchesNothing()
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.GBL, Mw2Install.Build(Path.Combine(run.App, "gbl"), MechWarriorGame.GBL));
		var pilot = new GblPilot { Name = "ACE" };
		GblPilots.Current = pilot;
		GblPilots.All.Add(pilot);
		Mw2Install.Door(run, 0);	// GHOST BEAR
		Mw2Install.Door(run, 0);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING: the shipped table names no mission
		run.Frames(5);
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Assert.False(File.Exists(Path.Combine(run.App, "persistent", "GBL", SimHandoff.FileName)));
	}

	[Fact]
	public void ArchivePagesTurnAndExitToTheClanHall()
	{
		using var run = new ProgramRun();
		string folder = Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2);
		Mw2Install.Database(Path.Combine(folder, "ARCHWO.MW2"), (1, Encoding.ASCII.GetBytes("ONE\\n\\sTHE SECOND\0")));
		Mw2Install.Play(run, MechWarriorGame.MW2, folder);
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 1);	// ARCHIVE
		Assert.IsType<ArchiveScreen>(ShellMain.Instance.CurrentScreen);
		Assert.Equal(new[] { 3 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 518, 388);	// NEXT PAGE
		Assert.Equal(new[] { 10 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 320, 460);	// EXIT
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
	}

	[Fact]
	public void DebriefAfterAMissionWonSettlesThePilotsCareer()
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.GBL, Mw2Install.Build(Path.Combine(run.App, "gbl"), MechWarriorGame.GBL),
			("Gbl", "{\"Missions\": [{\"Scenario\": \"gb01SCN1\"}]}"));
		// The campaign's pilot, whom no screen of the program enrols yet.
		var pilot = new GblPilot { Name = "ACE" };
		GblPilots.Current = pilot;
		GblPilots.All.Add(pilot);
		Mw2Install.Door(run, 0);	// GHOST BEAR
		Mw2Install.Door(run, 0);	// READY ROOM
		Mw2Install.Door(run, 0);	// BRIEFING: none on file, so the mission launches
		run.Frames(5);
		// The sim's end: a mission won, its one primary objective met.
		byte[] results = new byte[2516];
		BitConverter.GetBytes(1).CopyTo(results, 4);
		BitConverter.GetBytes(2).CopyTo(results, 16);
		BitConverter.GetBytes(1).CopyTo(results, 20);
		BitConverter.GetBytes(1).CopyTo(results, 24);
		SimHandoff.WriteMissionResults(results);
		MissionEnd.Quit();
		run.Frames(10);
		Assert.IsType<GblDebriefScreen>(ShellMain.Instance.CurrentScreen);
		Assert.StartsWith("ACE|1|", File.ReadAllText(Path.Combine(run.App, "persistent", "GBL", "gblpilots.txt")));
		Assert.True(pilot.Honor > 0);
		Mw2Install.Click(run, 40, 300);	// the exit
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
	}

	[Fact]
	public void ArchivePageKeepsEveryWordWithinItsBox()
	{
		using var run = new ProgramRun();
		string folder = Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2);
		// The box is 454 wide: a leading space, a word wider than the box, and a last word that
		// no longer fits beside a 72-letter one.
		string text = " " + new string('W', 80) + " " + new string('X', 72) + " LAST\0";
		Mw2Install.Database(Path.Combine(folder, "ARCHWO.MW2"), (1, Encoding.ASCII.GetBytes(text)));
		Mw2Install.Play(run, MechWarriorGame.MW2, folder);
		Mw2Install.Door(run, 0);	// WOLF
		Mw2Install.Door(run, 1);	// ARCHIVE
		Assert.Equal(new[] { 81 * 6, 73 * 6, 4 * 6 }, Mw2Install.Lines());
	}
}
