using UnityEngine;

/// <summary>The world's textures' colours.</summary>
public static class WorldTextures
{
	/// <summary>The palette the world's textures were decoded with; null before one is
	/// loaded.</summary>
	public static Color32[] Palette
	{
		get
		{
			Color[] colours = AssetSource.World.Palette ?? MissionData.pal;
			if (colours == null)
				return null;
			Color32[] palette = new Color32[colours.Length];
			for (int i = 0; i < colours.Length; i++)
				palette[i] = colours[i];
			return palette;
		}
	}
}
