using System;
using System.IO;
using UnityEngine;

// ─── Dashboard glyph atlas ────────────────────────────────────────────────
// The font file holds the glyph count at offset 4, the glyph height at 8
// and a table of glyph offsets at 16. Each glyph is its width followed by
// width × height bytes, 255 being transparent. All glyphs are packed into
// one atlas and drawn through IMGUI; a tab advances the pen to the next
// stop of the given table, or of uniform DefaultStop stops without one.
public sealed class I76DashFont
{
    private const int Gap = 2;                                           // pen advance between glyphs
    private const int Fallback = 42;                                     // '*' for characters beyond the font
    private const int DefaultStop = 32;                                  // uniform stop without a tab table
    private const int Stops = 8;

    private int[] widths;
    private Rect[] uvs;
    private Texture2D atlas;
    public int Height { get; private set; }

    public static I76DashFont Load(string p_path)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(p_path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("I76DashFont: " + p_path + " could not be read: " + e.Message);
            return null;
        }
        // Anything shorter than the 16-byte header is rejected.
        if (data.Length < 16)
        {
            return null;
        }
        int count = BitConverter.ToInt32(data, 4);
        int height = BitConverter.ToInt32(data, 8);
        // The whole offset table must fit in the file.
        if (count <= 0 || height <= 0 || 16 + count * 4 > data.Length)
        {
            return null;
        }

        var font = new I76DashFont { Height = height, widths = new int[count], uvs = new Rect[count] };
        int total = 0;
        for (int i = 0; i < count; ++i)
        {
            int offset = BitConverter.ToInt32(data, 16 + i * 4);
            int width = offset >= 0 && offset + 4 <= data.Length ? BitConverter.ToInt32(data, offset) : 0;
            // A glyph whose pixels would run past the end of the file gets width 0 and is never
            // drawn.
            font.widths[i] = width > 0 && offset + 4 + width * height <= data.Length ? width : 0;
            // Each glyph is followed by one empty atlas column.
            total += font.widths[i] + 1;
        }

        // The atlas is as wide as all glyph widths plus one column each: widths 5 and 6 give 13.
        font.atlas = new Texture2D(Mathf.Max(1, total), height, TextureFormat.RGBA32, false);
        font.atlas.filterMode = FilterMode.Point;                        // pixel-exact
        font.atlas.wrapMode = TextureWrapMode.Clamp;

        // Texture rows run bottom-up, so the glyph rows are flipped.
        var pixels = new Color32[font.atlas.width * height];
        int x0 = 0;
        for (int i = 0; i < count; ++i)
        {
            int width = font.widths[i];
            int at = BitConverter.ToInt32(data, 16 + i * 4) + 4;
            for (int r = 0; r < height; ++r)
            {
                for (int c = 0; c < width; ++c)
                {
                    if (data[at + r * width + c] != 255)                 // 255 is transparent
                    {
                        // Glyph row 0, the top row, goes to texture row height - 1.
                        pixels[(height - 1 - r) * font.atlas.width + x0 + c] = new Color32(255, 255, 255, 255);
                    }
                }
            }
            font.uvs[i] = new Rect(x0 / (float)font.atlas.width, 0f, width / (float)font.atlas.width, 1f);
            x0 += width + 1;
        }
        font.atlas.SetPixels32(pixels);
        // The pixel copy is released from CPU memory, so the atlas cannot be read back afterwards.
        font.atlas.Apply(false, true);
        return font;
    }

    private int Glyph(char p_c)
    {
        // The character code is the glyph index; codes at or beyond the glyph count use glyph 42.
        return p_c < widths.Length ? p_c : Fallback;
    }

    // Pen advance of the text, tabs counted as glyphs.
    public float Width(string p_text)
    {
        float width = 0f;
        if (p_text != null)
        {
            foreach (char c in p_text)
            {
                // A tab is measured as a glyph here, unlike in Draw.
                width += widths[Glyph(c)] + Gap;
            }
        }
        return width;
    }

    // p_x/p_y: the batch origin in dash units, scaled by p_sx/p_sy.
    public void Draw(string p_text, float p_x, float p_y, float[] p_tabs,
        float p_sx, float p_sy, Color p_color)
    {
        // Only the Repaint event draws; layout and input events return here.
        if (string.IsNullOrEmpty(p_text) || Event.current.type != EventType.Repaint)
        {
            return;
        }

        Color saved = GUI.color;
        GUI.color = p_color;
        float x = p_x;
        int stop = 0;                                                    // the next stop to stand on
        foreach (char c in p_text)
        {
            if (c == '\t')
            {
                float tab = 0f;
                // The stop index carries over between tabs in one string, so stops are only ever
                // searched forward.
                for (; stop < Stops; ++stop)
                {
                    // Default stops fall at 32, 64, ... 256; a negative entry or the end of the
                    // table ends the search.
                    tab = p_tabs != null ? (stop < p_tabs.Length ? p_tabs[stop] : -1f) : (stop + 1) * DefaultStop;
                    if (tab < 0f || tab > x - p_x)
                    {
                        break;
                    }
                }
                // With no stop ahead, the pen moves on by DefaultStop; with default stops, a pen
                // at 40 moves to 64.
                x = tab >= 0f && stop < Stops ? p_x + tab : x + DefaultStop;
                continue;
            }
            int index = Glyph(c);
            int width = widths[index];
            if (width > 0)
            {
                // Scaled by the current dash/screen ratio.
                GUI.DrawTextureWithTexCoords(
                    new Rect(x * p_sx, p_y * p_sy, width * p_sx, Height * p_sy),
                    atlas, uvs[index], true);
            }
            x += width + Gap;
        }
        GUI.color = saved;
    }
}
