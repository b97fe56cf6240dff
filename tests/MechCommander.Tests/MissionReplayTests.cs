using System;
using System.Collections.Generic;
using System.IO;
using Demech2;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// A mission played with movie recording on (GameplayOptions.RecordMovies), its .mekmovie played
/// back: the replay steps through the recorded input to the same sim state.
/// </summary>
[Collection("PlayerHost")]
public class MissionReplayTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();

	public void Dispose()
	{
		// The preferences outlive the run in this process.
		GameplayOptions.RecordMovies = false;
		run.Dispose();
	}

	[Fact]
	public void RecordedMissionPlaysBackToTheSameState()
	{
		MissionInstall.Build(run.App);
		run.Start(WorldScene.Scene);
		GameplayOptions.RecordMovies = true;
		// The player's controls: P shuts the mech down.
		File.WriteAllText(ControlBindings.FilePath, "{\"version\":1,\"actions\":[{\"id\":\"shutdown\",\"slots\":[{\"path\":\"<Keyboard>/p\"}]}]}");
		SimHandoff.Write("TESTMSN");
		List<ulong> recorded = new List<ulong>();
		Lockstep.StepChecksum = (p_step, p_hash, p_parts) => recorded.Add(p_hash);
		Assert.True(run.Until(() => SimMain.g_mechPoweredUp, 6000));
		int running = SimMain.MechOf(0).PowerState;
		run.Input("0 key P");
		run.Frames(60);
		int power = SimMain.MechOf(0).PowerState;
		Assert.NotEqual(running, power);
		// Leaving the mission saves its movie.
		SceneManager.LoadScene(ShellMain.Scene);
		run.Frames(2);

		// Played back as the shell would start it (its Movie Playback pick isn't ported): the movie,
		// then the World scene.
		string movie = Assert.Single(Directory.GetFiles(Lockstep.MovieFolder, "*" + Lockstep.MovieExtension));
		Assert.True(Lockstep.LoadMovie(movie, out _));
		List<ulong> replayed = new List<ulong>();
		SceneManager.LoadScene(WorldScene.Scene);
		run.Frames(1);
		Lockstep.StepChecksum = (p_step, p_hash, p_parts) => replayed.Add(p_hash);
		run.Until(() => replayed.Count >= recorded.Count, 6000);
		Assert.Equal(power, SimMain.MechOf(0).PowerState);
		Assert.Equal(recorded, replayed);
	}
}
