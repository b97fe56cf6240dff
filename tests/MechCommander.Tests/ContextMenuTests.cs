/*
 * Tests that drive the shell's right-click menu with simulated clicks and key presses on a built
 * game install, then check what was stored. Most tests build and start a MechWarrior 2 install
 * through Mw2; others build a Mercs, Interstate '76 or mission install themselves. A test seeds
 * files first if it needs them, then right-clicks, picks entries by key, and reads the result from
 * PlayerPrefs, the graphics or bindings file, or the Lockstep and shell state.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

/// <summary>The right-click menu's Voice switches and microphone, Movie Playback, Graphics and
/// Cockpit Controls, picked on a MechWarrior 2 shell as the player picks them.</summary>
[Collection("PlayerHost")]
public class ContextMenuTests
{
	/// <summary>
	/// A test that must write files into the run's App folder before start passes that run in;
	/// otherwise a new one is made. The caller disposes the returned run.
	/// </summary>
	private static ProgramRun Mw2(ProgramRun p_run = null)
	{
		var run = p_run ?? new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2));
		return run;
	}

	/// <summary>
	/// Reads PlayerPrefs again on each call, so each assert sees what the menu picks stored.
	/// </summary>
	private static VoiceConfig.Settings SavedVoice() => JsonUtility.FromJson<VoiceConfig.Settings>(PlayerPrefs.GetString("VoiceConfig", ""));

	[Fact]
	public void VoiceSwitchesAreKept()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "V", "E");	// Voice, Voice Enabled
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "V", "R");	// Voice, Radio Filter
		Assert.False(SavedVoice().enabled);
		Assert.False(SavedVoice().radioFilter);
	}

	[Fact]
	public void MicrophonePickedIsKept()
	{
		var run = new ProgramRun();
		// A microphone chosen before, no longer there.
		Directory.CreateDirectory(Path.Combine(run.App, "persistent"));
		// Seeded before Mw2 starts the run, so the stored device is the one loaded at startup.
		File.WriteAllText(Path.Combine(run.App, "persistent", "PlayerPrefs.json"),
			"{\"Ints\":{},\"Strings\":{\"VoiceConfig\":\"{\\\"inputDevice\\\":\\\"Gone mic\\\"}\"}}");
		// The run was made without using so the file could be written first; this disposes it when
		// the test ends.
		using var _ = Mw2(run);
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "V", "M", "D");	// Voice, Microphone, Default
		Assert.Equal("", SavedVoice().inputDevice);
	}

	[Fact]
	public void I76GameplayOkKeepsTheOtherSettings()
	{
		var run = new ProgramRun();
		Directory.CreateDirectory(Path.Combine(run.App, "persistent"));
		// A value the Gameplay dialog's OK is expected to leave as it was.
		File.WriteAllText(Path.Combine(run.App, "persistent", "PlayerPrefs.json"), "{\"Ints\":{\"I76.Music\":7},\"Strings\":{}}");
		using var _ = run;
		I76Install.Play(run, I76Install.Build(Path.Combine(run.App, "i76")));
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "G", "G", "Enter");	// past Change Game to Gameplay...
		Mw2Install.Keys(run, "Enter");	// OK
		Assert.Equal(7, PlayerPrefs.GetInt("I76.Music", 0));
	}

	[Fact]
	public void MoviePickedPlaysAndEndsBackInTheShell()
	{
		using var run = new ProgramRun();
		MissionInstall.Build(run.App);
		run.Start();
		run.Frames(10);
		// A movie of TESTMSN, one step long.
		Directory.CreateDirectory(Lockstep.MovieFolder);
		// The movie header is written field by field, its version taken from Lockstep.SimVersion,
		// then the steps.
		using (var w = new BinaryWriter(File.Create(Path.Combine(Lockstep.MovieFolder, "TESTMSN" + Lockstep.MovieExtension))))
		{
			w.Write(0x564F4D4Du);
			w.Write(Lockstep.SimVersion);
			w.Write("TESTMSN");
			w.Write("TESTMSN");
			w.Write(false);
			w.Write(0);
			w.Write(0);
			w.Write(1);
			w.Write(0);
			w.Write("");
			w.Write(false);
			w.Write(0);
			byte[] step = new Bundle { Inputs = new[] { PilotInput.Empty } }.ToArray();
			// One step follows: the step count, the serialized bundle's byte length, then its
			// bytes.
			w.Write(1);
			w.Write(step.Length);
			w.Write(step);
		}
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "O", "M");	// Options, Movie Playback...
		Mw2Install.Click(run, 320, 102);	// the movie's row
		// Passes once the movie is playing, a combat world exists and loading has finished.
		Assert.True(run.Until(() => Lockstep.Movie && CombatSession.World != null && !SimLoop.Loading, 6000));
		Mw2Install.Keys(run, "Escape");
		Assert.True(run.Until(() => ShellMain.Instance?.CurrentScreen is ShellRoom, 300));
		Assert.False(Lockstep.Active);
	}

	[Fact]
	public void GraphicsSettingChangedIsSaved()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "O", "G", "Enter");	// Options, to Graphics...
		Mw2Install.Click(run, 500, 157);	// the shadows' ">"
		Mw2Install.Keys(run, "Enter");	// OK
		// Reads the graphics file from disk, so the test checks what OK saved, not only the live
		// setting.
		Assert.Equal(4, JsonUtility.FromJson<GraphicsConfig.Settings>(File.ReadAllText(GraphicsConfig.FilePath)).shadows);
	}

	[Fact]
	public void MercsFirstCircuitOpensNoGraphics()
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.Mercs, Mw2Install.Build(Path.Combine(run.App, "mercs"), MechWarriorGame.Mercs));
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "H", "F");	// Help, The First Circuit
		Assert.Null(ShellDialog.Current);
	}

	[Fact]
	public void CockpitKeyBoundIsSaved()
	{
		using var run = Mw2();
		Mw2Install.RightClick(run);
		Mw2Install.Keys(run, "O", "P");	// Options, Cockpit Controls...
		Mw2Install.Click(run, 505, 83);	// the first action's Set (CHASSIS: Turn left)
		Mw2Install.Keys(run, "K");
		Mw2Install.Keys(run, "Enter");	// OK
		using var saved = JsonDocument.Parse(File.ReadAllText(ControlBindings.FilePath));
		// Finds the turn-left action by its id, not by its place in the array.
		var turnLeft = saved.RootElement.GetProperty("actions").EnumerateArray().First(a => a.GetProperty("id").GetString() == "chassis_left");
		Assert.Equal("<Keyboard>/k", turnLeft.GetProperty("slots")[0].GetProperty("path").GetString());
	}
}
