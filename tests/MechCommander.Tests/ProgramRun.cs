using System;
using System.IO;
using System.Reflection;
using MekEngine.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// The program as the player starts it, over an app folder made for one test: the folder's
/// gamefolder.txt names the installs the test builds, the player's scene table builds the scenes
/// and each frame runs with the test's input steps.
/// </summary>
public sealed class ProgramRun : IDisposable
{
	public readonly string App = Path.Combine(Path.GetTempPath(), "mekengine-" + Guid.NewGuid().ToString("N"));
	private InputScript input = new InputScript();
	private int frame;

	public ProgramRun()
	{
		Directory.CreateDirectory(App);
		// The test host's own arguments are no command line of the game's.
		typeof(SimCommandLine).GetField("s_parsed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		// A quit ends the frame loop for good; each run starts afresh.
		const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
		typeof(PlayerHost).GetProperty("IsQuitting", flags).SetValue(null, false);
		typeof(Application).GetProperty("QuitRequested", flags).SetValue(null, false);
		// The devices are the process's: nothing is held when a run starts.
		foreach (KeyControl key in Keyboard.current.allKeys) Keyboard.current.SetKey(key.keyCode, false);
		for (int button = 0; button < 3; button++) Mouse.current.SetButton(button, false);
		InputSystem.Update();
	}

	public string GameFolderTxt => Path.Combine(App, "gamefolder.txt");

	/// <summary>Starts the program on a scene, as `player --data App --scene p_scene` does.</summary>
	public void Start(string p_scene = ShellMain.Scene) => Program.Start(App, p_scene);

	/// <summary>Input steps, one a line as the player's --input file has them, counted from the next frame.</summary>
	public void Input(string p_steps)
	{
		string file = Path.Combine(App, "input.txt");
		var lines = p_steps.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < lines.Length; i++)
		{
			string[] words = lines[i].Trim().Split(' ', 2);
			lines[i] = (frame + int.Parse(words[0])) + " " + words[1];
		}
		File.WriteAllLines(file, lines);
		input = InputScript.Read(file);
	}

	/// <summary>Runs frames; false once the program has quit.</summary>
	public bool Frames(int p_count)
	{
		for (int i = 0; i < p_count; i++)
			if (!Program.Frame(input, frame++)) return false;
		return true;
	}

	/// <summary>Runs frames until p_done holds, at most p_limit; whether it came to hold.</summary>
	public bool Until(Func<bool> p_done, int p_limit = 600)
	{
		for (int i = 0; i < p_limit && !p_done(); i++)
			if (!Frames(1)) break;
		return p_done();
	}

	public void Dispose()
	{
		// What the run left, kept across scene loads too, goes with it.
		foreach (GameObject left in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			if (left != null && left.transform.parent == null) UnityEngine.Object.DestroyImmediate(left);
		try { Directory.Delete(App, true); } catch (IOException) { }
	}
}
