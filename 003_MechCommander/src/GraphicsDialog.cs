/*
 * Builds one dialog whose control ids encode what each control edits, and routes every click
 * through one handler by id range. Open clones the current settings into an editable copy; the
 * init callback fills the value labels and check boxes from that copy, and the click handler
 * changes it and previews it at once. OK saves the copy and ends with 0; Cancel ends with 1. The
 * close callback restores the saved settings on any result but 0. Choices, CheckLabels, Checks and
 * SetChecks together describe the rows and switches the dialog shows.
 */
using System;
using UnityEngine;

/// <summary>The graphics dialog: GraphicsConfig's choices stepped with "&lt;" and "&gt;", its
/// switches as check boxes and, on an HDR screen, the three calibration steps. Changes show at
/// once; OK saves them to graphics.json, Cancel goes back to the saved ones.</summary>
public static class GraphicsDialog
{
	private const int IdCancel = 2;
	/// <summary>
	/// Each control's id is a base plus its row or index. The click handler tests the bases from
	/// highest to lowest, so every range must stay below the next base; 8 choice rows and 14
	/// switches fit well under 100.
	/// </summary>
	private const int ValueBase = 100, PrevBase = 200, NextBase = 300, CheckBase = 400, HdrBase = 500;

	/// <summary>
	/// A stepped setting. get returns the current value's index in names, or -1 from Array.IndexOf
	/// when the value is not listed; set writes the value at an index.
	/// </summary>
	private sealed class Choice
	{
		public string label;
		public string[] names;
		public Func<GraphicsConfig.Settings, int> get;
		public Action<GraphicsConfig.Settings, int> set;
	}

	private static readonly Choice[] Choices =
	{
		new Choice { label = "Window", names = Enum.GetNames(typeof(GraphicsConfig.WindowMode)),
			get = s => (int)s.mode, set = (s, i) => s.mode = (GraphicsConfig.WindowMode)i },
		new Choice { label = "Frame cap", names = Array.ConvertAll(GraphicsConfig.FrameCaps, c => c < 0 ? "None" : c.ToString()),
			get = s => Array.IndexOf(GraphicsConfig.FrameCaps, s.frameCap), set = (s, i) => s.frameCap = GraphicsConfig.FrameCaps[i] },
		new Choice { label = "Render scale", names = Array.ConvertAll(GraphicsConfig.RenderScales, c => c + "%"),
			get = s => Array.IndexOf(GraphicsConfig.RenderScales, s.renderScale), set = (s, i) => s.renderScale = GraphicsConfig.RenderScales[i] },
		new Choice { label = "Antialiasing", names = Enum.GetNames(typeof(GraphicsConfig.Antialiasing)),
			get = s => (int)s.antialiasing, set = (s, i) => s.antialiasing = (GraphicsConfig.Antialiasing)i },
		new Choice { label = "Shadows", names = GraphicsConfig.ShadowNames, get = s => s.shadows, set = (s, i) => s.shadows = i },
		new Choice { label = "Reflections", names = GraphicsConfig.EffectNames, get = s => s.reflections, set = (s, i) => s.reflections = i },
		new Choice { label = "Global illumination", names = GraphicsConfig.EffectNames,
			get = s => s.globalIllumination, set = (s, i) => s.globalIllumination = i },
		new Choice { label = "Occlusion", names = GraphicsConfig.EffectNames, get = s => s.occlusion, set = (s, i) => s.occlusion = i },
	};

	/// <summary>
	/// Index i here must name the same field as index i in Checks and SetChecks, or clicks toggle
	/// the wrong switch.
	/// </summary>
	private static readonly string[] CheckLabels = { "V-sync", "Ray-traced shadows", "Contact shadows", "Motion blur", "Bloom",
		"Eye adaptation", "Fog", "Realistic explosions", "Additive effects", "Alpha effects", "Caustics", "Alpha fade", "Simulate sun", "HDR" };

	private static bool[] Checks(GraphicsConfig.Settings s) => new[] { s.vSync, s.rayTracedShadows, s.contactShadows, s.motionBlur, s.bloom,
		s.eyeAdaptation, s.fog, s.realisticExplosions, s.additiveEffects, s.alphaEffects, s.caustics, s.alphaFade, s.simulateSun, s.hdr };

	/// <summary>
	/// Rewrites all 14 switches from on(i), so a click on any one box rereads the whole set from
	/// the dialog.
	/// </summary>
	private static void SetChecks(GraphicsConfig.Settings s, Func<int, bool> on)
	{
		s.vSync = on(0); s.rayTracedShadows = on(1); s.contactShadows = on(2); s.motionBlur = on(3); s.bloom = on(4);
		s.eyeAdaptation = on(5); s.fog = on(6); s.realisticExplosions = on(7); s.additiveEffects = on(8); s.alphaEffects = on(9);
		s.caustics = on(10); s.alphaFade = on(11); s.simulateSun = on(12); s.hdr = on(13);
	}

	public static void Open()
	{
		// Previews and steps change only this copy. Current keeps the saved settings until OK
		// calls Save, and the close callback restores them on any other result.
		GraphicsConfig.Settings edit = GraphicsConfig.Current.Clone();
		ShellDialog.Template template = new ShellDialog.Template { caption = "GRAPHICS", x = 73, y = 20, width = 280, height = 246 };
		for (int row = 0; row < Choices.Length; row++)
		{
			// Rows are 14 apart from 6, so row 7 sits at 104, above the switches, which start at
			// 122.
			float y = 6 + row * 14;
			template
				.Text(-1, Choices[row].label, 10, y + 1, 110, 10)
				.Text(ValueBase + row, "", 124, y + 1, 100, 10)
				.Button(PrevBase + row, "<", 232, y, 16, 12, false)
				.Button(NextBase + row, ">", 252, y, 16, 12, false);
		}
		// Two columns of switches under the choices.
		for (int i = 0; i < CheckLabels.Length; i++)
			template.Check(CheckBase + i, CheckLabels[i], i % 2 == 0 ? 10 : 145, 122 + i / 2 * 13, 125, 11);
		// Step buttons sit at x = 10 + 88 × step: at 10, 98 and 186 for steps 0 to 2. They are at
		// y 210, below the last switch row at 122 + 6 × 13 = 200.
		if (GraphicsConfig.HdrAvailable)
			foreach (HdrCalibration.Step step in Enum.GetValues(typeof(HdrCalibration.Step)))
				template.Button(HdrBase + (int)step, step + "...", 10 + (int)step * 88, 210, 80, 12, false);
		template
			.Button(ShellDialog.IdOk, "OK", 82, 228, 50, 14, true)
			.Button(IdCancel, "&Cancel", 148, 228, 50, 14, false);
		ShellDialog.Open(template,
			(ShellDialog dialog) =>
			{
				for (int row = 0; row < Choices.Length; row++) { Show(dialog, edit, row); }
				bool[] on = Checks(edit);
				for (int i = 0; i < on.Length; i++) { dialog.SetChecked(CheckBase + i, on[i]); }
			},
			(ShellDialog dialog, int id) =>
			{
				if (id == ShellDialog.IdOk)
				{
					GraphicsConfig.Save(edit);
					dialog.End(0);
					return true;
				}
				if (id == IdCancel) { dialog.End(1); return true; }
				// HdrBase is the highest base, so it is tested before CheckBase.
				if (id >= HdrBase) { HdrCalibration.Run((HdrCalibration.Step)(id - HdrBase), edit, null, null); }
				else if (id >= CheckBase) { SetChecks(edit, i => dialog.IsChecked(CheckBase + i)); }
				else
				{
					// For example, id 302 is the ">" of row 2, and id 202 is its "<".
					int row = id >= NextBase ? id - NextBase : id - PrevBase;
					Choice choice = Choices[row];
					int count = choice.names.Length;
					// A value off the list steps from its first entry.
					int index = Mathf.Max(0, choice.get(edit));
					// Clamping stops at both ends: "<" at index 0 stays at 0, and ">" from
					// "Custom" (-1, raised to 0) lands on index 1.
					choice.set(edit, Mathf.Clamp(index + (id >= NextBase ? 1 : -1), 0, count - 1));
					Show(dialog, edit, row);
				}
				// Any change shows at once, but nothing is written until OK.
				GraphicsConfig.Preview(edit);
				return true;
			},
			(int result) =>
			{
				// Anything but OK takes back what the previews showed.
				if (result != 0) { GraphicsConfig.Preview(GraphicsConfig.Current); }
			});
	}

	private static void Show(ShellDialog dialog, GraphicsConfig.Settings edit, int row)
	{
		string[] names = Choices[row].names;
		int index = Choices[row].get(edit);
		// "Custom" covers a saved value that is not among the listed ones, such as a frame cap
		// missing from FrameCaps.
		dialog.SetText(ValueBase + row, index >= 0 && index < names.Length ? names[index] : "Custom");
	}
}
