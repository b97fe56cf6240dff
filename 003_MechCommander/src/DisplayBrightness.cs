using System;
using Demech2;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;


//Display brightness: 16 gamma levels, applied to the HUD art and the scene.
public static class DisplayBrightness
{
	//Each level's gamma is 1/(level/16 + 0.5), over 6-bit components.
	private static readonly byte[,] s_gamma = BuildGammaTable();
	public static int Level = 9;

	//The level shown while the slider's being dragged.
	public static int Setting = 9;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Level = Setting = 9;
		s_profile = null;
		SceneManager.sceneUnloaded -= Unloaded;
		SceneManager.sceneUnloaded += Unloaded;
	}

	private static void Unloaded(Scene p_scene)
	{
		//The overlay belongs to its scene, so it's dropped with it.
		if (s_profile == null || p_scene != s_scene) {
			return;
		}

		SharedVolume.Remove(s_profile);
		UnityEngine.Object.Destroy(s_profile);
		s_profile = null;
	}

	private static byte[,] BuildGammaTable()
	{
		byte[,] l_table = new byte[16, 64];

		for (int l_level = 0; l_level < 16; l_level++) {
			// Level 0 gives gamma 2 (darkest), level 8 gives 1, and level 15 gives about 0.73.
			double l_gamma = 1.0 / (l_level * 0.0625 + 0.5);

			for (int l_component = 0; l_component < 64; l_component++) {
				// The cast truncates: at level 0, component 32 gives (32/63)² × 63 ≈ 16.25, stored
				// as 16.
				l_table[l_level, l_component] = (byte) (Math.Pow(l_component / 63.0, l_gamma) * 63.0);
			}
		}

		return l_table;
	}

	public static int Gamma(int p_level, int p_component)
	{
		// Levels are clamped to 0–15 and components wrap to their low 6 bits.
		return s_gamma[Mathf.Clamp(p_level, 0, 15), p_component & 63];
	}

	public static void Load()
	{
		Level = Setting = Mathf.Clamp(Demech2.Audio.Saved.DisplayBrightness, 0, 15);
		Show(Level);
	}

	public static void Show(int p_level)
	{
		HudArt.ApplyBrightness(p_level);
		ApplyToScene(p_level);
	}

	[UsedImplicitly]
	public static int GetFraction(int p_arg)
	{
		// Level as a 16.16 fraction of 15; level 15 is 1.0.
		// Rounded up, so converting back with Mul16(value, 15) gives the same level.
		return (int) ((((long) Level << 16) + 14) / 15);
	}

	[UsedImplicitly]
	public static void PreviewFraction(int p_arg, int p_value)
	{
		// Converts a 16.16 fraction back to a level; the same level again does nothing.
		int l_level = Fixed.Mul16(p_value, 15);

		if (l_level == Setting) {
			return;
		}

		Setting = l_level;
		Show(l_level);
	}

	[UsedImplicitly]
	public static void SetFraction(int p_arg, int p_value)
	{
		Level = Setting = Fixed.Mul16(p_value, 15);
		Demech2.Audio.Saved.DisplayBrightness = Level;
		Show(Level);
	}

	[UsedImplicitly]
	public static void Restore(int p_arg)
	{
		Setting = Level;
		Show(Level);
	}

	private static VolumeProfile s_profile;
	private static Scene s_scene;

	//The gamma table as a master curve on everything, through the shared volume.
	private static void ApplyToScene(int p_level)
	{
		if (s_profile == null) {
			s_profile = ScriptableObject.CreateInstance<VolumeProfile>();
			s_profile.name = "Brightness";
			//One overlay per scene, so a level load's handover resets it.
			s_scene = SceneManager.GetActiveScene();
		}

		if (!s_profile.TryGet(out ColorCurves l_master)) {
			l_master = s_profile.Add<ColorCurves>(true);
		}

		// Seventeen keys from 0 to 1 in sixteenths, each taken from the 6-bit table.
		Keyframe[] l_keys = new Keyframe[17];

		for (int l_i = 0; l_i <= 16; l_i++) {
			float l_input = l_i / 16f;
			float l_output = Gamma(p_level, Mathf.RoundToInt(l_input * 63f)) / 63f;
			l_keys[l_i] = new Keyframe(l_input, l_output);
		}

		AnimationCurve l_curve = new(l_keys);

		for (int l_i = 0; l_i < l_keys.Length; l_i++) {
			// A weight of 0 smooths each key's tangents, so the curve eases between keys instead
			// of overshooting.
			l_curve.SmoothTangents(l_i, 0f);
		}

		l_master.master.Override(new TextureCurve(l_curve, 0f, false, new Vector2(0f, 1f)));

		//Priority 1000, above the other volumes.
		SharedVolume.Add(s_profile, 1000f, true);
		SharedVolume.Commit(s_profile);
	}
}
