using System;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>The textures that BWD bitmap records name: CEL resources found by name in the
/// catalog being read, decoded with the world's palette, each once.</summary>
public static class TextureHelper
{
	private static readonly Dictionary<PrjFile, Dictionary<string, int>> s_ids = new Dictionary<PrjFile, Dictionary<string, int>>();
	private static readonly Dictionary<(PrjFile, string, Color[], bool), TextureInfo> s_made = new Dictionary<(PrjFile, string, Color[], bool), TextureInfo>();

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		s_ids.Clear();
		s_made.Clear();
	}

	/// <summary>The texture named p_name in the catalog being loaded (else the world's), with its
	/// clear-pixel variant when p_transparent; only its name when there is no such cel.</summary>
	public static TextureInfo GetTexture(string p_name, bool p_transparent)
	{
		PrjFile prj = MWArchive.Loading?.Prj ?? AssetSource.World.Prj;
		return GetTexture(prj, p_name, MissionData.pal, p_transparent);
	}

	public static TextureInfo GetTexture(PrjFile p_prj, string p_name, Color[] p_palette, bool p_transparent)
	{
		var key = (p_prj, p_name ?? string.Empty, p_palette, p_transparent);
		if (s_made.TryGetValue(key, out TextureInfo made))
			return made;
		made = new TextureInfo { name = p_name };
		int id = CelId(p_prj, p_name);
		byte[] data = id > 0 ? PrjCache.Resource(p_prj, "CEL", id) : null;
		bool[] clear = null;
		Color32[] pixels = data == null ? null : CelPixels.Decode(data, AssetSource.Of(p_prj).Version, p_palette,
			out made.width, out made.height, out clear, out made.xelPixels);
		if (pixels != null)
		{
			made.name = p_prj.GetResourceName("CEL", id);
			made.texture = CelPixels.Texture(pixels, clear, made.width, made.height, false, made.name);
			made.hasAlpha = Array.IndexOf(clear, true) >= 0;
			if (p_transparent)
				made.transparentTexture = CelPixels.Texture(pixels, clear, made.width, made.height, true, made.name + " clear");
		}
		return s_made[key] = made;
	}

	/// <summary>The cel's id by its name, with or without the extension; 0 when there is none.</summary>
	private static int CelId(PrjFile p_prj, string p_name)
	{
		if (p_prj == null || string.IsNullOrEmpty(p_name))
			return 0;
		if (!s_ids.TryGetValue(p_prj, out Dictionary<string, int> ids))
		{
			s_ids[p_prj] = ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (int id in p_prj.GetResourceIds("CEL"))
			{
				string name = p_prj.GetResourceName("CEL", id);
				int dot = name.IndexOf('.');
				ids.TryAdd(name, id);
				if (dot >= 0)
					ids.TryAdd(name.Substring(0, dot), id);
			}
		}
		return ids.TryGetValue(p_name.Trim(), out int found) ? found : 0;
	}
}
