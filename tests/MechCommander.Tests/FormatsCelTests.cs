/*
 * Writes a 3x2 cel into a PRJ archive in memory, decodes it through a small palette with
 * TextureHelper.GetTexture, and checks the size, the raw indices, the opaque colours and the zero
 * alpha of index 255 in the transparent texture.
 */
using System;
using System.IO;
using MWImporter;
using UnityEngine;
using Xunit;

public class FormatsCelTests
{
	[Fact]
	public void DecodesACelThroughThePalette()
	{
		// A 3x2 8-bit cel: int16 width, int16 height, int32 flags, then its palette indices.
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		w.Write((short)3); w.Write((short)2); w.Write(1);
		w.Write(new byte[] { 1, 2, 255, 2, 1, 0 });
		// The cel is stored as GRASS.CEL but looked up below as "grass".
		PrjFile prj = FormatsPrj.Write((int)MWArchive.ArchiveVersion.Classic, ("CEL", 7, new[] { ("GRASS.CEL", file.ToArray()) }));
		Color[] palette = new Color[256];
		palette[0] = Color.black;
		palette[1] = new Color(1f, 0f, 0f);
		palette[2] = new Color(0f, 0f, 1f);
		palette[255] = new Color(0f, 1f, 0f);

		TextureInfo info = TextureHelper.GetTexture(prj, "grass", palette, true);
		Color32[] opaque = info.texture.GetPixels32();
		Color32[] clear = info.transparentTexture.GetPixels32();
		Assert.Equal((3, 2, "GRASS.CEL", true), (info.width, info.height, info.name, info.hasAlpha));
		Assert.Equal(new byte[] { 1, 2, 255, 2, 1, 0 }, info.xelPixels);
		Assert.Equal(new Color32(255, 0, 0, 255), opaque[0]);
		Assert.Equal(new Color32(0, 0, 255, 255), opaque[3]);
		// Index 255 keeps its green in the opaque texture.
		Assert.Equal(new Color32(0, 255, 0, 255), opaque[2]);
		// The clear pixel takes its opaque neighbours' mean colour at zero alpha.
		Assert.Equal(0, clear[2].a);
		Assert.Equal(255, clear[4].a);
		// Green 0 shows that index 255's own colour is not carried over into the clear texture.
		Assert.Equal(0, clear[2].g);
	}
}
