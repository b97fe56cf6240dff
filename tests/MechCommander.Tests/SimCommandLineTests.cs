using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// The game started with a mission on its command line, as the player program runs it in a
/// process of its own: the mission straight from the start and, once it is over, its results
/// written to the working folder.
/// </summary>
public class SimCommandLineTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "simcmd-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	[Fact]
	public void MissionOnTheCommandLineRunsAndWritesItsResultsToTheWorkingFolder()
	{
		MissionInstall.Build(app);
		string work = Directory.CreateDirectory(Path.Combine(app, "work")).FullName;
		string input = Path.Combine(app, "input.txt");
		// The code that wins the mission, typed every 600 frames as loading takes as many as its
		// reading thread needs; its end's delay over, the game quits.
		StringBuilder steps = new StringBuilder();
		for (int at = 600; at <= 6000; at += 600)
			steps.Append($"{at} hold LeftCtrl 30\n{at} hold LeftAlt 30\n{at} hold LeftShift 30\n{at + 2} type icanthackit\n");
		File.WriteAllText(input, steps.ToString());
		ProcessStartInfo player = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
		foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "player.dll"), "--data", app, "--frames", "8000", "--input", input, "TESTMSN" })
			player.ArgumentList.Add(arg);
		using (Process run = Process.Start(player))
			run.WaitForExit();
		byte[] result = File.ReadAllBytes(Path.Combine(work, SimHandoff.ResultsFileName));
		Assert.StartsWith("Destroy the enemy", Encoding.ASCII.GetString(result, 40, 32));
		Assert.True(File.Exists(Path.Combine(work, "MW2CAR.CFG")));
	}
}
