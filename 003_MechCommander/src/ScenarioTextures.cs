using System;
using System.Collections;
using System.Collections.Generic;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// A scenario's textures, read off the BWD records of its include tree into one texture
/// container: the palette from the first PALG, then in each map BWD (characters 4-6 of its name
/// "MAP") the BMPJ bitmaps, which the next BMID or BSEC gathers as its frames.
/// </summary>
public static class ScenarioTextures
{
	public static IEnumerator Load(PrjFile p_prj, List<int> p_tree, string p_prefix, SceneLoad p_textures,
		BWDPalg.PaletteID p_palette, AssetSource p_source = null)
	{
		AssetSource source = p_source ?? AssetSource.World;
		Color[] palette = Palette(p_prj, p_tree, (int)p_palette) ?? source.Palette ?? MissionData.pal;
		source.Palette = palette;
		if (p_source == null)
			MissionData.pal = palette;
		GameEdition edition = source.Edition;
		BWDTextureContainer container = new BWDTextureContainer();
		foreach (int id in p_tree)
		{
			string name = p_prj.GetResourceName("BWD", id);
			if (name == null || name.Length < 7 || !string.Equals(name.Substring(4, 3), "MAP", StringComparison.OrdinalIgnoreCase))
				continue;
			List<BWDBmpj> frames = new List<BWDBmpj>();
			foreach (BwdRecord record in BwdStream.Read(p_prj, id))
				if (record.Tag == "BMPJ")
				{
					string bitmap = record.Text(10);
					frames.Add(new BWDBmpj { TextureId = record.S16(8), TextureName = bitmap,
						TextureReference = TextureHelper.GetTexture(p_prj, bitmap, palette, true) });
				}
				else if (record.Tag == "BMID" || record.Tag == "BSEC")
				{
					bool animated = record.Tag == "BSEC";
					// A texture id with no bitmaps of its own shares the frames of the one before.
					BWDTextureID texture = new BWDTextureID
					{
						TextureID = BWDTextureContainer.RecordSlot(record.S16(8), edition),
						IsAnimated = animated,
						// 182 ticks to the second.
						Time = animated ? record.S16(10) / 182f : 0f,
						Frames = frames.Count > 0 ? frames : container.Current?.Frames ?? frames
					};
					frames = new List<BWDBmpj>();
					// The first texture with an id wins.
					if (!container.Textures.ContainsKey(texture.TextureID))
						container.AddTexture(texture.TextureID, texture);
				}
			yield return null;
		}
		if (container.Textures.Count == 0)
			Debug.LogWarning("ScenarioTextures: " + p_prefix + "'s tree names no textures");
		p_textures.textures ??= new List<BWDTextureContainer>();
		p_textures.textures.Add(container);
	}

	/// <summary>The colours of the first PALG's palette for the slot, 6-bit components scaled to
	/// 1; null when the tree has none or it is missing.</summary>
	private static Color[] Palette(PrjFile p_prj, List<int> p_tree, int p_slot)
	{
		foreach (int id in p_tree)
			foreach (BwdRecord record in BwdStream.Read(p_prj, id))
			{
				if (record.Tag != "PALG")
					continue;
				int pal = record.S16(8 + p_slot * 2);
				byte[] data = pal > 0 ? PrjCache.Resource(p_prj, "PAL", pal) : null;
				if (data == null || data.Length < 768)
					return null;
				Color[] colours = new Color[256];
				for (int i = 0; i < 256; i++)
					colours[i] = new Color((data[i * 3] & 63) / 63f, (data[i * 3 + 1] & 63) / 63f, (data[i * 3 + 2] & 63) / 63f);
				return colours;
			}
		return null;
	}
}
