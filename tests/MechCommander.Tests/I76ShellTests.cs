using System;
using System.IO;
using UnityEngine;
using Xunit;
using static I76Install;

/// <summary>
/// The Interstate '76 shell as the player meets it: the program started on an app whose
/// gamefolder.txt names one install made here, driven by clicks on the menus' hotspots.
/// </summary>
[Collection("PlayerHost")]
public class I76ShellTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public void Dispose() => run.Dispose();

	private string Folder => Path.Combine(run.App, "i76");

	private string Saved(string p_file) => Path.Combine(run.App, "persistent", "I76", p_file);

	private static IShellScreen Screen => ShellMain.Instance.CurrentScreen;

	private void Click(int p_x, int p_y) => Mw2Install.Click(run, p_x, p_y);

	[Fact]
	public void IntroPlaysThenAMissingCreditsMovieGoesOnToTheMainMenu()
	{
		Play(run, Build(Folder, ("smk/introf01.smk", Smk(10))));
		// The movie runs its second through, then the menu comes.
		run.Frames(40);
		Assert.True(ShellFullscreenVideo.Playing);
		Assert.Null(Screen);
		Assert.True(run.Until(() => Screen is I76MainMenu, 30));
	}

	[Fact]
	public void NewTripLaunchesTheFirstMissionWithTheTripsCar()
	{
		Play(run, Build(Folder, ("miss16/t01.msn", Mission(new Vector3(0, 0, 50)))));
		Click(217, 311);	// TRIP opens its row
		Click(185, 351);	// NEW
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		Assert.Equal("t01.msn", I76WorldHandoff.Mission);
		Assert.Equal(I76WorldHandoff.ShellTrip, I76WorldHandoff.ShellResult);
		Assert.True(Vector3.Distance(Level().GetComponent<I76CombatWorld>().Player.Body.Sim.Position, new Vector3(0, 0, 50)) < 2f);
	}

	[Fact]
	public void LoadedBookmarkResumesTheTripAndASaveAddsOne()
	{
		// savegame.dir: one entry, mission 12 failed, in save001.cmp (a blank car and no parts).
		byte[] directory = Ints(64, (0, 1), (4, 12), (56, I76Trip.Failed));
		Text(directory, 8, "old");
		Text(directory, 40, "save001");
		Directory.CreateDirectory(Saved(""));
		File.WriteAllBytes(Saved("savegame.dir"), directory);
		File.WriteAllBytes(Saved("save001.cmp"), new byte[2244 + 8]);
		Play(run, Build(Folder));
		Click(217, 311);	// TRIP
		Click(276, 351);	// LOAD
		Click(300, 190);	// the first bookmark
		Click(335, 424);	// Load
		run.Frames(2);
		Assert.IsType<I76NextMission>(Screen);
		Assert.Equal(12, I76Trip.Mission);
		Click(378, 282);	// the statistics' save
		Click(300, 138);	// the name line
		Mw2Install.Keys(run, "N", "E", "W", "Enter");
		Click(335, 424);	// Save
		Assert.Equal(new[] { "old", "new" }, I76Trip.Bookmarks().ConvertAll(b => b.Description));
		Assert.Equal(12, I76Trip.Bookmarks()[1].Mission);
	}

	/// <summary>MELEE, AUTO, then INSTANT: the instant melee screen.</summary>
	private void InstantMelee(params (string Path, byte[] Data)[] p_files)
	{
		// i76car.def: the one car, its three variants.
		byte[] cars = Ints(32, (0, 1), (8, 3), (12, 3));
		Text(cars, 16, "valepre");
		Directory.CreateDirectory(Saved(""));
		File.WriteAllBytes(Saved("i76car.def"), cars);
		Play(run, Build(Folder, p_files));
		Click(447, 311);	// MELEE
		Click(490, 351);	// AUTO
		Click(531, 379);	// INSTANT
		Assert.IsType<I76InstantMelee>(Screen);
	}

	/// <summary>The first arena: the player's start and a spawn point for the opponent.</summary>
	private static (string, byte[]) Arena() => ("miss16/m01.msn", Mission(Vector3.zero, Object("spawn", new Vector3(0, 0, 80), 180f, 0)));

	[Fact]
	public void InstantMeleeEntersTheArenaWithTheChosenCarAndAnOpponent()
	{
		InstantMelee(Arena());
		Click(299, 462);	// GO
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		Assert.Equal("m01.msn", I76WorldHandoff.Mission);
		Assert.Equal(2, Level().GetComponent<I76CombatWorld>().Cars.Count);
		Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Saved("multicar.def")), 0));
	}

	[Fact]
	public void GarageSavesARenamedVariantAsANewOne()
	{
		InstantMelee();
		Assert.Equal("testcarnew", I76VehicleDef.Read(GarageRenamedNewAndSaved()).Variant);
		Assert.IsType<I76InstantMelee>(Screen);
	}

	/// <summary>GARAGE on the instant melee's car, renamed NEW and saved with a Yes: the saved
	/// valepre4.vcf.</summary>
	private byte[] GarageRenamedNewAndSaved()
	{
		Click(536, 428);	// GARAGE
		Assert.IsType<I76Garage>(Screen);
		Click(334, 26);		// the variant's name
		Mw2Install.Keys(run, "N", "E", "W", "Enter");
		Click(400, 460);	// DONE
		Mw2Install.Keys(run, "Enter");	// Yes, save (as the new variant, or over it)
		return File.ReadAllBytes(Saved("addon/valepre4.vcf"));
	}

	/// <summary>A car file's front, middle and rear axle names.</summary>
	private static string[] Axles(byte[] p_vcf)
	{
		foreach ((string tag, int at, _) in I76Catalog.Chunks(p_vcf))
			if (tag == "VCFC")
				return new[] { I76Catalog.Text(p_vcf, at + 54, 13), I76Catalog.Text(p_vcf, at + 67, 13), I76Catalog.Text(p_vcf, at + 80, 13) };
		return null;
	}

	[Fact]
	public void GarageSaveKeepsEveryDefenceOnItsOwnSide()
	{
		// Variant 1 as an add-on file, a different value on every defence.
		byte[] car = Vcf();
		for (int i = 0; i < 8; i++)
			BitConverter.GetBytes(101 + i).CopyTo(car, 8 + 93 + i * 4);
		Directory.CreateDirectory(Saved("addon"));
		File.WriteAllBytes(Saved("addon/valepre1.vcf"), car);
		InstantMelee();
		Assert.Equal(I76VehicleDef.Read(car).Defense, I76VehicleDef.Read(GarageRenamedNewAndSaved()).Defense);
	}

	[Fact]
	public void GarageSaveKeepsTheAxlesAndLeavesTheCatalogsTireAlone()
	{
		InstantMelee();
		I76Catalog.Record tire = I76Catalog.ByFile(I76Catalog.Wheel, "tire.wdf");
		Assert.Equal(new[] { "tire.wdf", "null", "tire.wdf" }, Axles(GarageRenamedNewAndSaved()));
		Assert.Equal("tire.wdf", tire.File);
	}

	[Fact]
	public void PartsCatalogOpensFromTheGarageAndGoesBackToIt()
	{
		InstantMelee();
		Click(536, 428);	// GARAGE
		Click(240, 460);	// the parts catalog
		Assert.IsType<I76PartsCatalog>(Screen);
		Click(318, 460);	// BACK
		Assert.IsType<I76Garage>(Screen);
	}

	[Fact]
	public void MeleeAbortedFromTheLevelMenuShowsItsScore()
	{
		InstantMelee(Arena());
		Click(299, 462);	// GO
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		// The level's menu: Abort Mission, its third row (Abort Mission), then Yes.
		Mw2Install.Keys(run, "Escape", "Enter", "DownArrow", "DownArrow", "Enter", "Enter");
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is I76MeleeScores, 60));
		byte[] scores = File.ReadAllBytes(Saved("NSCR.DAT"));
		Assert.Equal(1, BitConverter.ToInt32(scores, 0));
		Assert.Equal("Unnamed", I76Catalog.Text(scores, 8, 32));
	}

	[Fact]
	public void PickedScenarioStartsAndItsWinIsRecordedInVictoryRecAndKeptAfterARestart()
	{
		byte[] cars = Ints(32, (0, 1), (8, 3), (12, 3));
		Text(cars, 16, "valepre");
		Directory.CreateDirectory(Saved(""));
		File.WriteAllBytes(Saved("i76car.def"), cars);
		string install = Build(Folder, ("miss16/s02.msn", Mission(Vector3.zero, I76WorldTests.WinAfterTwoSeconds())));
		Play(run, install);
		Click(447, 311);	// MELEE
		Click(490, 351);	// AUTO
		Click(437, 379);	// SCENARIO
		Click(100, 173);	// the second scenario, Mondo Burger
		Click(299, 462);	// START
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		Assert.Equal("s02.msn", I76WorldHandoff.Mission);
		Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Saved("user.mel")), 0));
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is I76AutoMelee, 600));
		byte[] won = File.ReadAllBytes(Saved("victory.rec"));
		Assert.Equal(0, BitConverter.ToInt32(won, 8));		// Mondo Burger's car, the first
		Assert.NotEqual(-1, BitConverter.ToInt32(won, 12));	// and its weight
		// The program again, on the same app: the scenario screen keeps the record.
		foreach (GameObject left in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			if (left != null && left.transform.parent == null) UnityEngine.Object.DestroyImmediate(left);
		Play(run, install);
		Click(447, 311);	// MELEE
		Click(490, 351);	// AUTO
		Click(437, 379);	// SCENARIO
		Assert.IsType<I76AutoMelee>(Screen);
		Assert.Equal(won, File.ReadAllBytes(Saved("victory.rec")));
	}

	[Fact]
	public void MeleeWaveComesBackAfterTheLastWreckGoesWithoutAnException()
	{
		InstantMelee(Arena());
		Click(299, 462);	// GO
		Assert.True(run.Until(() => Level()?.GetComponent<I76CombatWorld>()?.Player != null, 60));
		I76CombatWorld combat = Level().GetComponent<I76CombatWorld>();
		TextWriter console = Console.Error;
		var log = new StringWriter();
		Console.SetError(log);
		try
		{
			combat.Kill(combat.Cars.Find(c => c != combat.Player));
			Assert.True(run.Until(() => combat.Cars.Count == 3, 1200));
			run.Frames(10);
		}
		finally
		{
			Console.SetError(console);
		}
		Assert.DoesNotContain("Exception", log.ToString());
		Assert.False(combat.Cars[2].Destroyed);
	}

	[Fact]
	public void ControlConfigurationSavesAReboundKey()
	{
		Play(run, Build(Folder));
		Click(71, 40);		// OPTIONS
		Click(210, 214);	// Control Configuration
		Click(250, 55);		// the first row, throttle up
		Mw2Install.Keys(run, "Q");
		Click(400, 460);	// Save
		string map = File.ReadAllText(Saved("input.map"));
		Assert.Matches(@"throttle_up \{\n   \+ keyboard\s+Q\n", map);
	}

	// ---- the garage's overwrite ----

	[Fact]
	public void GarageRenameToAnAddedVariantsNameOverwritesThatVariant()
	{
		// i76car.def: the car's three variants and one added, valepre4, named testcarnew.
		byte[] cars = Ints(32, (0, 1), (8, 4), (12, 3));
		Text(cars, 16, "valepre");
		byte[] added = Vcf();
		Text(added, 8, "testcarnew");
		Directory.CreateDirectory(Saved("addon"));
		File.WriteAllBytes(Saved("i76car.def"), cars);
		File.WriteAllBytes(Saved("addon/valepre4.vcf"), added);
		Play(run, Build(Folder));
		Click(447, 311);	// MELEE
		Click(490, 351);	// AUTO
		Click(531, 379);	// INSTANT
		byte[] saved = GarageRenamedNewAndSaved();	// over valepre4
		Assert.IsType<I76InstantMelee>(Screen);
		Assert.False(File.Exists(Saved("addon/valepre3.vcf")));
		Assert.NotEqual(added, saved);
	}

	[Fact]
	public void MakePickedAfterTheSelectedOpponentIsRemovedIsThePlayersCar()
	{
		// i76car.def: valepre, then vastryd with its one variant an add-on file.
		byte[] cars = Ints(60, (0, 2), (8, 3), (12, 3), (36, 1), (40, 1));
		Text(cars, 16, "valepre");
		Text(cars, 44, "vastryd");
		Directory.CreateDirectory(Saved("addon"));
		File.WriteAllBytes(Saved("i76car.def"), cars);
		File.WriteAllBytes(Saved("addon/vastryd1.vcf"), Vcf());
		Play(run, Build(Folder, Arena()));
		Click(447, 311);	// MELEE
		Click(490, 351);	// AUTO
		Click(531, 379);	// INSTANT
		Click(50, 345);		// the opponent's row
		Click(158, 295);	// minus: the opponent goes, the player is selected again
		Click(615, 407);	// the make
		Click(306, 192);	// its second row, vastryd
		Click(299, 462);	// GO
		Assert.Equal("vastryd1.vcf", I76WorldHandoff.VcfName);
		Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Saved("user.mel")), 4));
	}
}
