using System.Collections.Generic;
using Demech2;
using MWImporter;
using UnityEngine;

/// <summary>The HUD art - shapes, fonts and palette - loaded from the game's
/// project archive at the active art resolution.</summary>
public static class HudArt
{
    public const int Font = 1; // HUD font resource id

    public static int ArtResolution => Art.g_artResolution;

    public static int PageWidth => Art.PageWidth;

    public static int PageHeight => Art.PageHeight;

    public static int PixelAspect => Art.g_pixelAspect;

    /// <summary>Clamps the resolution to 320x200, 640x480 or 1024x768, picks the
    /// nearest one the archive ships art for, and points the HUD draw space and
    /// ScreenScale at it.</summary>
    public static void UseArtResolution(int p_resolution)
    {
        // Indices 0, 1 and 2 are 320x200, 640x480 and 1024x768, matching Sizes and Suffixes.
        p_resolution = System.Math.Clamp(p_resolution, 0, 2);
        int actual = p_resolution;
        // At each distance the higher resolution is tried first. If none ship, the clamped request
        // stays as it is.
        for (int delta = 0; delta <= 2; delta++) // nearest shipped resolution, up first
        {
            if (p_resolution + delta <= 2 && HasArtResolution(p_resolution + delta)) { actual = p_resolution + delta; break; }
            if (p_resolution - delta >= 0 && HasArtResolution(p_resolution - delta)) { actual = p_resolution - delta; break; }
        }
        if (actual != p_resolution)
            Debug.Log($"HudArt: no {Sizes[p_resolution, 0]}x{Sizes[p_resolution, 1]} art; drawing {Sizes[actual, 0]}x{Sizes[actual, 1]}");
        Art.g_artResolution = actual;
        // The screen scale is set from PageWidth and PageHeight after g_artResolution changes, so
        // it follows the new resolution.
        ScreenScale.g_screenWidthMinus1 = PageWidth - 1;
        ScreenScale.g_screenHeightMinus1 = PageHeight - 1;
    }

    /// <summary>True when the resolution's HUD font and compass shape both ship
    /// in the archive.</summary>
    public static bool HasArtResolution(int p_resolution)
    {
        if (Prj == null || p_resolution < 0 || p_resolution > 2) return false;
        // Font ids are one more than the resolution index, as in HudFont.
        return FontOf(p_resolution + 1) != null && s_shapeIds.ContainsKey("COMPASS" + Suffixes[p_resolution]);
    }

    /// <summary>Incremented on every palette change.</summary>
    public static int PaletteVersion { get; private set; }

    public static int[] TextColors => Art.g_textColors;

    private static PrjFile s_prj; // the archive the lookup tables below were built from

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_prj = null;
        s_shapeIds.Clear();
        s_shapes.Clear();
        s_fonts.Clear();
        // Puts back the grey fallback when statics reset without a domain reload.
        Palette = Grey();
    }

    /// <summary>The current archive; a new one clears the caches and re-reads
    /// the shape names (up to the first '.') into s_shapeIds.</summary>
    private static PrjFile Prj
    {
        get
        {
            PrjFile prj = MWArchive.Instance.Prj;
            // The archive is compared by reference. Swapping it drops every cached shape and font,
            // since their ids belong to the old archive.
            if (!ReferenceEquals(prj, s_prj))
            {
                s_prj = prj;
                s_shapeIds.Clear();
                s_shapes.Clear();
                s_fonts.Clear();
                if (prj != null)
                {
                    foreach (int id in prj.GetResourceIds("SHP"))
                    {
                        string name = prj.GetResourceName("SHP", id);
                        if (name == null) continue;
                        int dot = name.IndexOf('.');
                        // TryAdd keeps the first id for a name. Names differing only by case or
                        // extension collide, because the lookup ignores case.
                        s_shapeIds.TryAdd(dot < 0 ? name : name.Substring(0, dot), id);
                    }
                }
            }
            return s_prj;
        }
    }

    private static readonly int[,] Sizes = { { 320, 200 }, { 640, 480 }, { 1024, 768 } };
    private static readonly string[] Suffixes = { "", "6", "K" };

    /// <summary>HUD shape names in id order: id 1.. picks name (id - 1) / 3
    /// and resolution suffix (id - 1) % 3.</summary>
    private static readonly string[] s_names11 =
    {
        "ALTMKR1", "ALTMKR2", "ALTTAPE", "BTTLDMG", "CMPMKR1", "CMPMKR2",
        "CMPMKR3", "CMPMKR4", "COMPASS", "CRTDOWN", "CRTLFT", "CRTRGHT",
        "CRTUP", "DIREDMG", "FIREDMG", "GARGDMG", "HELLDMG", "JENNDMG",
        "KITFDMG", "MADDDMG", "MARADMG", "MBAR", "MENDL", "MENDR",
        "MMKR", "MSGBAR", "MSGBKGD", "MSLIDE", "NOVADMG", "NULLOBJ",
        "NULLSEG", "PAUSED", "RCLGLOC", "RCLGNLK", "RCLINOP", "RCLLOCK",
        "RCLNOLK", "RCLPLOC", "RCLTGT", "RETICLE", "RGPE", "RGPF", "RGPN",
        "RIFLDMG", "RNP", "RRNP", "RTGTGP", "RTGTGPE", "RTGTGPF", "RTGTGPN",
        "RTGTGTE", "RTGTGTF", "RTGTGTN", "RTGTNP", "RTGTOFE", "RTGTOFF",
        "RTGTOFN", "RUSERGP", "SNOWCLR", "STRMDMG", "SUMMDMG", "TGTGP1",
        "TGTGP1E", "TGTGP1N", "TGTGP2", "TGTGP2E", "TGTGP2N", "TGTGP3",
        "TGTGP3E", "TGTGP3N", "TGTGP4", "TGTGP4E", "TGTGP4N", "TGTGTE",
        "TGTGTF", "TGTGTN", "TGTNP", "TGTOFFE", "TGTOFFF", "TGTOFFN",
        "TGTOFFP", "TIMBDMG", "VP_DWN", "VP_RER", "VP_WPN", "VTGT_NP",
        "VTGT_NR", "WARHDMG", "WARKDMG", "WESC", "WESC2", "WESCSIM",
        "ALTTOP", "RRTGTNP"
    };

    private static readonly Dictionary<string, int> s_shapeIds = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, Shape> s_shapes = new();
    private static readonly Dictionary<int, VfxFont> s_fonts = new();

    /// <summary>Output palette: a grey ramp until LoadPalette loads one.</summary>
    public static Color32[] Palette { get; private set; } = Grey();

    /// <summary>The palette bytes (VGA 0..63) before display brightness;
    /// Palette is their brightness-adjusted 8-bit form.</summary>
    private static byte[] s_preBrightness;

    /// <summary>Loads the palette of the first PALG record the tree holds, for
    /// p_slot, and rebuilds Palette at the current display brightness. Only the
    /// first record is read; a tree without one leaves the palette as it is.</summary>
    public static void LoadPalette(PrjFile p_prj, List<int> p_tree, int p_slot)
    {
        foreach (int dyn in p_tree)
            foreach (BwdRecord record in BwdStream.Read(p_prj, dyn))
            {
                if (record.Tag != "PALG") continue;
                // Palette ids are 16-bit slots from byte 8 on; slot 2 reads offset 12.
                int id = record.S16(8 + p_slot * 2);
                byte[] res = id > 0 ? PrjCache.Resource(p_prj, "PAL", id) : null;
                if (res != null && res.Length >= 768)
                {
                    s_preBrightness = new byte[768];
                    // The bytes are masked to 6 bits, VGA range 0..63, before Gamma scales them.
                    for (int i = 0; i < 768; i++) s_preBrightness[i] = (byte)(res[i] & 63); // masked to 6 bits
                    ApplyBrightness(DisplayBrightness.Level);
                }
                // Returns after the first PALG record even when its palette is missing or too
                // short.
                return;
            }
    }

    /// <summary>Re-derives Palette at the given display brightness from the
    /// unscaled palette bytes.</summary>
    public static void ApplyBrightness(int p_level)
    {
        if (s_preBrightness == null) return;
        Color32[] c = new Color32[256];
        for (int i = 0; i < 256; i++)
            c[i] = VfxImage.Vga(
                DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3]),
                DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3 + 1]),
                DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3 + 2]));
        SetPalette(c);
    }

    public static void SetPalette(Color32[] p_colors)
    {
        Palette = p_colors;
        // The version goes up on every change, so consumers can spot a new palette by comparing
        // numbers.
        PaletteVersion++;
    }

    private static Color32[] Grey()
    {
        Color32[] c = new Color32[256];
        for (int i = 0; i < 256; i++) c[i] = new Color32((byte)i, (byte)i, (byte)i, 255);
        return c;
    }

    /// <summary>Archive shape id for a HUD shape id (name + resolution suffix
    /// from s_names11); the id itself when there is no archive or no such
    /// shape.</summary>
    public static int ShapeId(int p_id11)
    {
        if (Prj == null || p_id11 < 1) return p_id11;
        // Each name has three consecutive ids, one per resolution: id 28 is COMPASS (index 9) with
        // suffix "6".
        int i = (p_id11 - 1) / 3;
        if (i >= s_names11.Length) return p_id11;
        return s_shapeIds.TryGetValue(s_names11[i] + Suffixes[(p_id11 - 1) % 3], out int id) ? id : p_id11;
    }

    /// <summary>The shape for a HUD shape id.</summary>
    public static Shape Shape11(int p_id11) => ShapeOf(ShapeId(p_id11));

    /// <summary>SHP by resource id, cached; its frames decode lazily. Null when
    /// missing or malformed.</summary>
    public static Shape ShapeOf(int p_id)
    {
        PrjFile prj = Prj;
        if (prj == null || p_id < 1) return null;
        if (!s_shapes.TryGetValue(p_id, out Shape shape))
        {
            byte[] data = PrjCache.Resource(prj, "SHP", p_id);
            // At least 16 bytes are required, and the frame count at offset 4 must fit its
            // 8-byte-per-frame table.
            if (data != null && data.Length >= 16)
            {
                int count = System.BitConverter.ToInt32(data, 4);
                if (count > 0 && 8 + count * 8 <= data.Length)
                    shape = new Shape { Id = p_id, Data = data, Frames = new Frame[count] };
            }
            // Null results are cached too, so a missing shape is not read again.
            s_shapes[p_id] = shape;
        }
        return shape;
    }

    /// <summary>VFX font by resource id, cached; null when missing.</summary>
    public static VfxFont FontOf(int p_id)
    {
        PrjFile prj = Prj;
        if (prj == null) return null;
        if (!s_fonts.TryGetValue(p_id, out VfxFont font))
            s_fonts[p_id] = font = PrjCache.Resource(prj, "FONT", p_id) is { Length: >= 1040 } data ? new VfxFont(data) : null;
        return font;
    }

    /// <summary>The HUD font of the active art resolution.</summary>
    public static VfxFont HudFont => FontOf(ArtResolution + 1);

    public static void ResetTextColors() => Art.ResetTextColors();

    public sealed class Frame
    {
        public VfxImage Image;
        public int Left;
        public int Top;
    }

    public sealed class Shape : HudShape
    {
        public Frame[] Frames;

        public override int FrameCount => Frames.Length;

        /// <summary>The frame, decoded on first use; null when out of range.</summary>
        public Frame Get(int p_frame)
        {
            if (p_frame < 0 || p_frame >= Frames.Length) return null;
            // Decoded once and kept in Frames.
            if (Frames[p_frame] == null)
            {
                VfxImage image = VfxShape.Decode(Data, p_frame, out int left, out int top);
                Frames[p_frame] = new Frame { Image = image, Left = left, Top = top };
            }
            return Frames[p_frame];
        }
    }
}
