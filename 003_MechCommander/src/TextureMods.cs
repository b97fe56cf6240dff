using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Texture sizes as the game sees them: a texture made from another (or put in its
/// place) keeps the original's size for texel maths.</summary>
public static class TextureMods
{
	private sealed class Size
	{
		public Vector2Int Value;
	}

	private static readonly ConditionalWeakTable<Texture2D, Size> s_sizes = new ConditionalWeakTable<Texture2D, Size>();

	/// <summary>The size recorded for the texture, else its own.</summary>
	public static Vector2Int LogicalSize(Texture2D p_texture)
	{
		return s_sizes.TryGetValue(p_texture, out Size size) ? size.Value : new Vector2Int(p_texture.width, p_texture.height);
	}

	public static void CopyLogicalSize(Texture2D p_from, Texture2D p_to)
	{
		s_sizes.AddOrUpdate(p_to, new Size { Value = LogicalSize(p_from) });
	}

	/// <summary>Point filtering for a texture shown at the game's own size, so its texels stay
	/// square.</summary>
	public static void Blocky(Texture2D p_texture)
	{
		if (p_texture != null && LogicalSize(p_texture) == new Vector2Int(p_texture.width, p_texture.height))
			p_texture.filterMode = FilterMode.Point;
	}
}
