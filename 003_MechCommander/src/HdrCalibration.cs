/*
 * Shows a temporary HDR calibration pattern and lets the player step one brightness setting (black
 * level, peak or paper white) while watching it. Run adds this component to a new GameObject, and
 * Build gives it its own orthographic HDRP camera with many post effects turned off. Build also
 * lays out emissive quads and hides the shell's canvas, dialogs and menus. Each arrow key press or
 * mouse wheel turn moves the edited value one entry along its GraphicsConfig step table, then
 * calls Refresh to re-preview and redraw the label, and then invokes changed. Enter, Escape or a
 * left click calls End, and OnDestroy then restores the interface, frees the materials, previews
 * the edited settings and invokes done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

public sealed class HdrCalibration: MonoBehaviour
{
	public enum Step
	{
		Black,
		Peak,
		PaperWhite
	}

	/// <summary>
	/// Quads sit this far in front of the camera, inside its 0.1–10 clip range; the background goes
	/// slightly further back so the logo draws over it.
	/// </summary>
	private const float DISTANCE    = 5f;
	private const float LOGO_SIZE   = .3f;
	/// <summary>
	/// On the Peak step the background glows at this level, expressed like the logo as a multiple
	/// of paperWhite.
	/// </summary>
	private const float BACKGROUND_NITS = 10000f;
	/// <summary>
	/// During Black and Peak the preview's maxNits is raised to this and minNits set to 0.
	/// </summary>
	private const float OPEN_MAXIMUM    = 5000f;
	/// <summary>
	/// Every material FullBright creates is kept here so OnDestroy can destroy it.
	/// </summary>
	private readonly List<Material> made = new List<Material>();
	private Step step;
	private GraphicsConfig.Settings edit;
	private Action changed, done;
	private Material logoMaterial, backgroundMaterial;
	private GameObject label;
	private Canvas screen;
	private RectTransform dialogs, menus;
	/// <summary>
	/// Set only by End: it stops Update from acting again, and it lets OnDestroy invoke done only
	/// when the player finished the calibration.
	/// </summary>
	private bool ended;

	public static void Run(Step p_step, GraphicsConfig.Settings p_edit, Action p_changed, Action p_done)
	{
		GameObject owner = new GameObject("HDR calibration");
		HdrCalibration calibration = owner.AddComponent<HdrCalibration>();
		calibration.step    = p_step;
		calibration.edit    = p_edit;
		calibration.changed = p_changed;
		calibration.done    = p_done;
		// Build reads step, so the fields above must be set before it runs.
		calibration.Build();
	}

	private void Build()
	{
		// The rig is placed far below the scene.
		Vector3 far = new Vector3(0f, -100000f, 0f);
		transform.position = far;
		Camera camera = gameObject.AddComponent<Camera>();
		camera.orthographic = true;
		// An orthographic size of 1 shows two units vertically, from -1 to 1, which the 10×10
		// background fills completely.
		camera.orthographicSize = 1f;
		camera.nearClipPlane = .1f;
		camera.farClipPlane = 10f;
		// This camera has a high depth, so it renders after lower-depth cameras and its pattern
		// covers their image.
		camera.depth = 1000f;
		HDAdditionalCameraData data = gameObject.AddComponent<HDAdditionalCameraData>();
		data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
		data.backgroundColorHDR = Color.black;
		// Volume mask 1 keeps the default layer's volumes, with the tonemapping the calibration
		// previews, and keeps the map volume (layer 31) off the pattern; the frame-setting
		// overrides below turn off effects that would alter the measured brightness.
		data.volumeLayerMask = 1;
		data.customRenderingSettings = true;
		foreach (FrameSettingsField field in new[]{ FrameSettingsField.Bloom, FrameSettingsField.MotionBlur, FrameSettingsField.AtmosphericScattering,
		                                            FrameSettingsField.ExposureControl, FrameSettingsField.Vignette,
		                                            FrameSettingsField.ChromaticAberration, FrameSettingsField.FilmGrain,
		                                            FrameSettingsField.Dithering, FrameSettingsField.LensDistortion,
		                                            FrameSettingsField.SSAO, FrameSettingsField.SSR,
		                                            FrameSettingsField.SSGI, FrameSettingsField.RayTracing,
		                                            FrameSettingsField.DepthOfField })
		{
			// A custom frame setting only takes effect when its bit in the override mask is set,
			// so each field is flagged and then disabled.
			data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
			data.renderingPathCustomFrameSettings.SetEnabled(field, false);
		}
		backgroundMaterial = FullBright();
		logoMaterial = FullBright();
		Quad("Background", backgroundMaterial, new Vector3(0f, 0f, DISTANCE + .1f), new Vector3(10f, 10f, 1f));
		if (step == Step.PaperWhite)
		{
			Color[] swatches = { Color.white, new Color(.75f, .75f, .75f), new Color(.5f, .5f, .5f), new Color(.25f, .25f, .25f),
			                     new Color(.9f, .2f, .1f), new Color(.2f, .75f, .2f), new Color(.2f, .35f, .9f), new Color(.95f, .8f, .25f) };
			for (int index = 0; index < swatches.Length; index++)
			{
				Material material = FullBright();
				// The swatch colours are given in sRGB and converted to linear before being used
				// as emission.
				SetEmission(material, swatches[index].linear.r, swatches[index].linear.g, swatches[index].linear.b);
				// The swatches form a 4×2 grid: x is -0.7 + (index % 4) × 0.47, which gives about
				// -0.7, -0.23, 0.24 and 0.71, and the first four sit at y 0.25, the rest at -0.25.
				Quad("Swatch", material, new Vector3(-.7f + index % 4 * .47f, index < 4 ? .25f : -.25f, DISTANCE), new Vector3(.4f, .4f, 1f));
			}
			SetEmission(backgroundMaterial, .18f, .18f, .18f);
		}
		else
		{
			Quad("Logo", logoMaterial, new Vector3(0f, 0f, DISTANCE), new Vector3(LOGO_SIZE, LOGO_SIZE, 1f));
		}
		ShellView shell = ShellView.Current;
		screen = shell.GetComponent<Canvas>();
		screen.enabled = false;
		dialogs = shell.Dialogs;
		menus = shell.Menus;
		dialogs.gameObject.SetActive(false);
		menus.gameObject.SetActive(false);
		Refresh();
	}

	private Material FullBright()
	{
		// The base colour is black and the emissive exposure weight is 0, so only emission shows
		// and camera exposure does not scale it; ValidateMaterial is called after the properties
		// are changed.
		Material material = new Material(Shader.Find("HDRP/Lit"));
		material.SetColor("_BaseColor", Color.black);
		material.SetFloat("_EmissiveExposureWeight", 0f);
		HDMaterial.ValidateMaterial(material);
		made.Add(material);
		return material;
	}

	private static void SetEmission(Material p_material, float p_r, float p_g, float p_b)
	{
		p_material.SetVector("_EmissiveColor", new Vector4(p_r, p_g, p_b, 1f));
	}

	private void Quad(string p_name, Material p_material, Vector3 p_at, Vector3 p_scale)
	{
		GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
		quad.name = p_name;
		Destroy(quad.GetComponent<Collider>());
		quad.transform.SetParent(transform, false);
		quad.transform.localPosition = p_at;
		quad.transform.localScale = p_scale;
		MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
		renderer.sharedMaterial = p_material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	/// <summary>
	/// Picks the step table that matches the current step; Value reads and writes the matching
	/// field of edit.
	/// </summary>
	private float[] Steps { get { return step == Step.Black ? GraphicsConfig.MinNitsSteps : step == Step.Peak ? GraphicsConfig.MaxNitsSteps : GraphicsConfig.PaperWhiteSteps; } }
	private float Value
	{
		get { return step == Step.Black ? edit.minNits : step == Step.Peak ? edit.maxNits : edit.paperWhite; }
		set
		{
			if (step == Step.Black) edit.minNits = value;
			else if (step == Step.Peak) edit.maxNits = value;
			else edit.paperWhite = value;
		}
	}

	public static string Text(Step p_step, GraphicsConfig.Settings p_settings)
	{
		// The black level shows up to three decimals because its values are small; the other two
		// are shown as whole numbers.
		return p_step == Step.Black ? p_settings.minNits.ToString("0.###") + " nits" :
		       p_step == Step.Peak  ? p_settings.maxNits.ToString("0") + " nits" :
		                              p_settings.paperWhite.ToString("0") + " nits";
	}

	private void Refresh()
	{
		// Changes go to a clone, so the forced range below never reaches edit.
		GraphicsConfig.Settings preview = edit.Clone();
		if (step != Step.PaperWhite)
		{
			preview.tonemap = 0;
			preview.minNits = 0f;
			preview.maxNits = OPEN_MAXIMUM;
			// The logo's emission is the target value divided by paperWhite; for example, maxNits
			// 1000 with paperWhite 200 gives 5, and the Peak background gives 10000 / 200 = 50.
			float level = Value / preview.paperWhite;
			SetEmission(logoMaterial, level, level, level);
			float backdrop = step == Step.Peak ? BACKGROUND_NITS / preview.paperWhite : 0f;
			SetEmission(backgroundMaterial, backdrop, backdrop, backdrop);
		}
		GraphicsConfig.Preview(preview);
		string instruction = step == Step.Black ? "BLACK LEVEL: lower until the square just disappears" :
		                     step == Step.Peak  ? "PEAK BRIGHTNESS: raise until the square just disappears" :
		                                          "PAPER WHITE: set the white swatch to a comfortable white";
		string text = instruction + "    " + Text(step, edit) + "    < > adjust, Enter done";
		// The label is rebuilt on every refresh, so the old one is destroyed first.
		if (label != null) Destroy(label);
		VfxFont font = ShellMain.Instance.BodyFont;
		int width = ShellChrome.Width(font, text) + 12;
		VfxImage image = new VfxImage(width, font.Height + 8, 13);
		ShellChrome.Bevel(image, 0, 0, image.Width, image.Height, false);
		ShellChrome.Label(image, font, text, 6, 4, 1, false);
		// The label is centred across a 640-unit width and placed 8 units down.
		label = ShellImage.Add(dialogs.parent as RectTransform, image, (640 - width) / 2, 8, "Calibration label", ShellChrome.Palette()).gameObject;
	}

	private void Update()
	{
		if (ended) return;
		Keyboard keyboard = CheatCodes.GameKeyboard;
		Mouse mouse = Mouse.current;
		int direction = 0;
		if (keyboard != null)
		{
			if (keyboard.leftArrowKey.wasPressedThisFrame)  direction = -1;
			if (keyboard.rightArrowKey.wasPressedThisFrame) direction = 1;
			if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame)
			{
				End();
				return;
			}
		}
		if (mouse != null)
		{
			float wheel = mouse.scroll.ReadValue().y;
			// When the wheel moves in the same frame as an arrow key, the wheel's direction wins.
			if (wheel != 0f) direction = Math.Sign(wheel);
			if (mouse.leftButton.wasPressedThisFrame)
			{
				End();
				return;
			}
		}
		if (direction == 0) return;
		float[] steps = Steps;
		int index = Array.IndexOf(steps, Value);
		// A value that is not in the table starts from the closest entry; for example, with steps
		// {100, 200, 400}, the value 250 starts at 200, and pressing right sets it to 400.
		if (index < 0) index = Nearest(steps, Value);
		int wanted = Mathf.Clamp(index + direction, 0, steps.Length - 1);
		// The step is skipped only when the clamp did not move and the value is already exactly on
		// a table entry; an off-table value still snaps to the end entry.
		if (wanted == index && Array.IndexOf(steps, Value) >= 0) return;
		Value = steps[wanted];
		Refresh();
		if (changed != null) changed();
	}

	/// <summary>
	/// Uses a strict comparison, so on a tie the lower index is kept.
	/// </summary>
	private static int Nearest(float[] p_steps, float p_value)
	{
		int best = 0;
		for (int index = 1; index < p_steps.Length; index++)
		{
			if (Mathf.Abs(p_steps[index] - p_value) < Mathf.Abs(p_steps[best] - p_value)) best = index;
		}
		return best;
	}

	private void End()
	{
		ended = true;
		// Destroying the object triggers OnDestroy, which does all the restoring.
		Destroy(gameObject);
	}

	private void OnDestroy()
	{
		if (label != null) Destroy(label);
		if (screen != null)  screen.enabled = true;
		if (dialogs != null) dialogs.gameObject.SetActive(true);
		if (menus != null)   menus.gameObject.SetActive(true);
		foreach (Material material in made) Destroy(material);
		// The preview switches back to the edited settings, without the range that Refresh forced.
		GraphicsConfig.Preview(edit);
		if (ended && done != null) done();
	}
}
