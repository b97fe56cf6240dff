using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MWImporter;
using UnityEngine;

/// <summary>
/// A mod's maps for a cel: a cel put down as <c>MW2.PRJ/CEL/&lt;cel&gt;.CEL</c> is shown in the
/// original's place, at the original's size, and a normal map put down as
/// <c>MW2.PRJ/CEL/&lt;cel&gt;_NormalMap.CEL</c> is laid over it (both 16-bit cels) on the world
/// materials that show that cel.
/// </summary>
public static class TextureOverrides
{
	public sealed class Entry
	{
		public Texture2D Base;
		public Texture2D Normal;
	}

	private const string BaseMap = "_BaseColorMap";
	private const string NormalMap = "_NormalMap";
	private static readonly string[] s_worldMaps = { BaseMap, NormalMap };
	private static readonly string[] s_celForms = { ".CEL" };

	private static readonly ConditionalWeakTable<Material, Entry> s_applied = new ConditionalWeakTable<Material, Entry>();
	private static readonly Dictionary<string, Entry> s_byCel = new Dictionary<string, Entry>(System.StringComparer.OrdinalIgnoreCase);

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		s_byCel.Clear();
	}

	/// <summary>The maps a world material's ground offsets apply to.</summary>
	public static IEnumerable<string> WorldMaps => s_worldMaps;

	/// <summary>The mods' maps for a cel; null when no mod has any.</summary>
	public static Entry For(string p_cel)
	{
		if (string.IsNullOrEmpty(p_cel))
			return null;
		string stem = Path.GetFileNameWithoutExtension(p_cel);
		if (s_byCel.TryGetValue(stem, out Entry entry))
			return entry;
		Texture2D color = ModCel(stem), normal = ModCel(stem + NormalMap);
		if (color != null || normal != null)
			entry = new Entry { Base = color, Normal = normal };
		return s_byCel[stem] = entry;
	}

	/// <summary>The mods' 16-bit cel of that name; null when no mod has one.</summary>
	private static Texture2D ModCel(string p_name)
	{
		string file = Mods.Replacement(Mods.PrjRoot, "CEL/" + p_name, s_celForms);
		Color32[] pixels = CelPixels.Decode(file == null ? null : File.ReadAllBytes(file), MWArchive.ArchiveVersion.Card, null,
			out int width, out int height, out bool[] clear, out _);
		return pixels != null ? CelPixels.Texture(pixels, clear, width, height, false, p_name) : null;
	}

	public static Entry Of(Material p_material)
	{
		return p_material != null && s_applied.TryGetValue(p_material, out Entry entry) ? entry : null;
	}

	public static Material NewWorldMaterial(Material p_template)
	{
		return p_template != null ? new Material(p_template) : new Material(Shader.Find("HDRP/Lit"));
	}

	/// <summary>Takes a material's extra maps off.</summary>
	public static void ResetWorld(Material p_material)
	{
		p_material.SetTexture(NormalMap, null);
		s_applied.Remove(p_material);
	}

	public static void ApplyWorld(Material p_material, Entry p_entry, Texture2D p_texture)
	{
		ResetWorld(p_material);
		p_material.SetTexture(BaseMap, p_texture);
		if (p_entry == null)
			return;
		s_applied.Add(p_material, p_entry);
		if (p_entry.Base != null)
		{
			TextureMods.CopyLogicalSize(p_texture, p_entry.Base);
			p_material.SetTexture(BaseMap, p_entry.Base);
		}
		p_material.SetTexture(NormalMap, p_entry.Normal);
	}

	/// <summary>An animation frame on a material that has extra maps: the maps stay.</summary>
	public static void ShowFrame(Material p_material, Entry p_entry, Texture2D p_frame)
	{
		p_material.SetTexture(BaseMap, p_frame);
		p_material.SetTexture(NormalMap, p_entry.Normal);
	}

	/// <summary>The ground's tile length in metres. The normal map repeats with the colour map, so
	/// nothing depends on it.</summary>
	public static void NoteGroundPeriod(float p_period)
	{
	}

	/// <summary>Tiles the ground's normal map once per ground tile, as its colour map.</summary>
	public static void GroundFrost(Material p_material, float p_period)
	{
		if (Of(p_material) != null)
			p_material.SetTextureScale(NormalMap, p_material.GetTextureScale(BaseMap));
	}

	/// <summary>The normal map's offset for the colour map's offset: the same, as both tile
	/// alike.</summary>
	public static Vector2 GroundNormalOffset(Material p_material, Vector2 p_offset)
	{
		return p_offset;
	}
}
