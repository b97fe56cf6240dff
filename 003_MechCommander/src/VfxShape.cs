using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A paletted raster - kept paletted so the same image can be colourised any
/// number of ways. Index pixels, top-down, -1 = transparent.</summary>
public sealed class VfxImage {
  public const int Transparent = -1;
  public readonly int Width, Height;
  public readonly int[] Pixels;
  public VfxImage(int width, int height, int fill = Transparent) {
    // Negative sizes become an empty image.
    Width = Math.Max(width, 0); Height = Math.Max(height, 0);
    Pixels = new int[Width * Height];
    // A new int array is already all zero, so a fill of 0 is skipped.
    if (fill != 0) Array.Fill(Pixels, fill);
  }

  public void Colorize(Texture2D texture, Color32[] palette)
    => Colorize(texture, palette, 0, 0, Width, Height);

  /// <summary>Apply only the <c>[left, left+w) x [top, top+h)</c> source rectangle to
  /// <c>texture</c>, which must already hold the rest.</summary>
  public void Colorize(Texture2D texture, Color32[] palette, int left, int top, int w, int h) {
    int x0 = Math.Max(left, 0), y0 = Math.Max(top, 0);
    // Clips the rectangle to the image: left = -5 with w = 10 gives columns 0 to 4.
    int x1 = Math.Min(left + w, Width), y1 = Math.Min(top + h, Height);
    if (x1 <= x0 || y1 <= y0) return;  // entirely off the image
    // Colours straight into the texture's native pixel buffer when its layout matches.
    Color32 clear = new(0, 0, 0, 0);
    // The fast path needs an exact RGBA32, same-size, single-mip match. Otherwise the whole image
    // is repainted, not just the rectangle.
    if (texture.format == TextureFormat.RGBA32 && texture.width == Width && texture.height == Height
        && texture.mipmapCount == 1) {
      // A view of the texture's own memory: writes land directly and need only the Apply below.
      var buffer = texture.GetPixelData<Color32>(0);
      for (int y = y0; y < y1; ++y) {
        int src = y * Width;
        int dst = (Height - 1 - y) * Width;  // source rows run top-down, Unity's run bottom-up
        for (int x = x0; x < x1; ++x) {
          int index = Pixels[src + x];
          // Masking to 0xFF keeps any index inside a 256-entry palette; negative indices become
          // fully clear.
          buffer[dst + x] = index < 0 ? clear : palette[index & 0xFF];
        }
      }
    } else {
      // Any other format, size or a mipped texture: the whole image through an array.
      var pixels = new Color32[Width * Height];
      for (int y = 0; y < Height; ++y) {
        int src = y * Width;
        int dst = (Height - 1 - y) * Width;  // source rows run top-down, Unity's run bottom-up
        for (int x = 0; x < Width; ++x) {
          int index = Pixels[src + x];
          pixels[dst + x] = index < 0 ? clear : palette[index & 0xFF];
        }
      }
      texture.SetPixels32(pixels);
    }
    // Upload without recomputing mipmaps.
    texture.Apply(false, false);
  }

  /// <summary>A fresh RGBA32 texture of the image's size, trilinear and clamped.</summary>
  public Texture2D CreateTexture(string name) {
    // An empty image still gets a 1x1 texture.
    var texture = new Texture2D(Math.Max(Width, 1), Math.Max(Height, 1), TextureFormat.RGBA32, false) {
      name = name
    };
    texture.filterMode = FilterMode.Trilinear;
    texture.wrapMode = TextureWrapMode.Clamp;
    return texture;
  }

  /// <summary>Six-bit VGA values scaled to eight, duplicating the
  /// top two bits into the bottom so 0 stays black and 63 white.</summary>
  public static Color32 Vga(int r6, int g6, int b6)
    => new((byte)(r6 << 2 | r6 >> 4), (byte)(g6 << 2 | g6 >> 4), (byte)(b6 << 2 | b6 >> 4), 0xFF);
}

/// <summary>PCX image load: RLE rows of one 8-bit plane off a 128-byte header.</summary>
public static class VfxPcx {
  public static VfxImage Decode(byte[] data) {
    // Height is Ymax - Ymin + 1 in 16-bit arithmetic, so ymin 0 and ymax 199 give 200 rows.
    int height = ((Word(data, 10) - Word(data, 6)) & 0xFFFF) + 1;
    // Width is the bytes per scan line, so any row padding becomes pixels too.
    int bytesPerPlane = Word(data, 66);
    var image = new VfxImage(bytesPerPlane, height, 0);
    // The 64 spare bytes absorb a run of up to 63 that overshoots the end of the row.
    var row = new byte[bytesPerPlane + 64];
    int at = 128;
    for (int y = 0; y < height; ++y) {
      int x = 0;
      while (x < bytesPerPlane && at < data.Length) {
        int b = data[at++];
        // Top two bits set marks a run: the count is in the low 6 bits and the value is in the
        // next byte.
        if ((b & 0xC0) == 0xC0) {
          int run = b & 0x3F;
          byte value = at < data.Length ? data[at++] : (byte)0;
          for (int i = 0; i < run && x + i < row.Length; ++i) row[x + i] = value;
          x += run;
        } else row[x++] = (byte)b;
      }
      // The row buffer is reused, so if the data ends mid-row, the rest keeps the previous row's
      // bytes.
      for (int i = 0; i < bytesPerPlane; ++i) image.Pixels[y * bytesPerPlane + i] = row[i];
    }
    return image;
  }

  /// <summary>The file's trailing 256-colour block, brought to 6-bit values and scaled to 8.</summary>
  public static void Palette(byte[] data, Color32[] palette) {
    // The last 768 bytes are 256 RGB triples; data must hold at least that many, and palette 256
    // entries. Example: 255 >> 2 = 63, which scales back to 255.
    int at = data.Length - 768;
    for (int i = 0; i < 256; ++i)
      palette[i] = VfxImage.Vga(data[at + i * 3] >> 2, data[at + i * 3 + 1] >> 2, data[at + i * 3 + 2] >> 2);
  }

  /// <summary>
  /// Little-endian 16-bit value.
  /// </summary>
  private static int Word(byte[] data, int at) => data[at] | data[at + 1] << 8;
}

/// <summary>A bitmap font's glyph layout - each glyph's width as an int, then height rows
/// of width bytes; with a colour map, 0xFF is see-through.</summary>
public sealed class VfxFont : Demech2.VfxFont {
  public VfxFont(byte[] data) : base(data) {}

  /// <summary>Draws one glyph into <c>image</c> at top-left, with <c>colors</c>
  /// remapping the glyph's bytes to palette indices (null = 1:1).</summary>
  public int Draw(VfxImage image, int x, int y, char c, byte[] colors) {
    int glyph = Glyph(c);
    // A character the font lacks draws nothing and advances 0.
    if (glyph < 0) return 0;
    // Each glyph starts with its width as an int; Height rows of width bytes follow.
    int width = BitConverter.ToInt32(data, glyph);
    int rows = glyph + 4;
    for (int row = 0; row < Height; ++row) {
      int dy = y + row;
      for (int col = 0; col < width; ++col) {
        int i = rows + row * width + col;
        // Running off the data stops drawing but still returns the full advance.
        if (i >= data.Length) return width;
        int pixel = colors == null ? data[i] : colors[data[i]];
        // 0xFF is see-through only through a colour map; without one it is drawn as index 255.
        if (colors != null && pixel == 0xFF) continue;
        int dx = x + col;
        // Pixels outside the image are clipped one by one.
        if (dx < 0 || dy < 0 || dx >= image.Width || dy >= image.Height) continue;
        image.Pixels[dy * image.Width + dx] = pixel;
      }
    }
    return width;
  }
}

/// <summary>A sprite animation: a frame count at 4, an 8-byte index entry per frame from 8
/// whose first int is the frame's offset; each frame holds its bounds as ints at 8 to 20
/// and its RLE rows from 24.</summary>
public static class VfxShape {
  public static int FrameCount(byte[] data)
    => data == null || data.Length < 8 ? 0 : BitConverter.ToInt32(data, 4);

  /// <summary>Whether a frame's index entry and header lie inside the data and its
  /// bounds are ordered and under 4096 wide and high.</summary>
  public static bool IsValid(byte[] data, int frame) {
    // Only the index entry's first 4 bytes, the frame offset, need to lie inside the data.
    if (data == null || frame < 0 || frame >= FrameCount(data) || 8 + frame * 8 + 4 > data.Length) return false;
    int start = BitConverter.ToInt32(data, 8 + frame * 8);
    if (start < 0 || start + 24 > data.Length) return false;
    int x0 = BitConverter.ToInt32(data, start + 8), y0 = BitConverter.ToInt32(data, start + 12);
    int x1 = BitConverter.ToInt32(data, start + 16), y1 = BitConverter.ToInt32(data, start + 20);
    // Bounds are inclusive, so the widest valid frame is 4096 pixels.
    return x1 >= x0 && y1 >= y0 && x1 - x0 < 4096 && y1 - y0 < 4096;
  }

  /// <summary>The first int of a frame's header.</summary>
  public static int Bounds(byte[] data, int frame) =>
    BitConverter.ToInt32(data, BitConverter.ToInt32(data, 8 + frame * 8));

  /// <summary>Draws one frame over a buffer of <see cref="VfxImage.Transparent"/>; the
  /// origin is the frame's top-left bound.</summary>
  public static VfxImage Decode(byte[] data, int frame, out int originX, out int originY) {
    // The frame is not checked here; IsValid guards the offset and bounds.
    int start = BitConverter.ToInt32(data, 8 + frame * 8);
    int x0 = BitConverter.ToInt32(data, start + 8), y0 = BitConverter.ToInt32(data, start + 12);
    int x1 = BitConverter.ToInt32(data, start + 16), y1 = BitConverter.ToInt32(data, start + 20);
    originX = x0; originY = y0;
    // Reversed bounds give an empty image, with the origin still set.
    if (x1 < x0 || y1 < y0) return new VfxImage(0, 0);
    // Inclusive bounds: x0 = 10 and x1 = 19 give 10 columns.
    var image = new VfxImage(x1 - x0 + 1, y1 - y0 + 1);
    int at = start + 24;
    // 0 ends the row, 1 skips the count in the next byte; any other code's half is a run
    // length - an odd code copies that many bytes, an even one repeats the next byte.
    for (int y = 0; y < image.Height; ++y) {
      int x = 0;
      while (at < data.Length) {
        int code = data[at++];
        if (code == 0) break;
        // Skipped pixels keep the transparent fill.
        if (code == 1) { x += data[at++]; continue; }
        // Example: code 7 copies the next 3 bytes, and code 6 repeats the next byte 3 times.
        int run = code >> 1;
        bool literal = (code & 1) != 0;
        for (int i = 0; i < run; ++i) {
          int pixel = literal ? data[at + i] : data[at];
          // Pixels past the width are dropped, but the read position still advances so the stream
          // stays in step.
          if (x + i < image.Width) image.Pixels[y * image.Width + x + i] = pixel;
        }
        at += literal ? run : 1;
        x += run;
      }
      // If the data ends early, the remaining rows stay transparent.
      if (at >= data.Length) break;
    }
    return image;
  }
}

/// <summary>Materials smooth enough (at least 0.9) get their <b>_RayTracing</b> flag and
/// RayTracingPrepass pass switched with the ray tracing setting.</summary>
public static class RecursiveSurfaces {
  public const float MinSmoothness = 0.9f;
  private static bool s_on;
  /// <summary>
  /// Cleared on subsystem registration, so play mode entered without a domain reload starts with no
  /// tracked materials and ray tracing off.
  /// </summary>
  [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() { s_materials.Clear(); s_on = false; }

  /// <summary>Tracks a material that is smooth enough, and turns it off and forgets it
  /// once it no longer is.</summary>
  public static void Mark(UnityEngine.Material p_material, float p_smoothness) {
    if (p_material == null) return;
    // A tracked material gets the current setting at once; marking it twice is harmless.
    if (p_smoothness >= MinSmoothness) { s_materials.Add(p_material); Set(p_material, s_on); }
    else if (s_materials.Remove(p_material)) Set(p_material, false);
  }

  public static void SetOn(bool p_on) {
    s_on = p_on;
    // Destroyed materials compare equal to null; drop them.
    s_materials.RemoveWhere(m => (UnityEngine.Object)m == null);
    foreach (UnityEngine.Material material in s_materials) Set(material, p_on);
  }

  private static void Set(UnityEngine.Material p_material, bool p_on) {
    // Materials without the property keep both their flag and their pass as they are.
    if (!p_material.HasProperty("_RayTracing")) return;
    p_material.SetFloat("_RayTracing", p_on ? 1f : 0f);
    p_material.SetShaderPassEnabled("RayTracingPrepass", p_on);
  }

  private static readonly HashSet<UnityEngine.Material> s_materials = new HashSet<UnityEngine.Material>();
}
