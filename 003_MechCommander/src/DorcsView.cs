using System;
using System.Collections.Generic;
using System.IO;
using Demech2;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Shows a GIF animation centred in a HUD rectangle with a timed
/// brightness fade, and points the view camera at a part of the display.</summary>
public static class DorcsView
{
    public static Camera Camera;

    private static Texture2D s_gif;
    private static Color32[] s_gifPixels, s_tinted;

    // Fade ramp: start level, target level, start time and length in seconds
    private static float s_fadeFrom, s_fadeTo = 1f, s_fadeStart, s_fadeSeconds;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Release()
    {
        if (s_gif != null) UnityEngine.Object.Destroy(s_gif);
        s_gif = null;
        s_tinted = null;
        s_gifPixels = null;
    }

    /// <summary>Keeps the camera and runs the per-frame update
    /// (Demech2.Dorcs.UpdateDorcs).</summary>
    public static bool Frame(HudPage p_hud, Camera p_camera)
    {
        Camera = p_camera;
        return Dorcs.UpdateDorcs(p_hud);
    }

    /// <summary>Points the camera at p_rect, given relative to the whole
    /// display p_display.</summary>
    public static void ShowView(Pane p_rect, Pane p_display)
    {
        if (Camera == null) return;
        // Pane edges are inclusive, so the display spans X1 - X0 + 1 pixels; a 0..639 display is
        // 640 wide.
        float w = p_display.X1 - p_display.X0 + 1, h = p_display.Y1 - p_display.Y0 + 1;
        Camera.enabled = true;
        // Viewport rects count y from the bottom and panes from the top, so the bottom offset is
        // measured from Y1. A pane at rows 0..99 of a 0..479 display gets y = 380/480.
        Camera.rect = new Rect(
            (p_rect.X0 - p_display.X0) / w,
            (p_display.Y1 - p_rect.Y1) / h,
            Mathf.Max(1, p_rect.X1 - p_rect.X0 + 1) / w,
            Mathf.Max(1, p_rect.Y1 - p_rect.Y0 + 1) / h);
    }

    public static void HideView()
    {
        if (Camera != null) Camera.enabled = false;
    }

    /// <summary>The camera back over the whole display.</summary>
    public static void RestoreView()
    {
        if (Camera == null) return;
        Camera.rect = new Rect(0, 0, 1, 1);
        Camera.enabled = true;
    }

    /// <summary>Starts a fade to p_to over p_ticks simulation ticks (181 per
    /// second): p_ticks > 0 ramps from the level showing now, otherwise the
    /// ramp starts at p_from.</summary>
    public static void StartFade(float p_from, float p_to, int p_ticks)
    {
        // With a positive length the ramp starts from whatever level is on screen now, so a fade
        // started mid-fade does not jump.
        s_fadeFrom = p_ticks > 0 ? Brightness : p_from;
        s_fadeTo = p_to;
        s_fadeStart = Time.unscaledTime;
        // 181 ticks make one second; 362 ticks give a two-second ramp. Zero or negative ticks make
        // Brightness jump straight to the target.
        s_fadeSeconds = p_ticks / 181f;
    }

    private static float Brightness
    {
        get
        {
            // A zero length has no ramp; this also keeps the division below from dividing by zero.
            if (s_fadeSeconds <= 0f) return s_fadeTo;
            // The ramp is clamped, so once it has run its full length the level stays at the
            // target.
            float t = Mathf.Clamp01((Time.unscaledTime - s_fadeStart) / s_fadeSeconds);
            return Mathf.Lerp(s_fadeFrom, s_fadeTo, t);
        }
    }

    /// <summary>Draws the animation centred in p_display, scaled toward black
    /// by the current fade level.</summary>
    public static void DrawGif(ICockpitSurface p_hud, Pane p_display)
    {
        if (s_gif == null) return;
        float b = Brightness;
        for (int i = 0; i < s_gifPixels.Length; i++)
        {
            Color32 c = s_gifPixels[i];
            // Each channel is scaled toward black by the fade level and alpha is forced opaque. A
            // level above 1 would overflow the byte cast.
            s_tinted[i] = new Color32((byte)(c.r * b), (byte)(c.g * b), (byte)(c.b * b), 255);
        }
        s_gif.SetPixels32(s_tinted);
        // Apply uploads the tinted pixels every draw, because the fade level may change from frame
        // to frame.
        s_gif.Apply(false);
        // The image is centred on the middle of the pane and may spill past its edges when it is
        // larger.
        int cx = (p_display.X0 + p_display.X1) / 2, cy = (p_display.Y0 + p_display.Y1) / 2;
        int x = cx - s_gif.width / 2, y = cy - s_gif.height / 2;
        p_hud.Texture(new Pane(x, y, x + s_gif.width - 1, y + s_gif.height - 1), s_gif);
    }

    /// <summary>Loads and decodes a GIF from the VFX folder into the texture
    /// DrawGif shows.</summary>
    public static bool LoadGif(string p_name)
    {
        string path = GameFiles.Locate(Path.Combine("VFX", p_name));
        if (!GameFs.FileExists(path)) return false;
        byte[] data;
        using (Stream stream = GameFs.OpenRead(path))
        using (MemoryStream ms = new MemoryStream()) { stream.CopyTo(ms); data = ms.ToArray(); }
        if (!Gif.Decode(data, out int w, out int h, out Color32[] pixels)) return false;

        // The old texture is destroyed only after the new GIF has decoded, so a failed load keeps
        // the previous animation.
        if (s_gif != null) UnityEngine.Object.Destroy(s_gif);
        s_gif = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Trilinear };
        // s_tinted is sized to match, so DrawGif can rewrite it in place every frame.
        s_gifPixels = new Color32[pixels.Length];
        for (int row = 0; row < h; row++) // GIF rows are top-down; the texture is bottom-up
            Array.Copy(pixels, row * w, s_gifPixels, (h - 1 - row) * w, w);
        s_tinted = new Color32[pixels.Length];
        return true;
    }

    /// <summary>Minimal GIF decoder: first image frame, any palette
    /// size/interlace, all extension blocks skipped. Returns the frame's
    /// pixels top-down, opaque; indices past the palette are black.</summary>
    private static class Gif
    {
        public static bool Decode(byte[] p_data, out int r_width, out int r_height, out Color32[] r_pixels)
        {
            r_width = r_height = 0;
            r_pixels = null;
            // Thirteen bytes cover the header and the logical screen descriptor; only the "GIF"
            // signature is checked, not the version.
            if (p_data.Length < 13 || p_data[0] != 'G' || p_data[1] != 'I' || p_data[2] != 'F') return false;
            int p = 10; // header(6) + logical screen width/height(4)
            int packed = p_data[p]; p += 3; // packed, background color index, pixel aspect
            Color32[] palette = null;
            // A global palette of 2 << n entries follows; field value 7 gives 256 colours.
            if ((packed & 0x80) != 0) palette = ReadPalette(p_data, ref p, 2 << (packed & 7));

            while (p < p_data.Length)
            {
                int block = p_data[p++];
                if (block == 0x21) // extension: function code, then data sub-blocks
                {
                    p++;
                    SkipSubBlocks(p_data, ref p);
                }
                else if (block == 0x2C) // image descriptor: left, top, width, height, packed; then the LZW stream
                {
                    int w = p_data[p + 4] | p_data[p + 5] << 8;
                    int h = p_data[p + 6] | p_data[p + 7] << 8;
                    int desc = p_data[p + 8];
                    p += 9;
                    // A local colour table replaces the global one for this frame.
                    if ((desc & 0x80) != 0) palette = ReadPalette(p_data, ref p, 2 << (desc & 7));
                    // A frame with no palette at all, or with a zero size, is rejected.
                    if (palette == null || w == 0 || h == 0) return false;
                    byte[] indices = Lzw(p_data, ref p, w * h);
                    Color32[] pixels = new Color32[w * h];
                    bool interlace = (desc & 0x40) != 0;
                    // Decoded rows arrive in stream order; with interlacing they land in GIF pass
                    // order via row and pass_step.
                    int row = 0, pass = 0, pass_step = interlace ? 8 : 1;
                    for (int j = 0; j < h; j++)
                    {
                        for (int i = 0; i < w; i++)
                        {
                            int index = indices[j * w + i];
                            pixels[row * w + i] = index < palette.Length ? palette[index] : new Color32(0, 0, 0, 255);
                        }
                        row += pass_step;
                        // When a pass runs past the bottom, the next pass starts. The loop covers
                        // passes whose first row is already beyond h on small images.
                        while (interlace && row >= h && pass < 3) // GIF rows 0,8,16,..; 4,12,..; 2,6,..; 1,3,..
                        {
                            pass++;
                            row = pass == 1 ? 4 : pass == 2 ? 2 : 1;
                            pass_step = pass == 1 ? 8 : pass == 2 ? 4 : 2;
                        }
                    }
                    r_width = w; r_height = h; r_pixels = pixels;
                    return true;
                }
                else return false; // trailer or corrupt stream
            }
            return false;
        }

        private static Color32[] ReadPalette(byte[] p_data, ref int p, int p_count)
        {
            Color32[] palette = new Color32[p_count];
            // A palette cut short by the end of the data keeps default black entries and stops
            // reading.
            for (int i = 0; i < p_count && p + 2 < p_data.Length; i++, p += 3)
                palette[i] = new Color32(p_data[p], p_data[p + 1], p_data[p + 2], 255);
            return palette;
        }

        // Sub-block run at p; p ends after the run's 0 terminator.
        private static void SkipSubBlocks(byte[] p_data, ref int p)
        {
            while (p < p_data.Length)
            {
                int size = p_data[p++];
                if (size == 0) break;
                p += size;
            }
        }

        // Variable-width LZW over the sub-block run at p; p ends after the run's 0 terminator.
        private static byte[] Lzw(byte[] p_data, ref int p, int p_count)
        {
            int minBits = p_data[p++];
            MemoryStream blocks = new MemoryStream();
            while (p < p_data.Length)
            {
                int size = p_data[p++];
                if (size == 0) break;
                // The copy is clamped to the bytes left, so a truncated sub-block cannot read past
                // the array.
                blocks.Write(p_data, p, Mathf.Min(size, p_data.Length - p));
                p += size;
            }
            byte[] data = blocks.ToArray();

            byte[] output = new byte[p_count];
            // The clear code is 2^minBits and the end code follows it; the first free table entry
            // is clear + 2.
            int clear = 1 << minBits, end = clear + 1;
            int[] prefix = new int[4096];
            byte[] suffix = new byte[4096];
            // One entry longer than the table, for the extra first byte pushed in the KwKwK case.
            byte[] stack = new byte[4097];
            int codeBits = minBits + 1, next = clear + 2, old = -1, first = 0, n = 0;
            long bit = 0;
            while (n < p_count)
            {
                // Decoding stops when a whole code no longer fits in the data left; unfilled
                // output stays at index 0.
                if ((bit + codeBits + 7) / 8 > data.Length) break;
                int code = 0;
                for (int i = 0; i < codeBits; i++, bit++)
                    if ((data[bit >> 3] >> (int)(bit & 7) & 1) != 0) code |= 1 << i;
                if (code == clear) { codeBits = minBits + 1; next = clear + 2; old = -1; continue; }
                if (code == end) break;
                int top = 0, inCode = code;
                if (old == -1)
                {
                    // The first code after a clear is a literal and adds no table entry.
                    output[n++] = (byte)code; old = first = code;
                    continue;
                }
                if (code >= next) { stack[top++] = (byte)first; inCode = old; } // the unknown-code case (KwKwK)
                while (inCode >= clear) { stack[top++] = suffix[inCode]; inCode = prefix[inCode]; }
                first = inCode;
                stack[top++] = (byte)first;
                while (top > 0 && n < p_count) output[n++] = stack[--top];
                // At 4096 entries the table is frozen and codes stay 12 bits wide until the next
                // clear.
                if (next < 4096)
                {
                    prefix[next] = old; suffix[next] = (byte)first; next++;
                    // Width grows once next reaches 2^codeBits; with minBits 8, the first 10-bit
                    // code comes when next hits 512.
                    if (next == 1 << codeBits && codeBits < 12) codeBits++;
                }
                old = code;
            }
            return output;
        }
    }
}
