using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>A catalog's CEL resources as textures, decoded once per catalog, cel, kind and
/// palette.</summary>
public static class CelTextures
{
	public enum Kind
	{
		/// <summary>One texture, its clear pixels with zero alpha.</summary>
		Alpha,
		/// <summary>An animation frame: the opaque texture, then the one with clear pixels.</summary>
		Anim
	}

	private static readonly Dictionary<(PrjFile, int, Kind, Color[]), Texture2D[]> s_made = new Dictionary<(PrjFile, int, Kind, Color[]), Texture2D[]>();

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics() { s_made.Clear(); }

	/// <summary>The cel's textures; null when it is missing or won't decode.</summary>
	public static Texture2D[] Get(PrjFile p_prj, int p_celId, Kind p_kind, Color[] p_palette)
	{
		var key = (p_prj, p_celId, p_kind, p_palette);
		if (s_made.TryGetValue(key, out Texture2D[] made))
			return made;
		byte[] data = PrjCache.Resource(p_prj, "CEL", p_celId);
		Color32[] pixels = CelPixels.Decode(data, AssetSource.Of(p_prj).Version, p_palette,
			out int width, out int height, out bool[] clear, out _);
		if (pixels != null)
		{
			string name = p_prj.GetResourceName("CEL", p_celId);
			made = p_kind == Kind.Alpha
				? new[] { CelPixels.Texture(pixels, clear, width, height, true, name) }
				: new[] { CelPixels.Texture(pixels, clear, width, height, false, name), CelPixels.Texture(pixels, clear, width, height, true, name + " clear") };
		}
		// A cel that fails is remembered too, so it isn't read again every frame.
		return s_made[key] = made;
	}
}
