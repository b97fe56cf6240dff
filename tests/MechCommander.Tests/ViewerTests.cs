using System.IO;
using MWImporter;
using UnityEngine;
using Xunit;

/// <summary>
/// The viewer scenes as the player opens them (--scene NAME) on a tiny MechWarrior 2 install:
/// a world (VIEWSCN1), an animated mech (VIEWMECH: the box chassis with a motion record and a reel
/// task), the BODY shape and a 2x2 16-bit cel, GRASS.
/// </summary>
[Collection("PlayerHost")]
public class ViewerTests : System.IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public ViewerTests() => Build(run.App);

	/// <summary>The install in p_app/mw2, named in p_app's gamefolder.txt.</summary>
	internal static void Build(string p_app)
	{
		using MemoryStream cel = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(cel);
		w.Write((short)2); w.Write((short)2);
		for (int i = 0; i < 4; i++)
			w.Write((ushort)0xF800);
		string install = Mw2Install.Build(Path.Combine(p_app, "mw2"), MechWarriorGame.MW2,
			("BWD", 14, new[] { ("VIEWSCN1.BWD", MissionInstall.Bwd()), ("VIEWMECH.BWD", MissionInstall.Mech(
				MissionInstall.Chunk("ANIM", 20, a => a.Write((short)-1)),
				MissionInstall.Chunk("TSK", 24, t => { t.Write((short)3); t.Write(0); t.Write(MissionInstall.Field("1;0,1,0", 10)); }))) }),
			("POLY", 1, new[] { ("BODY.WTB", MissionInstall.Box()) }),
			("CEL", 7, new[] { ("GRASS.CEL", cel.ToArray()) }));
		File.WriteAllText(Path.Combine(p_app, "gamefolder.txt"), "last=Classic\r\n" + Mw2Install.Section(MechWarriorGame.MW2, install));
	}

	public void Dispose() => run.Dispose();

	[Fact]
	public void MechViewerShowsTheArchivesFirstMech()
	{
		run.Start("MechViewer");
		run.Frames(5);
		Assert.NotNull(GameObject.Find("player VIEWMECH.BWD"));
	}

	[Fact]
	public void TextureViewerShowsTheFirstCel()
	{
		run.Start("TextureViewer");
		run.Frames(5);
		TextureViewer viewer = Object.FindAnyObjectByType<TextureViewer>();
		Assert.Equal(2, viewer.quad.material.mainTexture.width);
		Assert.StartsWith("GRASS", viewer.text.text);
	}

	[Fact]
	public void MeshPreviewShowsTheFirstShape()
	{
		run.Start("MeshPreview");
		run.Frames(5);
		Assert.NotNull(GameObject.Find("BODY.WTB"));
	}

	[Fact]
	public void I76WorldViewerLoadsAndRebuildsALowerCaseMission()
	{
		string install = I76Install.Build(Path.Combine(run.App, "i76"), ("miss16/t01.msn", I76Install.Mission(Vector3.zero)));
		File.WriteAllText(run.GameFolderTxt, "i76=" + install + "\r\n");
		run.Start("I76WorldViewer");
		run.Frames(3);
		// The list's first row, under the transpose toggle's.
		run.Input("0 click 100 " + (Screen.height - (10 + 22 + 10)));
		run.Frames(3);
		GameObject first = GameObject.Find("I76 t01");
		Assert.NotNull(first);
		// The transpose toggle, now under the builder's message (no sky without compute shaders), rebuilds it from the same file.
		run.Input("0 click 100 " + (Screen.height - (10 + 22 + 10)));
		run.Frames(3);
		Assert.True(first == null);
		Assert.NotNull(GameObject.Find("I76 t01"));
	}
}
