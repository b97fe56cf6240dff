using UnityEngine;

namespace Demech2
{
    public static class Art
    {
        public static int PageWidth
        {
            // g_artResolution must be 0, 1 or 2. Any other value throws on the Sizes lookup.
            get { return Sizes[g_artResolution, 0]; }
        }

        /// <summary>
        /// Page height at the current art resolution.
        /// </summary>
        public static int PageHeight
        {
            get { return Sizes[g_artResolution, 1]; }
        }

        /// <summary>
        /// Pixel aspect against a 4:3 screen, 16.16 fixed point.
        /// </summary>
        public static int g_pixelAspect
        {
            // Height*4 over width*3 in 16.16. At 640x480 this gives 65536 (1.0), and at 320x200 it
            // gives 54613 (about 0.833). The long shift keeps the intermediate from overflowing.
            get { return (int)(((long)PageHeight << 16) * 4 / (PageWidth * 3)); }
        }

        /// <summary>
        /// Art resolution index into the page sizes: {320, 200},
        /// {640, 480}, {1024, 768}.
        /// </summary>
        public static int g_artResolution = 1;

        /// <summary>
        /// Text color remap, identity after a reset.
        /// </summary>
        public static readonly int[] g_textColors = Identity();

        /// <summary>
        /// Restores the text colors on subsystem registration.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Statics survive between play sessions when domain reload is off, so the remap is
            // restored at subsystem registration.
            ResetTextColors();
        }

        private static int[] Identity()
        {
            // An identity map: each of the 256 palette indices maps to itself.
            int[] r = new int[256];

            for (int i = 0; i < 256; i++)
            {
                r[i] = i;
            }

            return r;
        }

        private static readonly int[,] Sizes =
        {
            { 320, 200 },
            { 640, 480 },
            { 1024, 768 }
        };

        public static HudShape ShapeOf(int p_id) { return Host.Cockpit.ShapeOf(p_id); }

        public static HudShape Shape11(int p_id11) { return Host.Cockpit.Shape11(p_id11); }

        public static VfxFont FontOf(int p_id) { return Host.Cockpit.FontOf(p_id); }

        /// <summary>
        /// The HUD font id is the resolution index plus Font, so resolutions 0 to 2 use font ids 1
        /// to 3.
        /// </summary>
        public static VfxFont HudFont { get { return FontOf(g_artResolution + Font); } }

        public const int Font = 1;

        public static void ResetTextColors()
        {
            // Rewritten in place because the array is readonly and may already be held by other
            // code.
            for (int i = 0; i < 256; i++)
            {
                g_textColors[i] = i;
            }
        }
    }
}
