using System;
using UnityEngine;

// Paletted textures.  Every file opens with its width and height as int32s.
//  .map - palette indices, one byte a pixel, right after the header.
//  others - the name of a palette-index table at byte 8, then from byte 24
//           one 16-bit word per 4×4 block: with the top bit set its low
//           byte is the index of the whole block, otherwise it selects 16
//           indices from the table.
public static class I76Texture
{
    public const int Key = 255;

    public static byte[] Decode(I76Resources resources, byte[] data, string name, out int width, out int height)
    {
        width = height = 0;
        if (data == null || data.Length < 8) return null;
        width = BitConverter.ToInt32(data, 0);
        // Only the low 29 bits of this word are the height.
        height = BitConverter.ToInt32(data, 4) & 0x1fffffff;
        // The 4096 cap bounds the allocation at 16M pixels.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096) return null;

        byte[] pixels = new byte[width * height];
        if (name.EndsWith(".map", StringComparison.OrdinalIgnoreCase))
        {
            // A short .map leaves its remaining pixels at index 0.
            Array.Copy(data, 8, pixels, 0, Math.Min(pixels.Length, data.Length - 8));
            return pixels;
        }

        byte[] palette = resources.Read(I76Chunks.Text(data, 8, 16));
        // Rounds up: a width of 10 needs 3 blocks, and the overhang is clipped below.
        int blocksWide = (width + 3) / 4;
        int blocksHigh = (height + 3) / 4;
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                int at = 24 + 2 * (by * blocksWide + bx);
                // If the block words run out, the remaining pixels stay at index 0.
                if (at + 2 > data.Length) return pixels;
                int block = BitConverter.ToUInt16(data, at);
                for (int i = 0; i < 16; i++)
                {
                    int x = bx * 4 + (i & 3), y = by * 4 + (i >> 2);
                    if (x >= width || y >= height) continue;
                    // The table has 4 bytes before it, then 16 indices per block: block 2, pixel 5
                    // reads byte 4 + 32 + 5 = 41. A missing table, or an entry past its end, gives
                    // index 0.
                    int c = 4 + block * 16 + i;
                    pixels[y * width + x] = (block & 0x8000) != 0
                        ? (byte)(block & Key)
                        : (palette != null && c < palette.Length ? palette[c] : (byte)0);
                }
            }
        return pixels;
    }

    // The ones with their own colours: an .m16 holds one palette index per
    // pixel, then a colour count and up to 256 16-bit 5-6-5 colours.
    // Entries past the count are black.
    public static byte[] DecodeM16(byte[] data, out int width, out int height, out Color32[] p_colors, out int p_count)
    {
        width = height = p_count = 0;
        p_colors = null;
        if (data == null || data.Length < 12) return null;
        width = BitConverter.ToInt32(data, 0);
        height = BitConverter.ToInt32(data, 4) & 0x7fffffff;
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096) return null;
        // The 8-byte header, the pixels and the 4-byte colour count must all fit in the data.
        if (8 + width * height + 4 > data.Length) return null;

        byte[] pixels = new byte[width * height];
        Array.Copy(data, 8, pixels, 0, pixels.Length);
        int at = 8 + pixels.Length;
        // The count is capped at 256. A negative count leaves every entry black.
        p_count = Math.Min(BitConverter.ToInt32(data, at), 256);
        p_colors = new Color32[256];
        for (int i = 0; i < 256; i++)
        {
            if (i >= p_count || at + 4 + i * 2 + 2 > data.Length)
                p_colors[i] = new Color32(0, 0, 0, Key);
            else
            {
                int c = BitConverter.ToUInt16(data, at + 4 + i * 2);
                // Each channel is scaled to 0-255: red 31 gives 255, and green 32 gives 32 * 255 /
                // 63 = 129.
                p_colors[i] = new Color32((byte)((c >> 11) * Key / 31), (byte)(((c >> 5) & 63) * Key / 63), (byte)((c & 31) * Key / 31), Key);
            }
        }
        return pixels;
    }

    // a texture's own .m16 with its palette wins over the shared one;
    // p_clearFrom is the first index that a keyed texture makes transparent
    public static byte[] Load(I76Resources resources, string file, Color32[] p_palette, out int width, out int height, out Color32[] p_colors, out int p_clearFrom)
    {
        int dot = file.LastIndexOf('.');
        // For example, "wall.map" looks for "wall.m16". A name with no dot simply gets ".m16"
        // appended.
        string m16 = (dot >= 0 ? file.Substring(0, dot) : file) + ".m16";
        if (resources.Exists(m16))
        {
            // p_clearFrom becomes the .m16's colour count, so a keyed texture clears every index
            // past its own colours.
            byte[] decoded = DecodeM16(resources.Read(m16), out width, out height, out p_colors, out p_clearFrom);
            if (decoded != null) return decoded;
        }
        p_colors = p_palette;
        // With the shared palette, only index 255 is cleared.
        p_clearFrom = Key;
        return Decode(resources, resources.Read(file), file, out width, out height);
    }

    // keyed textures clear alpha where the index is at or past p_clearFrom
    // and get a mip chain; the rows are flipped to Unity's bottom-up order.
    public static Texture2D Create(byte[] pixels, int width, int height, Color32[] palette, string name, bool keyed = false)
    {
        return Create(pixels, width, height, palette, name, keyed, Key);
    }

    public static Texture2D Create(byte[] pixels, int width, int height, Color32[] palette, string name, bool keyed, int p_clearFrom)
    {
        Color32[] colors = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte index = pixels[y * width + x];
                Color32 color = palette[index];
                if (keyed && index >= p_clearFrom) color.a = 0;
                // Row 0 of the file becomes the top row of the texture.
                colors[(height - 1 - y) * width + x] = color;
            }

        // Only keyed textures get mipmaps. Apply(keyed, false) rebuilds them and keeps the texture
        // readable.
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, keyed);
        texture.name = name;
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.SetPixels32(colors);
        texture.Apply(keyed, false);
        return texture;
    }

    // an .act is 256 24-bit colours
    public static Color32[] Palette(byte[] act)
    {
        Color32[] palette = new Color32[256];
        for (int i = 0; i < 256; i++)
            palette[i] = act != null && i * 3 + 2 < act.Length
                ? new Color32(act[i * 3], act[i * 3 + 1], act[i * 3 + 2], Key)
                : new Color32((byte)i, (byte)i, (byte)i, Key);
        return palette;
    }
}
