using System.Globalization;
using System.IO;
using MWImporter;
using UnityEngine;
using Xunit;

/// <summary>
/// The viewers' panels clicked as a person clicks them: rows 20 pixels high with 2 between, from
/// the panel's top left (10, 10). The Interstate '76 world viewer lists two missions; the mech
/// viewer's archive holds a world and two animated mechs.
/// </summary>
[Collection("PlayerHost")]
public class ViewerPanelTests : System.IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public void Dispose() => run.Dispose();

	/// <summary>A left click at p_x, p_y from the screen's top left, then the frames it takes.</summary>
	private void Click(float p_x, float p_y)
	{
		run.Input(string.Format(CultureInfo.InvariantCulture, "0 click {0} {1}", p_x, Screen.height - p_y));
		run.Frames(3);
	}

	[Fact]
	public void I76WorldViewerLoadsTheMissionClickedInItsList()
	{
		byte[] mission = I76Install.Mission(Vector3.zero);
		string install = I76Install.Build(Path.Combine(run.App, "i76"), ("miss16/T01.MSN", mission), ("miss16/T02.MSN", mission));
		File.WriteAllText(run.GameFolderTxt, "i76=" + install + "\r\n");
		run.Start("I76WorldViewer");
		run.Frames(3);
		// The transpose toggle's row, then the list: T01, T02.
		Click(100f, 10f + 22f * 2 + 10f);
		Assert.NotNull(GameObject.Find("I76 T02"));
		Assert.Null(GameObject.Find("I76 T01"));
	}

	[Fact]
	public void MechViewerSwitchesToTheMechClickedInItsList()
	{
		byte[] mech = MissionInstall.Mech(MissionInstall.Chunk("ANIM", 20, a => a.Write((short)-1)),
			MissionInstall.Chunk("TSK", 24, t => { t.Write((short)3); t.Write(0); t.Write(MissionInstall.Field("1;0,1,0", 10)); }));
		string install = Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2,
			("BWD", 14, new[] { ("VIEWSCN1.BWD", MissionInstall.Bwd()), ("MECHA.BWD", mech), ("MECHB.BWD", mech) }),
			("POLY", 1, new[] { ("BODY.WTB", MissionInstall.Box()) }));
		File.WriteAllText(run.GameFolderTxt, "last=Classic\r\n" + Mw2Install.Section(MechWarriorGame.MW2, install));
		run.Start("MechViewer");
		run.Frames(5);
		Assert.NotNull(GameObject.Find("player MECHA.BWD"));
		// The archive switch, the world row, the faction row, then the mech list: MECHA, MECHB.
		Click(100f, 10f + 22f * 4 + 10f);
		Assert.NotNull(GameObject.Find("player MECHB.BWD"));
		Assert.Null(GameObject.Find("player MECHA.BWD"));
	}
}
