using System.IO;
using System.Linq;
using DiscUtils.Iso9660;
using Xunit;

/// <summary>The game picker's Install from disc, as the player starts it: a disc image typed in
/// is copied beside the program and its game started.</summary>
[Collection("PlayerHost")]
public class DiscInstallTests
{
	[Fact]
	public void DiscImageTypedInIsInstalledAndStarted()
	{
		using var run = new ProgramRun();
		// The disc: a tiny MechWarrior 2 copy, a file in each of its folders, as an ISO image.
		string source = Mw2Install.Build(Path.Combine(run.App, "source"), MechWarriorGame.MW2);
		foreach (string folder in new[] { "KEATING", "MEK", "SMK" }) File.WriteAllBytes(Path.Combine(source, folder, "A.BIN"), new byte[4]);
		var builder = new CDBuilder { VolumeIdentifier = "MW2" };
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			builder.AddFile(Path.GetRelativePath(source, file).Replace('/', '\\'), File.ReadAllBytes(file));
		string disc = Path.Combine(run.App, "disc.iso");
		builder.Build(disc);
		Directory.Delete(source, true);

		run.Start();
		run.Frames(2);
		var picker = Assert.IsType<ShellGamePicker>(ShellMain.Instance.CurrentScreen);
		Mw2Install.Click(run, ShellGamePicker.RowCentre(picker.Choices.Count));	// Install from disc...
		run.Input("0 type " + disc + "\n" + 2 * disc.Length + " key Enter");
		run.Frames(2 * disc.Length + 2);

		string installed = Path.Combine(run.App, DiscInstaller.DefaultFolderName(GameEdition.Classic));
		Assert.True(run.Until(() => ShellMain.Instance.CurrentScreen is ShellRoom));
		Assert.Equal(1 << 20, new FileInfo(Path.Combine(installed, "MW2.PRJ")).Length);
		Assert.True(File.Exists(Path.Combine(installed, "SMK", "A.BIN")));
		Assert.Contains("path=" + installed, File.ReadAllText(run.GameFolderTxt));
		Assert.Equal(MechWarriorGame.MW2, MechWarriorGames.Current);
	}
}
