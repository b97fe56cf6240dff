using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Demech2;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;
using Xunit;

/// <summary>A Mercenaries career over an app folder made here: Tables/Mercs.json with one
/// chassis, two weapons, a hireable pilot, the dealer's stock and a planet, and the factory's
/// one mech as a user variant in the app's mek folder.</summary>
[Collection("Mercs")]
public class MercsCareerTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "mercs-" + Guid.NewGuid().ToString("N"));

	private const string Tables = @"{
		""Chassis"": [ { ""Code"": ""tst"", ""Name"": ""TESTER"", ""Bwd"": ""TESTER"", ""Tons"": 50, ""Type"": 1, ""Price"": 1000000 } ],
		""Weapons"": [ { ""Name"": ""LASER"", ""Mass"": 100, ""Criticals"": 1, ""Price"": 20000 },
		               { ""Name"": ""AUTOCANNON"", ""Mass"": 800, ""Criticals"": 4, ""Price"": 90000, ""AmmoPrice"": 1000 } ],
		""Engines"": [ { ""Rating"": 250, ""Weight"": 1250 } ],
		""Pilots"": [ { ""Name"": ""WINGMAN"", ""Skills"": [ 3, 3, 3, 3, 3, 3, 3, 3 ] } ],
		""FactoryMechs"": [ ""tst01usr"" ],
		""DealerStock"": [ { ""Id"": 0, ""Kind"": 0, ""Count"": 1 }, { ""Id"": 1, ""Kind"": 1, ""Count"": 3 } ],
		""Planets"": [ { ""Name"": ""Testworld"", ""Scenario"": ""TESTSCN1"" } ]
	}";

	public MercsCareerTests()
	{
		string tables = Path.Combine(app, "Data", "StreamingAssets", "Tables");
		Directory.CreateDirectory(tables);
		Directory.CreateDirectory(Path.Combine(app, "mek"));
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(app, "Data", "StreamingAssets"));
		PlayerHost.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, typeof(MercsGame).Assembly, typeof(GameFs).Assembly);
		MechWarriorGames.Current = MechWarriorGame.Mercenaries;
		File.WriteAllText(Path.Combine(tables, "Mercs.json"), Tables);
		File.WriteAllBytes(Path.Combine(app, "mek", "tst01usr.mek"), Mek());
		MercsGame.Current = new MercsGame { Funds = 100000 };
	}

	public void Dispose()
	{
		MercsGame.Current = null;
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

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

	[Fact]
	public void RegistrationMakesACareerThatIsSavedAndReadBack()
	{
		// What the registration screen's accept does for a novice
		MercsGame game = MercsGame.Current;
		game.Registered = game.InProgress = true;
		game.Pilots.Add(new MercsPilot { Name = "ACE", Mech = -1, Id = MercsMechs.NextId(), IsPlayer = true });
		game.UnitName = "THE TESTERS";
		game.TakeFactoryMechs();
		game.HireEveryone();
		game.TakeDealerStock();
		game.Save(MercsGame.SaveFile);

		MercsGame.Current = MercsGame.Load(MercsGame.SaveFile);

		MercsGame back = MercsGame.Current;
		Assert.Equal("ACE of THE TESTERS", MercsText.Expand("\\P of \\M"));
		Assert.Equal(new[] { "ACE", "WINGMAN" }, back.Pilots.ConvertAll(p => p.Name));
		MercsMech mech = Assert.Single(back.Mechs);
		Assert.Equal(new[] { 1, 3 }, back.Pilots.ConvertAll(p => p.Id));
		Assert.Equal(2, mech.Id);
		Assert.Equal("Tester TST-1", mech.Variant.Title);
		Assert.Equal(250, mech.Variant.Engine);
		Assert.Equal(101, mech.Variant.Criticals[2, 0]);
		Assert.Equal(new[] { 20000 }, back.ItemsForSale.ConvertAll(i => i.Price));
		Assert.Equal(3, back.AmmoForSale.Count);
	}

	[Fact]
	public void BuyingAndSellingAtTheDealerMovesFundsAndStock()
	{
		MercsGame game = MercsGame.Current;
		game.TakeDealerStock();
		game.Weapons.Add(MercsItems.Make(1, MercsItem.Weapon));
		// The dealer's own steps, without its pictures: split, pick a row, buy or sell, close. Each
		// deal takes the last copy of its row, so no price box is drawn.
		const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
		MercsArmsDealer dealer = (MercsArmsDealer)Activator.CreateInstance(typeof(MercsArmsDealer), Own, null, new object[] { null }, null);
		object Call(string p_name, params object[] p_args) => typeof(MercsArmsDealer).GetMethod(p_name, Own).Invoke(dealer, p_args);
		List<MercsItem> Category(string p_side) => ((List<MercsItem>[])typeof(MercsArmsDealer).GetField(p_side, Own).GetValue(dealer))[0];
		Call("Split", game);
		MercsItemList owned = new MercsItemList(null, Category("inventory"), MercsItemList.Inventory, "", false, false);
		MercsItemList shelf = new MercsItemList(null, Category("sale"), MercsItemList.Sale, "", false, false);
		typeof(MercsArmsDealer).GetField("left", Own).SetValue(dealer, owned);
		typeof(MercsArmsDealer).GetField("right", Own).SetValue(dealer, shelf);

		shelf.Select(0);
		Call("Buy", game);
		owned.Select(owned.Rows.FindIndex(r => r.Id == 1));
		Call("Sell", game);
		Call("OnClose");

		// A laser bought at 10% over its 20,000, an autocannon sold at its 90,000
		Assert.Equal(100000 - 22000 + 90000, game.Funds);
		Assert.Equal(new[] { 0 }, game.Weapons.ConvertAll(i => i.Id));
		Assert.Equal(new[] { 1 }, game.ItemsForSale.ConvertAll(i => i.Id));
	}

	[Fact]
	public void RandomMissionIsWrittenAsABwdTheReadersReadBack()
	{
		// What the instant action screen asks for as it opens
		MercsRandomMissions.Config config = MercsRandomMissions.Current;
		config.Clear();
		MercsRandom.Seed(7);
		MercsRandomMissions.ShowError(MercsRandomMissions.Generate(config));
		MercsRandomMissions.PrepareWorld("RAN0");

		Assert.Equal("Testworld", config.Planet);
		Assert.Equal("tst00std", config.EnemyMek(2));
		BwdLoadState.Current.Reset();
		MWBWDFile file = new MWBWDFile();
		using (BinaryReader r = new BinaryReader(File.OpenRead(GameFiles.SimFile("RAN0.BWD"))))
			file.Load(r);
		BWDNavP nav = Assert.Single(BwdLoadState.Current.navPs).Value;
		Assert.Equal("NAV ALPHA", nav.targetText);
		Assert.InRange(nav.coords.x, -1000f, 1000f);
		Assert.StartsWith("Destroy all enemy mechs.", Assert.Single(file.Tree.GetTags<BWDOrdr>()).briefing);
	}

	[Fact]
	public void SalvageAfterAMissionLandsInTheInventory()
	{
		MechConfig wreck = new MechConfig();
		foreach (MechSection section in wreck.m_sections)
		{
			section.m_internal = 8 << 16;
			section.m_armor[0] = 3 << 16;
		}
		// Location 2, which holds the autocannon, lost its internal structure on the second wreck
		MechConfig gutted = new MechConfig();
		MercsSalvageCapture.Add(new Player { m_config = "tst01usr" }, wreck);
		MercsSalvageCapture.Add(new Player { m_config = "tst01usr" }, gutted);
		MercsSalvageCapture.Write();
		foreach (MercsSalvageRecord record in MercsSalvage.FromSim)
			Array.Clear(record.Rolls, 0, record.Rolls.Length);

		Assert.Equal(1, MercsSalvage.Take(MercsGame.Current));

		MercsItem item = Assert.Single(MercsGame.Current.Weapons);
		Assert.Equal(1, item.Id);
		Assert.Equal(MercsItem.Weapon, item.Kind);
		Assert.Equal(90000, item.Price);
		Assert.Null(MercsSalvage.FromSim);
	}
}
