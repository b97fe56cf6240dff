/*
 * Reads a 16-bit texture into two Unity textures built from the same pixel words, one decoding
 * them as 5-6-5 and one as 5-5-5. The size is checked against the bytes left before any pixel is
 * read.
 */
using System.IO;
using MekEngine.Formats;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// A 16-bit texture: int16 width, int16 height, then the pixels row by row from the top, a
    /// little-endian word each. texture reads the words as 5-6-5, texture555 as 5-5-5.
    /// </summary>
    public class MW555File : MWFile
    {
        public Texture2D texture;
        public Texture2D texture555;

        public override void Load(BinaryReader r)
        {
            int width = r.ReadInt16();
            int height = r.ReadInt16();
            // The 2L keeps the byte count in long: 32767 x 32767 x 2 would overflow an int and
            // could pass the check.
            if (width <= 0 || height <= 0 || r.BaseStream.Length - r.BaseStream.Position < width * height * 2L)
                throw new MWArchiveLoadException(FullName + " is too short for a " + width + "x" + height + " texture");
            var rgb565 = new Color32[width * height];
            var rgb555 = new Color32[width * height];
            for (int y = height - 1; y >= 0; y--)
                for (int x = 0; x < width; x++)
                {
                    ushort p = r.ReadUInt16();
                    // Unity's rows count from the bottom.
                    rgb565[y * width + x] = new Color32(Expand(p >> 11, 31), Expand(p >> 5 & 63, 63), Expand(p & 31, 31), 255);
                    // The 5-5-5 reading drops bit 15; red comes from bits 10-14.
                    rgb555[y * width + x] = new Color32(Expand(p >> 10 & 31, 31), Expand(p >> 5 & 31, 31), Expand(p & 31, 31), 255);
                }
            texture = Create(rgb565, width, height, Name);
            texture555 = Create(rgb555, width, height, Name);
        }

        private static byte Expand(int p_value, int p_max)
        {
            // Integer scaling puts a channel's maximum at 255. For example, 16 of 31 gives 4080 /
            // 31 = 131.
            return (byte)(p_value * 255 / p_max);
        }

        private static Texture2D Create(Color32[] p_pixels, int p_width, int p_height, string p_name)
        {
            var tex = new Texture2D(p_width, p_height) { name = p_name };
            tex.SetPixels32(p_pixels);
            tex.Apply();
            return tex;
        }
    }
}
