/*
 * Builds and runs the voice settings dialog. It has six rows, each with a label, a value text and
 * < and > buttons, plus a status line and OK and Cancel. Microphone and volume changes go to the
 * settings taken from VoiceConfig.Live and are previewed immediately. Key changes go to a cloned
 * binding table that is saved only on OK. Pressing > on a key row arms a KeyCatcher, which polls
 * the keyboard every frame and reports the next key through its Caught callback. A non-zero result
 * restores VoiceConfig, and the catcher is closed however the dialog ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>The voice setup dialog: each action's current key, the microphone, the three
/// volumes, the keys captured through one polled keyboard, and a restore of every
/// setting; accepted settings are saved and applied.</summary>
public static class VoiceDialog
{
	private const int IdCancel = 2;
	private const int IdStatus = 90;
	/// <summary>
	/// Each row's control ids are derived from these bases: row 3 uses 103 for its value, 203 for
	/// &lt; and 303 for &gt;. The click handler recovers the row by subtraction.
	/// </summary>
	private const int ValueBase = 100;
	private const int PrevBase = 200;
	private const int NextBase = 300;
	/// <summary>
	/// The row numbers index RowLabels, and Talk and Broadcast also index KeyActions.
	/// </summary>
	private const int Talk = 0, Broadcast = 1, Mic = 2, MicVolume = 3, SpeakerVolume = 4, SquelchVolume = 5, RowCount = 6;
	/// <summary>
	/// Volumes move in 5 percent steps.
	/// </summary>
	private const float Step = 0.05f;
	private static readonly string[] RowLabels = { "Talk key", "Broadcast key", "Microphone",
		"Mic volume", "Voice volume", "Squelch volume" };
	private static readonly string[] KeyActions = { "voice_talk", "voice_broadcast" };

	/// <summary>A MonoBehaviour behind the polled keyboard: the dialog consumes key
	/// presses from it while a key row waits.</summary>
	internal sealed class KeyCatcher : MonoBehaviour
	{
		/// <summary>
		/// A row of -1 means the catcher is not waiting.
		/// </summary>
		private int row = -1;
		/// <summary>
		/// Update ignores the frame Wait ran in, so a key pressed in that same frame is not taken
		/// as the binding.
		/// </summary>
		private int armedFrame;
		public Action<int, string> Caught;

		public static KeyCatcher Create()
		{
			GameObject host = new GameObject("Voice key catcher");
			// The catcher survives scene loads until Close destroys it.
			UnityEngine.Object.DontDestroyOnLoad(host);
			return host.AddComponent<KeyCatcher>();
		}

		public void Wait(int p_row) { row = p_row; armedFrame = Time.frameCount; }

		private void Update()
		{
			Keyboard keyboard = Keyboard.current;
			if (row < 0 || keyboard == null || Time.frameCount == armedFrame) { return; }
			foreach (KeyControl key in keyboard.allKeys)
			{
				if (key == null || !key.wasPressedThisFrame) { continue; }
				// The row is cleared before the callback, so only the first pressed key in allKeys
				// order is captured, and the callback may re-arm.
				int captured = row;
				row = -1;
				Caught?.Invoke(captured, key.keyCode == Key.Escape ? null	// Escape cancels
					: ControlBindings.KeyPath(key.keyCode));
				return;
			}
		}

		public void Close()
		{
			// Unity's overloaded null check makes a second Close harmless. On OK the catcher is
			// closed once by the OK handler and again by the result callback.
			if (this != null) { UnityEngine.Object.Destroy(gameObject); }
		}
	}

	public static void Open(Action p_done = null)
	{
		// Restoring first makes the edited settings start from the saved values.
		VoiceConfig.Restore();
		VoiceConfig.Settings edit = VoiceConfig.Live;
		Dictionary<string, ControlBindings.ActionBindings> keys = ControlBindings.Clone(ControlBindings.Current);
		List<string> devices = VoiceComms.InputDevices();
		// The empty name at index 0 selects the default device and is shown as Default.
		devices.Insert(0, "");											// the default microphone
		KeyCatcher catcher = KeyCatcher.Create();
		ShellDialog.Template template = new ShellDialog.Template
		{
			caption = "VOICE", x = 103, y = 60, width = 220, height = 137
		};
		for (int row = 0; row < RowCount; row++)
		{
			// Rows sit 15 units apart starting at 8, so the last row is at 83, above the status
			// line at 100.
			float y = 8 + row * 15;
			template
				.Text(-1, RowLabels[row], 10, y + 2, 76, 10)
				.Text(ValueBase + row, "", 90, y + 2, 78, 10)
				.Button(PrevBase + row, "<", 172, y, 16, 12, false)
				.Button(NextBase + row, ">", 192, y, 16, 12, false);
		}
		template
			.Text(IdStatus, "", 10, 100, 200, 10)
			.Button(ShellDialog.IdOk, "OK", 52, 117, 50, 14, true)
			.Button(IdCancel, "&Cancel", 118, 117, 50, 14, false);
		ShellDialog.Open(template,
			(ShellDialog dialog) =>
			{
				for (int row = 0; row < RowCount; row++) { Show(dialog, edit, keys, row); }
				dialog.SetText(IdStatus, "Voice: " + VoiceComms.Status);
				// Caught is set here because it needs the dialog. Escape reports null, which
				// leaves the key unchanged but still redraws the row.
				catcher.Caught = (int row, string path) =>
				{
					if (path != null) { SetKey(keys, row, path); }
					Show(dialog, edit, keys, row);
				};
			},
			(ShellDialog dialog, int id) =>
			{
				switch (id)
				{
					// OK saves the voice settings and the edited keys and ends with 0. Cancel ends
					// with 1, which makes the result callback restore VoiceConfig.
					case ShellDialog.IdOk:
						catcher.Close();
						VoiceConfig.Save();
						ControlBindings.Save(keys);
						dialog.End(0);
						return true;
					case IdCancel:
						dialog.End(1);
						return true;
				}
				if (id >= PrevBase && id < PrevBase + RowCount) { Change(dialog, edit, keys, devices, catcher, id - PrevBase, -1); }
				else if (id >= NextBase && id < NextBase + RowCount) { Change(dialog, edit, keys, devices, catcher, id - NextBase, +1); }
				return true;
			},
			(int result) =>
			{
				catcher.Close();
				if (result != 0) { VoiceConfig.Restore(); }
				p_done?.Invoke();
			});
	}

	/// <summary>
	/// Snaps to the 5 percent grid and clamps to 0..1. For example, 0.52 stepped up gives
	/// round(10.4 + 1) = 11, which is 0.55.
	/// </summary>
	private static float StepVolume(float p_value, int p_step) =>
		Mathf.Clamp01(Mathf.Round(p_value / Step + p_step) * Step);

	private static void Change(ShellDialog dialog, VoiceConfig.Settings edit,
		Dictionary<string, ControlBindings.ActionBindings> keys, List<string> devices,
		KeyCatcher catcher, int row, int step)
	{
		switch (row)
		{
			case Talk:
			case Broadcast:
				// On a key row, < clears the binding, while > arms the catcher and returns early,
				// so the prompt stays until a key arrives.
				if (step < 0) { SetKey(keys, row, ""); }						// clear the binding
				else { catcher.Wait(row); dialog.SetText(ValueBase + row, "Press a key..."); return; }
				break;
			case Mic:
			{
				// A device missing from the list gives IndexOf -1, which is treated as the
				// default. The index wraps: with 3 devices, index 0 stepped down gives ((-1 % 3) +
				// 3) % 3 = 2.
				int index = Mathf.Max(0, devices.IndexOf(edit.inputDevice ?? ""));
				edit.inputDevice = devices[((index + step) % devices.Count + devices.Count) % devices.Count];
				break;
			}
			case MicVolume: edit.micVolume = StepVolume(edit.micVolume, step); break;
			case SquelchVolume: edit.squelchVolume = StepVolume(edit.squelchVolume, step); break;
			case SpeakerVolume: edit.speakerVolume = StepVolume(edit.speakerVolume, step); break;
		}
		// Preview runs after every change here, including a cleared key.
		VoiceConfig.Preview();
		Show(dialog, edit, keys, row);
	}

	private static void SetKey(Dictionary<string, ControlBindings.ActionBindings> keys, int row, string path)
	{
		// An unknown action id leaves the table untouched. Otherwise only slot 0 is written, and
		// its modifiers are cleared.
		ControlBindings.Action action = Array.Find(ControlBindings.Actions, a => a.Id == KeyActions[row]);
		if (action == null) { return; }
		ControlBindings.ActionBindings slot = ControlBindings.Get(keys, action);
		slot.slots[0].path = path;
		slot.slots[0].mods = 0;
	}

	private static void Show(ShellDialog dialog, VoiceConfig.Settings edit,
		Dictionary<string, ControlBindings.ActionBindings> keys, int row)
	{
		string value;
		switch (row)
		{
			case Talk: case Broadcast:
				keys.TryGetValue(KeyActions[row], out ControlBindings.ActionBindings slot);
				value = slot == null ? "" : ControlBindings.Describe(slot.slots[0]);
				// An empty first slot falls back to the second slot's description, and then to
				// None.
				if (value.Length == 0 && slot != null && slot.slots.Length > 1) { value = ControlBindings.Describe(slot.slots[1]); }
				if (value.Length == 0) { value = "None"; }
				break;
			case Mic: value = string.IsNullOrEmpty(edit.inputDevice) ? "Default" : edit.inputDevice; break;
			case MicVolume: value = Percent(edit.micVolume); break;
			case SquelchVolume: value = Percent(edit.squelchVolume); break;
			// The default case covers SpeakerVolume.
			default: value = Percent(edit.speakerVolume); break;
		}
		dialog.SetText(ValueBase + row, value);
	}

	/// <summary>
	/// For example, 0.55 is shown as 55%.
	/// </summary>
	private static string Percent(float p_volume) => Mathf.RoundToInt(p_volume * 100).ToString() + "%";
}
