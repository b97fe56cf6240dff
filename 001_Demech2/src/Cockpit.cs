using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// The instrument panel of the local mech. The host's cockpit draws it; the sim reads and
    /// sets the state kept here.
    /// </summary>
    public abstract class Cockpit
    {
        /// <summary>The cockpit built last, or null.</summary>
        public static Cockpit Current { get; protected set; }
        public static bool OverrideShutdown { get; set; }
        /// <summary>Set by the auto-heading key; the cockpit takes it and punches in.</summary>
        public static bool PunchInAutoHeadingRequested { get; set; }
        public static bool IsSatelliteView { get; protected set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = null;
            OverrideShutdown = PunchInAutoHeadingRequested = IsSatelliteView = false;
        }

        protected Cockpit(ICockpitMech p_mech)
        {
            Mech = p_mech;
            Current = this;
        }

        public ICockpitMech Mech { get; }
        public bool ShowObjectives { get; set; }
        public bool ShowHud { get; set; } = true;
        /// <summary>The head's yaw and pitch, in 16.16 degrees, that a view key holds; zero for none.</summary>
        public Vector2Int HeldLook { get; protected set; }
        /// <summary>Damage to the radar panel; 1 or more keeps infrared off.</summary>
        public int RadarDamage { get; protected set; }

        /// <summary>A game key the cockpit handles itself; false passes it on.</summary>
        public abstract bool RunGameKey(int p_action);

        public virtual void LeaveSatelliteView()
        {
            IsSatelliteView = false;
        }

        /// <summary>The reticle's page position.</summary>
        public abstract bool ProjectAimPoint(out int p_x, out int p_y);

        /// <summary>A point in map units on the page; false when it is not in view.</summary>
        public abstract bool ProjectWorldPoint(Vector3 p_units, out int p_x, out int p_y, out float p_depth);

        public abstract void DamageCockpitPanels(bool p_heavy);

        public abstract void ResetCockpitPanels();

        /// <summary>
        /// Draws the text in the pane, broken at spaces into lines no wider than the pane.
        /// Lines that do not fit below are dropped; a word wider than the pane gets a line
        /// of its own.
        /// </summary>
        public static void DrawWrappedText(ICockpitSurface p_hud, Pane p_rect, string p_text, VfxFont p_font)
        {
            if (p_hud == null || p_font == null || string.IsNullOrEmpty(p_text))
            {
                return;
            }
            int y = 0;
            foreach (string paragraph in p_text.Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length != 0 && p_font.TextWidth(longer) > p_rect.Width)
                    {
                        if (!DrawLine(p_hud, p_rect, line, p_font, ref y))
                        {
                            return;
                        }
                        longer = word;
                    }
                    line = longer;
                }
                if (!DrawLine(p_hud, p_rect, line, p_font, ref y))
                {
                    return;
                }
            }
        }

        private static bool DrawLine(ICockpitSurface p_hud, Pane p_rect, string p_line, VfxFont p_font, ref int p_y)
        {
            if (p_y + p_font.Height > p_rect.Height)
            {
                return false;
            }
            p_hud.String(p_rect, 0, p_y, p_font, p_line, Art.g_textColors);
            p_y += p_font.Height;
            return true;
        }

        /// <summary>The seconds of the frame being drawn; the host sets it each frame.</summary>
        public static float DeltaTime { get; set; }
        /// <summary>The map centres on the free eye instead of the mech.</summary>
        public static bool MapFollowsFreeEye { get; set; }
        /// <summary>Seconds the HUD still glitches.</summary>
        protected static float GlitchSeconds;

        /// <summary>Glitches the HUD for that many seconds; 0 stops it.</summary>
        public static void TestArcGlitch(float p_seconds)
        {
            GlitchSeconds = p_seconds;
        }

        /// <summary>Runs and draws the panel for one frame.</summary>
        public abstract void Frame();

        public virtual void Release()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        // The instrument files of the mounting, as the host's cockpit stream meets them.
        public abstract void LoadCptFile(byte[] p_data);
        public abstract void LoadHudFile(byte[] p_data);
        public abstract void LoadWindowRecord(byte[] p_data, int p_offset, int p_size);
        public abstract void LoadAnim2d(int p_a, int p_b, int p_c, int p_d);
    }
}
