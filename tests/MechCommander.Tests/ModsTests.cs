using System;
using System.IO;
using System.Text;
using MekEngine.Player;
using UnityEngine;
using Xunit;

/// <summary>
/// Mods as the game reads them, from the Mods folder beside the game's: loadorder.txt enables
/// mod A, whose MW2.PRJ/SNDS holds a wave of a catalogue sound's name; mod B, not listed, holds
/// one too. The mission (MissionInstall, with sounds S1.SFL...) plays A's wave in the sound's stead.
/// </summary>
[Collection("PlayerHost")]
public class ModsTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public void Dispose() => run.Dispose();

	[Fact]
	public void ListedModsFileIsPlayedInPlaceOfTheArchives()
	{
		// The install's sounds hold the mech's power-up sound (the sim's 247, the catalogue's 248).
		string game = Path.Combine(run.App, "game");
		MissionInstall.Build(game);
		string mods = Path.Combine(run.App, "Mods");
		foreach ((string mod, int rate) in new[] { ("A", 22050), ("B", 8000) })
		{
			Directory.CreateDirectory(Path.Combine(mods, mod, "MW2.PRJ", "SNDS"));
			File.WriteAllBytes(Path.Combine(mods, mod, "MW2.PRJ", "SNDS", "S248.wav"), Wave(rate));
		}
		File.WriteAllText(Path.Combine(mods, "loadorder.txt"), "A\r\n");
		// The game's folder is the app's "game", so the Mods folder beside it is the app's.
		Program.Start(game, WorldScene.Scene);
		SimHandoff.Write("TESTMSN");
		// The mech powers up as the mission starts.
		Assert.True(run.Until(() => GameObject.Find("Effect sound 248") != null, 6000));
		Assert.Equal(22050, GameObject.Find("Effect sound 248").GetComponent<AudioSource>().clip.frequency);
	}

	[Theory]
	[InlineData("A")]
	[InlineData("")]
	public void ListedModsCelIsTheGroundInTheOriginalsPlace(string p_listed)
	{
		// The mission is a map BWD alone, whose texture 8, the ground, is MUD: a 2 x 2 8-bit cel.
		// Mod A holds a 4 x 4 16-bit MUD.CEL; it is listed or not.
		string game = Path.Combine(run.App, "game");
		string install = Mw2Install.Build(Path.Combine(game, "mw2"), MechWarriorGame.MW2,
			("BWD", 14, new[] { ("MUD0MAP.BWD", MissionInstall.Bwd(
				MissionInstall.Chunk("BMPJ", 20, w => { w.Write((short)1); w.Write(MissionInstall.Field("MUD", 10)); }),
				MissionInstall.Chunk("BMID", 12, w => w.Write((short)8)))) }),
			("CEL", 7, new[] { ("MUD.CEL", new byte[] { 2, 0, 2, 0, 0, 0, 0, 0, 1, 2, 3, 4 }) }));
		File.WriteAllText(Path.Combine(game, "gamefolder.txt"), Mw2Install.Section(MechWarriorGame.MW2, install));
		string cel = Path.Combine(run.App, "Mods", "A", "MW2.PRJ", "CEL");
		Directory.CreateDirectory(cel);
		using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(cel, "MUD.CEL"))))
		{
			w.Write((short)4); w.Write((short)4);
			for (int i = 0; i < 16; i++)
				w.Write((ushort)0xF800);
		}
		File.WriteAllText(Path.Combine(run.App, "Mods", "loadorder.txt"), p_listed + "\r\n");
		Program.Start(game, WorldScene.Scene);
		SimHandoff.Write("MUD0MAP");
		Texture2D ground = null;
		Assert.True(run.Until(() => (ground = GameObject.Find("Ground")?.GetComponent<MeshRenderer>()
			.sharedMaterial.GetTexture("_BaseColorMap") as Texture2D) != null, 6000));
		Assert.Equal(new Vector2Int(2, 2), TextureMods.LogicalSize(ground));
		Assert.Equal(p_listed == "A" ? 4 : 2, ground.width);
	}

	/// <summary>A wave of one 8-bit sample at p_rate.</summary>
	private static byte[] Wave(int p_rate)
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(37); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(p_rate); w.Write(p_rate); w.Write((short)1); w.Write((short)8);
		w.Write(Encoding.ASCII.GetBytes("data")); w.Write(1); w.Write((byte)128);
		return file.ToArray();
	}
}
