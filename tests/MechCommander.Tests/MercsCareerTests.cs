using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Demech2;
using MWImporter;
using MWImporter.BWD;
using Xunit;

/// <summary>A Mercenaries career through its shell as the player starts it, over a tiny install
/// with a 50-ton chassis's stock mech and shape in its catalogue, the factory's one mech in its MEK folder
/// and Tables/Mercs.json with that chassis, two
/// weapons, a hireable pilot, the dealer's stock and a planet; a career saved before the start
/// is taken up where it was.</summary>
[Collection("PlayerHost")]
public class MercsCareerTests
{
	private const string Tables = @"{
		""Chassis"": [ { ""Code"": ""tst"", ""Name"": ""TESTER"", ""Bwd"": ""TESTER"", ""Tons"": 50, ""Type"": 1, ""Price"": 1000000 } ],
		""Weapons"": [ { ""Name"": ""LASER"", ""Mass"": 100, ""Criticals"": 1, ""Price"": 20000 },
		               { ""Name"": ""AUTOCANNON"", ""Mass"": 800, ""Criticals"": 4, ""Price"": 90000, ""AmmoPrice"": 1000 } ],
		""Engines"": [ { ""Rating"": 250, ""Weight"": 1250 } ],
		""Pilots"": [ { ""Name"": ""WINGMAN"", ""Skills"": [ 3, 3, 3, 3, 3, 3, 3, 3 ] } ],
		""FactoryMechs"": [ ""tst01usr"" ],
		""DealerStock"": [ { ""Id"": 0, ""Kind"": 0, ""Count"": 1 }, { ""Id"": 1, ""Kind"": 1, ""Count"": 3 } ],
		""Planets"": [ { ""Name"": ""Testworld"", ""Scenario"": ""TESTSCN1"" } ],
		""Contracts"": [ ""RAN1"" ]
	}";


	/// <summary>A 50-ton mech at 81 kph (a 250 engine) with ten front, five rear and eight
	/// internal points a location, and an autocannon (code 101) in slot 0 of location 2.</summary>
	private static byte[] Mek()
	{
		byte[] b = new byte[24 + 8 * 40 + 8 + 50];
		void Put(int p_at, int p_value) => BitConverter.GetBytes(p_value).CopyTo(b, p_at);
		Put(0, 50); Put(4, 81); Put(12, 10); Put(16, 1);
		for (int i = 0; i < 8; i++) { Put(24 + i * 40, 10); Put(28 + i * 40, 5); Put(32 + i * 40, 8); }
		BitConverter.GetBytes((ushort)101).CopyTo(b, 24 + 2 * 40 + 12);
		Put(344, 101);
		Encoding.ASCII.GetBytes("Tester TST-1").CopyTo(b, 352);
		return b;
	}

	/// <summary>The shell over the install, with p_saved the career saved before, if any.</summary>
	private static ProgramRun Start(MercsGame p_saved = null, params (string Name, byte[] Data)[] p_missions)
	{
		var run = new ProgramRun();
		string folder = Mw2Install.Build(Path.Combine(run.App, "mercs"), MechWarriorGame.Mercs, ("MEK", 6, new[] { ("tst00std.mek", Mek()) }),
			("BWD", 14, new[] { ("TESTER.BWD", MissionInstall.Mech()) }), ("POLY", 1, new[] { ("BODY.WTB", MissionInstall.Box()) }), MissionInstall.Sounds);
		File.WriteAllBytes(Path.Combine(folder, "MEK", "tst01usr.mek"), Mek());
		foreach (var mission in p_missions) File.WriteAllBytes(Path.Combine(folder, "MISSIONS", mission.Name + ".BWD"), mission.Data);
		if (p_saved != null)
		{
			Directory.CreateDirectory(Path.Combine(run.App, "persistent", "Mercs"));
			p_saved.Save(Path.Combine(run.App, "persistent", "Mercs", "MERCS.SAV"));
		}
		Mw2Install.Play(run, MechWarriorGame.Mercs, folder, ("Mercs", Tables));
		return run;
	}

	/// <summary>A registered unit's career, at its newspaper.</summary>
	private static MercsGame Registered() => new MercsGame { Mode = 1, Registered = true, Funds = 100000, UnitName = "THE TESTERS" };

	/// <summary>From the newspaper to the office, then one of its doors.</summary>
	private static void ToOffice(ProgramRun p_run, int p_door)
	{
		Assert.IsType<MechCommander.MercsNews>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(p_run, 560, 450);	// the newspaper's exit
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Door(p_run, p_door);
	}

	[Fact]
	public void RegistrationMakesACareerThatIsSavedAndReadBack()
	{
		using var run = Start();
		Assert.IsType<MechCommander.MercsRegistration>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Keys(run, "A", "C", "E", "Enter");
		// The unit's name (the novice unit's, offered) is confirmed with the pointer on ACCEPT.
		Mw2Install.Move(run, 550, 450);
		Mw2Install.Keys(run, "Enter");
		Assert.Equal("ACE of HANSON'S ROUGHRIDERS", MercsText.Expand("\\P of \\M"));
		Assert.Equal(MercsShell.Registration, MercsGame.Current.PreviousScreen);
		ToOffice(run, 5);	// QUIT, which saves the career
		Assert.False(run.Frames(2));

		MercsGame back = MercsGame.Load(Path.Combine(run.App, "persistent", "Mercs", "MERCS.SAV"));
		Assert.True(back.Registered);
		Assert.Equal(new[] { "ACE", "WINGMAN" }, back.Pilots.ConvertAll(p => p.Name));
		MercsMech mech = Assert.Single(back.Mechs);
		Assert.Equal(new[] { 1, 3 }, back.Pilots.ConvertAll(p => p.Id));
		Assert.Equal(2, mech.Id);
		Assert.Equal("Tester TST-1", mech.Variant.Title);
		Assert.Equal(250, mech.Variant.Engine);
		Assert.Equal(101, mech.Variant.Criticals[2, 0]);
		Assert.Equal(new[] { 20000 }, back.ItemsForSale.ConvertAll(i => i.Price));
		Assert.Equal(3, back.AmmoForSale.Count);
		// The new career is offered the table's contracts.
		Assert.True(back.NewCampaign);
		Assert.Equal(new[] { "RAN1" }, back.SuccessMissions);
	}

	/// <summary>A contract: its briefing in a CTNT chunk.</summary>
	private static byte[] Contract(string p_text)
	{
		byte[] text = Encoding.ASCII.GetBytes(p_text + "\0");
		byte[] bwd = new byte[20 + text.Length];
		Encoding.ASCII.GetBytes("BWD").CopyTo(bwd, 0);
		BitConverter.GetBytes(bwd.Length).CopyTo(bwd, 4);
		Encoding.ASCII.GetBytes("CTNT").CopyTo(bwd, 12);
		BitConverter.GetBytes(8 + text.Length).CopyTo(bwd, 16);
		text.CopyTo(bwd, 20);
		return bwd;
	}

	[Fact]
	public void ContractTurnedToAndAcceptedIsTheNextMission()
	{
		MercsGame saved = Registered();
		saved.NewCampaign = saved.UseSuccessList = true;
		saved.SuccessMissions.AddRange(new[] { "CNT1", "CNT2" });
		using var run = Start(saved, ("CNT1", Contract("GUARD")), ("CNT2", Contract("RAID A DEPOT")));
		ToOffice(run, 0);	// CONTRACTS
		run.Frames(20);
		Assert.Equal(new[] { 5 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 180, 400);	// the next contract
		run.Frames(20);
		Assert.Equal(new[] { 12 * 6 }, Mw2Install.Lines());
		Mw2Install.Click(run, 450, 450);	// ACCEPT
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Assert.Equal(1, MercsGame.Current.NextMission);
		Assert.False(MercsGame.Current.NewCampaign);
	}

	/// <summary>A generated contract's own file: its CPGN, with its pay on success and on failure
	/// and its employer.</summary>
	private static byte[] Generated(int p_success, int p_fail, string p_employer)
	{
		byte[] bwd = new byte[12 + 160];
		Encoding.ASCII.GetBytes("BWD").CopyTo(bwd, 0);
		BitConverter.GetBytes(bwd.Length).CopyTo(bwd, 4);
		Encoding.ASCII.GetBytes("CPGN").CopyTo(bwd, 12);
		BitConverter.GetBytes(160).CopyTo(bwd, 16);
		BitConverter.GetBytes(p_success).CopyTo(bwd, 12 + 100);
		BitConverter.GetBytes(p_fail).CopyTo(bwd, 12 + 104);
		Encoding.ASCII.GetBytes(p_employer).CopyTo(bwd, 12 + 144);
		return bwd;
	}

	/// <summary>Kills every mech of the enemy's star (team 1), then runs until the shell is back.</summary>
	private static void BeatEnemyStar(ProgramRun p_run)
	{
		foreach (Player player in CombatSession.World.Players.Where(p => p.m_team == 1).ToList())
			SimMain.MechOf(player.m_index).KillMech(0);
		Assert.True(p_run.Until(() => SimHandoff.MissionResults != null, 1200));
		Assert.True(p_run.Until(() => ShellMain.Instance != null && ShellMain.Instance.CurrentScreen is MechCommander.MercsNews, 600));
	}

	[Fact]
	public void ContractTakenIsLaunchedFromTheOfficeAndPaidOnItsResult()
	{
		MercsGame saved = Registered();
		saved.NewCampaign = saved.UseSuccessList = true;
		saved.SuccessMissions.Add("RAN1");
		using var run = Start(saved, ("RAN1", Generated(50000, 10000, "FEDCOM")));
		// The player sits in the unit's mech.
		MercsGame game = MercsGame.Current;
		MercsMech mech = MercsMechs.Load("tst01usr");
		mech.Id = 2;
		mech.Pilot = 1;
		game.Mechs.Add(mech);
		game.Pilots.Add(new MercsPilot { Id = 1, Name = "ACE", Mech = 2, IsPlayer = true });
		ToOffice(run, 0);	// CONTRACTS
		Mw2Install.Click(run, 450, 450);	// ACCEPT
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Door(run, 6);	// LAUNCH, now that a contract is taken
		Assert.Equal("RAN1", File.ReadAllText(GameFiles.SimFile(SimHandoff.FileName)).TrimEnd('\0'));
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
		Assert.Equal("ACE", CombatSession.World.Players.Single(p => p.m_team == 0).m_name);
		Assert.Equal(3, CombatSession.World.Players.Count(p => p.m_team == 1));

		BeatEnemyStar(run);
		game = MercsGame.Current;
		Assert.Equal(100000 + 50000, game.Funds);
		Assert.Empty(game.SuccessMissions);
		Assert.True(game.NewCampaign);
		Assert.Contains("EMPLOYER: FEDCOM\\nMission successful", game.News);
		Assert.Contains("Destroy all enemy mechs. completed", game.News);
		Assert.Contains("PAY ON SUCCESS: 50,000", game.News);
		// Saved as it stands.
		Assert.Equal(150000, MercsGame.Load(Path.Combine(run.App, "persistent", "Mercs", "MERCS.SAV")).Funds);
	}

	[Fact]
	public void BuyingAndSellingAtTheDealerMovesFundsAndStock()
	{
		MercsGame saved = Registered();
		saved.Weapons.Add(new MercsItem { Id = 1, Price = 90000 });
		saved.ItemsForSale.Add(new MercsItem { Id = 0, Price = 20000 });
		using var run = Start(saved);
		ToOffice(run, 1);	// ARMS DEALER
		Mw2Install.Click(run, 300, 118);	// the laser for sale
		Mw2Install.Click(run, 330, 396);	// BUY
		Mw2Install.Click(run, 500, 118);	// the autocannon owned
		Mw2Install.Click(run, 530, 396);	// SELL
		Mw2Install.Click(run, 550, 450);	// EXIT
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);

		// A laser bought at 10% over its 20,000, an autocannon sold at its 90,000
		MercsGame game = MercsGame.Current;
		Assert.Equal(100000 - 22000 + 90000, game.Funds);
		Assert.Equal(new[] { 0 }, game.Weapons.ConvertAll(i => i.Id));
		Assert.Equal(new[] { 1 }, game.ItemsForSale.ConvertAll(i => i.Id));
	}

	[Fact]
	public void InventoryVisitedKeepsTheUnitsItems()
	{
		MercsGame saved = Registered();
		saved.Weapons.Add(new MercsItem { Id = 1, Price = 90000 });
		saved.Weapons.Add(new MercsItem { Id = 21, Price = 20000 });
		using var run = Start(saved);
		ToOffice(run, 2);	// INVENTORY
		Assert.IsType<MercsInventory>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(run, 550, 450);	// the exit
		Assert.IsType<ShellRoom>(ShellMain.Instance.CurrentScreen);
		Assert.Equal(new[] { 1, 21 }, MercsGame.Current.Weapons.ConvertAll(i => i.Id).OrderBy(i => i));
	}

	[Fact]
	public void InstantActionMissionIsWrittenAndItsSalvageLandsInTheInventory()
	{
		using var run = Start(Registered());
		ToOffice(run, 3);	// INSTANT ACTION
		Mw2Install.Keys(run, "Enter");	// no random mission settings saved yet
		Mw2Install.Click(run, 500, 405);	// LAUNCH
		Assert.Equal("RAN0", File.ReadAllText(GameFiles.SimFile(SimHandoff.FileName)).TrimEnd('\0'));
		Assert.Equal("Testworld", MercsRandomMissions.Current.Planet);
		Assert.Equal("tst00std", MercsRandomMissions.Current.EnemyMek(2));
		BwdLoadState.Current.Reset();
		MWBWDFile file = new MWBWDFile();
		using (BinaryReader r = new BinaryReader(File.OpenRead(GameFiles.SimFile("RAN0.BWD"))))
			file.Load(r);
		BWDNavP nav = Assert.Single(BwdLoadState.Current.navPs).Value;
		Assert.Equal("NAV ALPHA", nav.targetText);
		Assert.InRange(nav.coords.x, -1000f, 1000f);
		Assert.StartsWith("Destroy all enemy mechs.", Assert.Single(file.Tree.GetTags<BWDOrdr>()).briefing);

		// The mission's end: two wrecks, the second's location 2 (the autocannon's) without its
		// internal structure, and rolls that salvage whatever is left.
		MechConfig wreck = new MechConfig();
		foreach (MechSection section in wreck.m_sections)
		{
			section.m_internal = 8 << 16;
			section.m_armor[0] = 3 << 16;
		}
		MercsSalvageCapture.Add(new Player { m_config = "tst01usr" }, wreck);
		MercsSalvageCapture.Add(new Player { m_config = "tst01usr" }, new MechConfig());
		MissionEnd.Quit();
		foreach (MercsSalvageRecord record in MercsSalvage.FromSim)
			Array.Clear(record.Rolls, 0, record.Rolls.Length);
		run.Frames(10);

		MercsItem item = Assert.Single(MercsGame.Current.Weapons);
		Assert.Equal(1, item.Id);
		Assert.Equal(90000, item.Price);
		Assert.Null(MercsSalvage.FromSim);
	}

	[Fact]
	public void InstantActionIsPlayedWithBothStarsUntilTheEnemyStarIsBeaten()
	{
		using var run = Start(Registered());
		ToOffice(run, 3);	// INSTANT ACTION
		Mw2Install.Keys(run, "Enter");	// no random mission settings saved yet
		Mw2Install.Click(run, 500, 405);	// LAUNCH
		Assert.True(run.Until(() => CombatSession.World != null && !SimLoop.Loading, 6000));
		SceneModel world = CombatSession.World;
		Assert.Same(world.Sim, SimMain.g_world);
		// The player's star (team 0) and the enemy's (team 1), each read from its star file.
		Assert.Equal(new[] { 0, 1 }, world.Players.Select(p => p.m_team).Distinct().OrderBy(t => t));
		Assert.Equal(0, SimMain.g_localPlayerId);
		// The planet's scenario isn't in the install: the world holds the two stars alone, and
		// the mission stays open while the enemy's star stands.
		Assert.False(run.Until(() => MissionEnd.Resolved, 300));

		BeatEnemyStar(run);
		Assert.Equal(2, BitConverter.ToInt32(SimHandoff.MissionResults, 16));
	}

	[Fact]
	public void MechLabTakesACopyOfThePointsMech()
	{
		using var run = Start(Registered());
		ToOffice(run, 3);	// INSTANT ACTION
		Mw2Install.Keys(run, "Enter");	// no random mission settings saved yet
		Mw2Install.Click(run, 60, 450);	// MECH LAB
		MercsMech copy = MercsCustomize.InstantMech;
		Assert.Equal("tst00usr.mek", copy.File);
		Assert.Equal("Tester TST-1 #1", copy.Variant.VariantName);
		Assert.Equal("tst00usr", StarState.PlayerStar.Mechs[0].Variant);
	}

	[Fact]
	public void MechLabCopyTakesANameNoSavedVariantHas()
	{
		using var run = Start(Registered());
		// Saved variants 00 and 01 of the chassis, on a point never browsed.
		File.WriteAllBytes(Path.Combine(GameFiles.MekFolder, "tst00usr.mek"), Mek());
		ToOffice(run, 3);	// INSTANT ACTION
		Mw2Install.Keys(run, "Enter");	// no random mission settings saved yet
		Mw2Install.Click(run, 60, 450);	// MECH LAB
		Assert.Equal("tst02usr.mek", MercsCustomize.InstantMech.File);
	}
}
