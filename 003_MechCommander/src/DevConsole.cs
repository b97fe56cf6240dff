/*
 * A developer console that puts itself into the game after the first scene loads and survives
 * later scene loads. Shift with backquote opens it, and so does Esc while a cheat code is being
 * typed; backquote or Esc closes it. Update handles opening and closing from the Input System
 * keyboard. OnGUI draws the output and the input field, handles Enter and the history keys, and
 * passes each sent line to Run. Run dispatches to lighting, HUD, simulation and cheat commands.
 * The lighting commands open a draggable window that edits the current mission's lighting entry in
 * place and reapplies the sun, sky or fog as its sliders move.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

[UsedImplicitly]
public sealed class DevConsole : MonoBehaviour
{
	public static bool Open { get; private set; }

	//True while controls are being handed back, so the pressed Esc or backquote doesn't reopen the console.
	public static bool Blocking => Open || (s_closing && Keyboard.current != null && (Keyboard.current.escapeKey.isPressed || Keyboard.current.backquoteKey.isPressed));

	/// <summary>
	/// Print drops the oldest line past this count. The panel height also comes from it: 20 px rows
	/// times 13 (output rows plus the input row), plus 12, gives 272 px.
	/// </summary>
	private const int MaxLines = 12;

	/// <summary>
	/// The name given to the text field, so focus can be put on it and checked before the arrow
	/// keys go to history.
	/// </summary>
	private const string InputControl = "DevConsoleInput";

	/// <summary>
	/// Set by Close and cleared by Show, so Blocking only counts the closing key while it is still
	/// held.
	/// </summary>
	private static bool s_closing;

	/// <summary>
	/// The position in history while browsing, from 0 up to history.Count. history.Count stands for
	/// the live line rather than a recalled entry.
	/// </summary>
	private int historyAt;
	private GUIStyle outputStyle;
	/// <summary>
	/// Saved by Show before it frees the pointer, and put back by Close.
	/// </summary>
	private bool consoleCursorVisible;
	private CursorLockMode consoleCursorLock;
	/// <summary>
	/// Set by Show, so the next OnGUI pass gives the field keyboard focus once. Focus can only be
	/// set inside OnGUI.
	/// </summary>
	private bool focus;
	/// <summary>
	/// Changed only through ShowFog, so each save of the cursor state is paired with its restore.
	/// </summary>
	private bool fogShown;
	private Vector2 lightScroll;
	/// <summary>
	/// The lighting content height measured on the last Repaint pass. It caps the scroll view's
	/// height.
	/// </summary>
	private float lightHeight;
	/// <summary>
	/// The cursor state from before the lighting panel opened.
	/// </summary>
	private bool cursorWasVisible;
	private CursorLockMode cursorWasLock;

	private readonly List<string> lines = new();
	private readonly List<string> history = new();
	/// <summary>
	/// The unsent line, kept aside while browsing history and given back when stepping past the
	/// newest entry.
	/// </summary>
	private string typed = "";
	private string input = "";
	/// <summary>
	/// A height of 0 lets GUILayout.Window size the window to its content. Dragging moves the
	/// position kept here.
	/// </summary>
	private Rect fogRect = new(20f, 120f, 360f, 0f);

	/// <summary>
	/// Runs before scene load, so the statics start false in each play session even when domain
	/// reload is off.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Open = false;
		s_closing = false;
	}

	/// <summary>
	/// Runs once per play session. The console exists without being placed in any scene.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Create()
	{
		GameObject l_object = new("Dev Console") {hideFlags = HideFlags.HideInHierarchy};
		DontDestroyOnLoad(l_object);
		l_object.AddComponent<DevConsole>();
	}

	private void Update()
	{
		Keyboard l_keyboard = Keyboard.current;

		if (l_keyboard == null) {
			return;
		}

		//Backquote opens the console with shift while it's closed, but closes it on its own else shift types it.
		if (l_keyboard.backquoteKey.wasPressedThisFrame && (Open || l_keyboard.shiftKey.isPressed)) {
			if (Open) {
				Close();
			} else {
				Show();
			}
			return;
		}

		// From here on, only Esc is left to handle.
		if (!l_keyboard.escapeKey.wasPressedThisFrame) {
			return;
		}

		if (Open) {
			Close();
			return;
		}

		//Esc opens the console while a cheat code's being typed.
		if (CheatCodes.Entering) {
			Show();
		}
	}

	private void Show()
	{
		Open = true;
		s_closing = false;
		input = "";
		// History browsing starts at the live line, so Up first recalls the newest entry.
		historyAt = history.Count;
		focus = true;
		consoleCursorVisible = Cursor.visible;
		consoleCursorLock = Cursor.lockState;
		//Cursor sync runs after Update, so make the pointer visible until it's clicked away.
		Cursor.visible = true;
		Cursor.lockState = CursorLockMode.None;
	}

	private void Close()
	{
		// The lighting panel is closed first, so its cursor restore runs before this one. The
		// console's saved state is the one left in place.
		ShowFog(false);
		Open = false;
		s_closing = true;
		// Takes IMGUI keyboard focus off the input field.
		GUIUtility.keyboardControl = 0;
		Cursor.visible = consoleCursorVisible;
		Cursor.lockState = consoleCursorLock;
	}

	/// <summary>
	/// Up steps by -1 and Down by +1, clamped to 0 through history.Count. With 3 entries, "ab"
	/// typed and historyAt at 3: Up saves "ab" and shows history[2], and Down goes back to 3 and
	/// shows "ab". At 0, Up stays on history[0].
	/// </summary>
	private void Recall(int p_step)
	{
		if (history.Count == 0) {
			return;
		}

		// The line is saved only when leaving the live position, so a recalled entry never
		// overwrites it.
		if (historyAt == history.Count) {
			typed = input;
		}

		historyAt = Mathf.Clamp(historyAt + p_step, 0, history.Count);
		input = historyAt == history.Count ? typed : history[historyAt];
		//The text field keeps its own editor, so it's set directly and its cursor moved to the end.
		TextEditor l_editor = (TextEditor) GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
		l_editor.text = input;
		l_editor.MoveTextEnd();
	}

	private void OnGUI()
	{
		if (!Open) {
			return;
		}

		Event l_event = Event.current;

		//One Esc could both close the console and quit a mission, so the first one only closes.
		if (l_event.type == EventType.KeyDown && l_event.keyCode == KeyCode.Escape) {
			l_event.Use();
			return;
		}

		//The backquote that toggles the console isn't typed into the field.
		if (l_event.type == EventType.KeyDown && Keyboard.current != null && Keyboard.current.backquoteKey.isPressed) {
			l_event.Use();
			return;
		}

		// Read before the field is drawn in this pass, so it reflects the focus from the previous
		// pass.
		bool l_focused = GUI.GetNameOfFocusedControl() == InputControl;

		if (l_event.type == EventType.KeyDown) {
			// Enter is handled whether or not the field has focus.
			if (l_event.keyCode is KeyCode.Return or KeyCode.KeypadEnter) {
				if (input.Trim().Length > 0) {
					// The trimmed line is stored unless it matches the newest entry, so repeating
					// a command adds nothing. Blank lines aren't stored, but they still reach Run,
					// which ignores them.
					if (history.Count == 0 || history[^1] != input.Trim()) {
						history.Add(input.Trim());
					}
				}

				// Sending a line ends browsing at the live line.
				historyAt = history.Count;
				Run(input);
				input = "";
				l_event.Use();
			}

			if (l_focused) {
				if (l_event.keyCode is KeyCode.UpArrow or KeyCode.DownArrow) {
					Recall(l_event.keyCode == KeyCode.UpArrow ? -1 : 1);
					l_event.Use();
				}
			}
		}

		float l_line = 20f;
		float l_height = l_line * (MaxLines + 1) + 12f;

		// The white texture is tinted into a translucent black backdrop. The color goes back to
		// white, so later controls draw normally.
		GUI.color = new Color(0f, 0f, 0f, 0.8f);
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, l_height), Texture2D.whiteTexture);
		GUI.color = Color.white;

		//Selectable text, so it can be copied out.
		if (outputStyle == null) {
			outputStyle = new GUIStyle(GUI.skin.label) {alignment = TextAnchor.LowerLeft, wordWrap = false, fixedHeight = 0f};
			// The focused and hover colors match the normal one, so selecting text doesn't recolor
			// it.
			outputStyle.focused.textColor = outputStyle.hover.textColor = outputStyle.normal.textColor;
		}

		// The returned text is discarded, so edits in the output area never change lines.
		GUI.TextArea(new Rect(6f, 4f, Screen.width - MaxLines, MaxLines * l_line), string.Join("\n", lines), outputStyle);

		GUI.SetNextControlName(InputControl);
		input = GUI.TextField(new Rect(6f, 4f + MaxLines * l_line, Screen.width - MaxLines, l_line + 2f), input);

		// Applied after the field has been declared in this pass, so the named control exists.
		if (focus) {
			GUI.FocusControl(InputControl);
			focus = false;
		}

		if (fogShown) {
			//Fog lives with the mission, so close the panel if that's not active anymore.
			if (WorldEnvironment.Current == null || !WorldEnvironment.Current.HasMission) {
				ShowFog(false);
			} else {
				GUI.color = new Color(1f, 1f, 1f, 0.95f);
				// The instance ID serves as the window ID, which is distinct for each object.
				fogRect = GUILayout.Window(GetInstanceID(), fogRect, FogWindow, "Mission lighting");
				GUI.color = Color.white;
			}
		}
	}

	//The panel needs a free cursor, restored as it was once the panel closes.
	private void ShowFog(bool p_shown)
	{
		// A call with the state already in place returns early. Otherwise the panel's own free
		// cursor would overwrite the saved state.
		if (p_shown == fogShown) {
			return;
		}

		fogShown = p_shown;

		if (p_shown) {
			cursorWasVisible = Cursor.visible;
			cursorWasLock = Cursor.lockState;
			Cursor.visible = true;
			Cursor.lockState = CursorLockMode.None;
		} else {
			Cursor.visible = cursorWasVisible;
			Cursor.lockState = cursorWasLock;
		}
	}

	/// <summary>
	/// Each group's slider changes go straight into l_entry. ApplySun, ApplySky or ApplyFog is
	/// called only when a value in that group changed.
	/// </summary>
	private void FogWindow(int p_id)
	{
		WorldEnvironment l_env = WorldEnvironment.Current;
		MissionLighting.Entry l_entry = l_env.FogEntry;
		bool l_changed = false;

		//The window stops growing at this height, with the sliders inside a scroll view below that.
		lightScroll = GUILayout.BeginScrollView(lightScroll, GUILayout.Height(Mathf.Min(lightHeight, Screen.height - 200)));

		GUILayout.Label("<b>Sun</b>");
		bool l_hasSun = GUILayout.Toggle(l_entry.HasSun, " Override sun (off: the world's)");

		if (l_hasSun != l_entry.HasSun) {
			//Turning the override on starts from what the world gives, so only this parameter changes.
			if (l_hasSun && l_env.CurrentSun(out Vector3 l_direction, out Color l_color, out float l_lux)) {
				// Azimuth comes from atan2(x, z) about the vertical and elevation from asin(y),
				// each rounded to 0.1 degrees. A direction of (0, 0.5, 0.866) gives azimuth 0 and
				// elevation 30. The clamp keeps asin defined if y drifts past ±1.
				l_entry.Azimuth = Mathf.Round(Mathf.Atan2(l_direction.x, l_direction.z) * Mathf.Rad2Deg * 10f) / 10f;
				l_entry.Elevation = Mathf.Round(Mathf.Asin(Mathf.Clamp(l_direction.y, -1f, 1f)) * Mathf.Rad2Deg * 10f) / 10f;
				l_entry.Color = l_color;
				l_entry.Lux = l_lux;
			}

			// The flag is set after the world's sun has been copied, so ApplySun starts from those
			// values.
			l_entry.HasSun = l_hasSun;
			l_env.ApplySun();
		}

		if (l_hasSun) {
			bool l_sunChanged = false;

			float l_azimuth = l_entry.Azimuth;
			if (FogSlider("Azimuth " + l_azimuth.ToString("0.#"), ref l_azimuth, -180f, 180f)) {
				l_entry.Azimuth = Mathf.Round(l_azimuth * 10f) / 10f;
				l_sunChanged = true;
			}

			float l_elevation = l_entry.Elevation;
			if (FogSlider("Elevation " + l_elevation.ToString("0.#"), ref l_elevation, -90f, 90f)) {
				l_entry.Elevation = Mathf.Round(l_elevation * 10f) / 10f;
				l_sunChanged = true;
			}

			// Color components are shown as 0 to 255 and rounded back to whole steps. A red slider
			// at 127.6 stores 128/255.
			float l_red = l_entry.Color.r * 255f;
			float l_green = l_entry.Color.g * 255f;
			float l_blue = l_entry.Color.b * 255f;
			bool l_colorChanged = FogSlider("Red " + l_red.ToString("0"), ref l_red, 0f, 255f);
			l_colorChanged |= FogSlider("Green " + l_green.ToString("0"), ref l_green, 0f, 255f);
			l_colorChanged |= FogSlider("Blue " + l_blue.ToString("0"), ref l_blue, 0f, 255f);

			if (l_colorChanged) {
				l_entry.Color = new Color(Mathf.Round(l_red) / 255f, Mathf.Round(l_green) / 255f, Mathf.Round(l_blue) / 255f);
			}

			float l_lux = l_entry.Lux;
			if (LogSlider("Lux " + l_lux.ToString("0.###"), ref l_lux, 0.01f, 150000f)) {
				l_entry.Lux = l_lux;
				l_sunChanged = true;
			}

			if (l_sunChanged || l_colorChanged) {
				l_env.ApplySun();
			}
		}

		GUILayout.Label("<b>Sky</b>");

		bool l_skyChanged = false;
		// A SkyLux of 0 or less means no override, so the slider starts from the environment's
		// current sky lux. The first move stores an override.
		float l_skyLux = l_entry.SkyLux > 0f ? l_entry.SkyLux : l_env.CurrentSkyLux;
		bool l_skyOverridden = l_entry.SkyLux > 0f;
		if (LogSlider(l_skyOverridden ? "Lux " + l_skyLux.ToString("0.###") : "Lux " + l_skyLux.ToString("0.###") + " (the phase's)", ref l_skyLux, 0.01f, 150000f)) {
			l_entry.SkyLux = l_skyLux;
			l_skyChanged = true;
		}

		float l_ambient = l_entry.MinAmbient;
		if (FogSlider(l_ambient > 0f ? "Min ambient " + l_ambient.ToString("0.###") : "Min ambient: none", ref l_ambient, 0f, 1f)) {
			// Rounded to 0.001. A value of 0 is shown as no minimum.
			l_entry.MinAmbient = Mathf.Round(l_ambient * 1000f) / 1000f;
			l_skyChanged = true;
		}

		// Stored without any Apply call. As the label says, it takes effect on reload.
		l_entry.BlackSky = GUILayout.Toggle(l_entry.BlackSky, " Black sky (on reload)");

		if (l_skyChanged) {
			l_env.ApplySky();
		}

		GUILayout.Label("<b>Fog</b>");

		// A negative FogDistance means unset, so the base distance is shown. A slider move stores
		// a value snapped to 50 m, so 1234 becomes 1250; 0 means no fog.
		float l_distance = l_entry.FogDistance >= 0f ? l_entry.FogDistance : l_env.BaseFogDistance;
		l_changed |= FogSlider(l_distance > 0f ? "Distance " + l_distance.ToString("0") + " m" : "Distance: no fog", ref l_distance, 0f, 2000f);

		if (l_changed) {
			l_entry.FogDistance = Mathf.Round(l_distance / 50f) * 50f;
		}

		bool l_hasColor = GUILayout.Toggle(l_entry.HasFogColor, " Custom color (off: the sky's)");

		if (l_hasColor != l_entry.HasFogColor) {
			l_entry.HasFogColor = l_hasColor;
			l_changed = true;
		}

		if (l_hasColor) {
			float l_red = l_entry.FogColor.r * 255f;
			float l_green = l_entry.FogColor.g * 255f;
			float l_blue = l_entry.FogColor.b * 255f;
			float l_brightness = l_entry.FogBrightness;

			bool l_colorChanged = FogSlider("Red " + l_red.ToString("0"), ref l_red, 0f, 255f);
			l_colorChanged |= FogSlider("Green " + l_green.ToString("0"), ref l_green, 0f, 255f);
			l_colorChanged |= FogSlider("Blue " + l_blue.ToString("0"), ref l_blue, 0f, 255f);

			if (l_colorChanged) {
				l_entry.FogColor = new Color(Mathf.Round(l_red) / 255f, Mathf.Round(l_green) / 255f, Mathf.Round(l_blue) / 255f);
			}

			if (FogSlider("Brightness " + l_brightness.ToString("0.00"), ref l_brightness, 0f, 2f)) {
				l_entry.FogBrightness = Mathf.Round(l_brightness * 100f) / 100f;
				l_colorChanged = true;
			}

			l_changed |= l_colorChanged;
		}

		if (l_env.FogHasHeight) {
			float l_height = l_entry.FogHeight >= 0f ? l_entry.FogHeight : l_env.BaseFogHeight;

			// The range reaches 5000 m, or twice the base height if that is larger.
			if (FogSlider("Height " + l_height.ToString("0") + " m", ref l_height, 0f, Mathf.Max(5000f, l_env.BaseFogHeight * 2f))) {
				l_entry.FogHeight = Mathf.Round(l_height);
				l_changed = true;
			}
		}

		if (l_env.FogHasSkyDensity) {
			float l_density = l_entry.SkyFogDensity >= 0f ? l_entry.SkyFogDensity : l_env.BaseSkyFogDensity;

			// The range reaches four times the base density, but at least 0.01, so a zero base
			// still gives a usable slider.
			if (FogSlider("Sky fog " + l_density.ToString("0.######"), ref l_density, 0f, Mathf.Max(l_env.BaseSkyFogDensity * 4f, 0.01f))) {
				l_entry.SkyFogDensity = l_density;
				l_changed = true;
			}
		}

		if (l_changed) {
			l_env.ApplyFog();
		}

		//Layout's delivered only at its own events, so the last one's height is used all frame.
		Rect l_rect = GUILayoutUtility.GetRect(0f, 0f);

		if (Event.current.type == EventType.Repaint) {
			// An empty rect taken after the last control marks where the content ends. Its y plus
			// 4 px of padding becomes the content height.
			lightHeight = l_rect.y + 4f;
		}

		GUILayout.EndScrollView();

		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Save")) {
			// On failure, l_path is printed by itself, so it carries whatever text SaveLighting
			// returned.
			Print(l_env.SaveLighting(out string l_path) ? "Saved " + l_path : l_path);
		}
		if (GUILayout.Button("Reset")) {
			l_env.ResetLighting();
		}
		if (GUILayout.Button("Close")) {
			ShowFog(false);
		}
		GUILayout.EndHorizontal();

		// Called last, so the sliders and buttons take their clicks first and the rest of the
		// window drags it.
		GUI.DragWindow();
	}

	//A slider on a log scale, snapping to steps of 1 percent of the value's decade.
	private static bool LogSlider(string p_label, ref float p_value, float p_min, float p_max)
	{
		// The slider moves in log10 space, so 0.01 to 150000 maps to -2 to about 5.18. The value
		// is clamped first, so zero or an out-of-range value can't give an infinite log.
		float l_log = Mathf.Log10(Mathf.Clamp(p_value, p_min, p_max));

		if (!FogSlider(p_label, ref l_log, Mathf.Log10(p_min), Mathf.Log10(p_max))) {
			return false;
		}

		float l_raw = Mathf.Pow(10f, l_log);
		// The step is 10 to the power of (the decade minus 2). For 3456, floor(log10) is 3, so the
		// step is 10 and the value becomes 3460. For 0.0237, the step is 0.0001.
		float l_step = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(l_raw)) - 2f);
		p_value = Mathf.Round(l_raw / l_step) * l_step;
		return true;
	}

	private static bool FogSlider(string p_label, ref float p_value, float p_min, float p_max)
	{
		GUILayout.Label(p_label);
		float l_value = GUILayout.HorizontalSlider(p_value, p_min, p_max);

		// Any difference counts as a change, so an untouched slider reports false and no Apply
		// runs.
		if (l_value == p_value) {
			return false;
		}

		p_value = l_value;
		return true;
	}

	private void Print(string p_line)
	{
		lines.Add(p_line);

		// Each call adds exactly one line, so removing one keeps the count at MaxLines.
		if (lines.Count > MaxLines) {
			lines.RemoveAt(0);
		}
	}

	private void Run(string p_command)
	{
		// Null separators split on whitespace, and RemoveEmptyEntries drops the empty pieces
		// between repeated spaces. A blank line yields no words and prints nothing.
		string[] l_words = p_command.Split((char[]) null, System.StringSplitOptions.RemoveEmptyEntries);

		if (l_words.Length == 0) {
			return;
		}

		Print("> " + p_command.Trim());

		WorldEnvironment l_env = WorldEnvironment.Current;
		// Command names are matched case-insensitively. Arguments keep their case.
		switch (l_words[0].ToLowerInvariant()) {
			case "settod": {
				// The phase must be a single integer from 0 to 3 inclusive.
				if (l_words.Length != 2 || !int.TryParse(l_words[1], out int l_phase) || l_phase < 0 || l_phase > 3) {
					Print("Usage: SetTOD n (0-3)");
					break;
				}

				if (l_env == null || !l_env.HasMission) {
					Print("No mission loaded");
					break;
				}

				float l_lux = l_env.SetPhaseSkyLux(l_phase);
				Print("Sky lux " + l_lux.ToString("0.###"));
				break;
			}
			case "savetod": {
				if (l_env == null || !l_env.HasMission) {
					Print("No mission loaded");
					break;
				}

				Print(l_env.SaveSkyLux(out string l_path) ? "Saved " + l_path : l_path);
				break;
			}
			case "setlight":
			case "fog": {
				if (l_env == null || !l_env.HasMission) {
					Print("No mission loaded");
					break;
				}

				ShowFog(true);
				break;
			}
			case "savefog": {
				if (l_env == null || !l_env.HasMission) {
					Print("No mission loaded");
					break;
				}

				Print(l_env.SaveFog(out string l_path) ? "Saved " + l_path : l_path);
				break;
			}
			case "glitch": {
				//"stats" prints the HUD's glitch stats.
				if (l_words.Length == 2 && l_words[1].ToLowerInvariant() == "stats") {
					HudPage l_hud = FindAnyObjectByType<HudPage>();
					Print(l_hud != null ? l_hud.GlitchStats : "No HUD");
					break;
				}

				//"debug" toggles the HUD shader's glitch debug view.
				if (l_words.Length == 2 && l_words[1].ToLowerInvariant() == "debug") {
					// A global value below 0.5 counts as off, so each call flips it between 0 and
					// 1.
					bool l_on = Shader.GetGlobalFloat("_HudGlitchDebug") < 0.5f;
					Shader.SetGlobalFloat("_HudGlitchDebug", l_on ? 1f : 0f);
					Print(l_on ? "HUD glitch debug on" : "HUD glitch debug off");
					break;
				}

				//0 stops a running glitch.
				float l_seconds = 3f;
				// More than one argument, an unparseable one or a negative one prints the usage.
				// With no argument, the default of 3 seconds is used.
				if (l_words.Length > 2 || (l_words.Length == 2 && (!float.TryParse(l_words[1], out l_seconds) || l_seconds < 0f))) {
					Print("Usage: Glitch [seconds] (default 3, 0 stops)");
					break;
				}

				if (Demech2.Cockpit.Current == null) {
					Print("No cockpit");
					break;
				}

				Demech2.Cockpit.TestArcGlitch(l_seconds);
				Print("HUD glitch for " + l_seconds.ToString("0.##") + "s");
				break;
			}
			case "help":
				Print("SetTOD n, SaveTOD, SetLight (Fog), SaveFog, Glitch [seconds|debug|stats], Help");
				Print("Cheats: " + string.Join(", ", CheatCodes.Codes));
				Print("Interstate '76 (in a mission): Zombie (AI off), God (no damage, ammo count or failure)");
				break;
			default: {
				string l_word = l_words[0].ToLowerInvariant();

				//Interstate '76's cheats are checked first.
				if (I76Cheats.Handle(l_word, Print)) {
					break;
				}

				//i76origin toggles a floating world origin.
				if (l_word == "i76origin") {
					I76Origin.Set(!I76Origin.On);
					Print(I76Origin.On ? "Floating origin on" : "Floating origin off");
					break;
				}

				//i76aa cycles the camera's anti-aliasing.
				if (l_word == "i76aa") {
					I76WorldScene l_scene = FindAnyObjectByType<I76WorldScene>();
					UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData l_data = l_scene != null && l_scene.View != null ? l_scene.View.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>() : null;

					if (l_data == null) {
						Print("No camera");
						break;
					}

					UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode[] l_modes =
					{
						UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.None,
						UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
						UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
						UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
					};
					// IndexOf returns -1 for a mode outside the list, and -1 + 1 wraps to None.
					// The cycle runs None, FXAA, SMAA, TAA, then None again.
					l_data.antialiasing = l_modes[(System.Array.IndexOf(l_modes, l_data.antialiasing) + 1) % l_modes.Length];
					Print("Anti-aliasing: " + l_data.antialiasing);
					break;
				}

				//i76audit runs the camera probe's audit.
				if (l_word == "i76audit") {
					I76CameraProbe.Audit(Print);
					break;
				}

				//i76hz sets the simulation rate, 20 Hz by default.
				if (l_word == "i76hz") {
					// A missing or unparseable argument falls back to 20.
					I76SimClock.SetRate(l_words.Length > 1 && float.TryParse(l_words[1], out float l_tickHz) ? l_tickHz : 20f);
					SimInterpolation.Clear();
					// The printed rate is read back from FrameDt rather than taken from the
					// argument.
					Print("Sim steps at " + (1f / I76SimClock.FrameDt).ToString("0") + " Hz (i76hz 20 for the original's)");
					break;
				}

				//i76probe starts the camera probe.
				if (l_word == "i76probe") {
					I76CameraProbe.Begin(Print);
					break;
				}

				//i76nosway toggles the camera sway.
				if (l_word == "i76nosway") {
					I76Cheats.NoSway = !I76Cheats.NoSway;
					Print(I76Cheats.NoSway ? "Camera sway off" : "Camera sway on");
					break;
				}

				// The lowercased word is matched against CheatCodes.Codes. Run's result is printed
				// only when it isn't null.
				if (System.Array.IndexOf(CheatCodes.Codes, l_word) >= 0) {
					string l_cheat = CheatCodes.Run(l_word, Print);

					if (l_cheat != null) {
						Print(l_cheat);
					}
				} else {
					Print("Unknown command: " + l_words[0]);
				}

				break;
			}
		}
	}
}
