using UnityEngine;

namespace Demech2
{
    // Two timed message boxes drawn over the cockpit HUD. Each shows its
    // text until its expiry time on the render clock.
    public static class TimedOverlays
    {
        // background shape id
        private const int Background = 76;

        /// <summary>
        /// Defaults describe the box before layout; Layout rewrites Target, TextX and TextY into
        /// screen pixels.
        /// </summary>
        private sealed class Overlay
        {
            public string Text = "";
            public int TextX = 655;
            public int TextY;
            public int Font = 1;
            // box rectangle, 16.16, scaled to the screen on layout
            public Pane Target = new Pane(0, 0, 65536, 65536);
            // a box only paints once activated
            public bool Active;
            public int Priority;
            public int ExpireTime;
        }

        /// <summary>
        /// Index 0 is moved up and index 1 down by the box's top offset in Layout.
        /// </summary>
        private static readonly Overlay[] s_overlays =
        {
            new Overlay(),
            new Overlay(),
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
        }

        public static void Reset()
        {
            // Fresh objects restore the unscaled defaults so the next Draw lays them out again.
            s_overlays[0] = new Overlay();
            s_overlays[1] = new Overlay();
            s_laidOut = false;
        }

        // ends a message early by its text
        public static void Hide(string p_text)
        {
            // Every active box with matching text is closed, not only the first one.
            foreach (Overlay overlay in s_overlays)
            {
                if (!overlay.Active) continue;
                if (overlay.Text != p_text) continue;
                overlay.Active = false;
            }
        }

        // set once the boxes are laid out on first draw
        private static bool s_laidOut;

        // fits each box around its centre to the background shape, moves
        // it into place, scales the text point and centres the text
        // vertically
        private static void Layout()
        {
            // Set first so layout runs once even if the art is missing; a missing shape or font is
            // not retried.
            s_laidOut = true;
            for (int i = 0; i < 2; i++)
            {
                Overlay overlay = s_overlays[i];
                Pane rect = ScreenScale.ScaleRectToScreen(overlay.Target);
                HudShape bg = Art.Shape11(Background + Art.g_artResolution);
                if (bg != null)
                    rect = FitRectToShape(rect, bg.Bounds(0));
                // The sign picks the direction of the vertical move: box 0 moves by -Y0 and box 1
                // by +Y0.
                int y = i == 0 ? -1 : 1;
                int dx = -rect.X0;
                // X is always shifted so the box starts at column 0.
                int dy = rect.Y0 * y;
                rect.X0 += dx; rect.Y0 += dy; rect.X1 += dx; rect.Y1 += dy;
                overlay.Target = rect;
                (int textX, int textY) = ScreenScale.ScalePointToFrame(rect,
                    overlay.TextX, overlay.TextY);
                overlay.TextX = textX;
                overlay.TextY = textY;
                VfxFont font = Art.FontOf(overlay.Font + Art.g_artResolution);
                if (font != null)
                    overlay.TextY = (rect.Y1 - rect.Y0 + 1 - font.Height) / 2;
            }
        }

        public static Pane FitRectToShape(Pane p_rect, int p_bounds)
        {
            // p_bounds packs the width in the high 16 bits and the height in the low 16 bits; each
            // scale is a 16.16 ratio of shape size to box size.
            int scaleX = Fixed.Div16(p_bounds >> 16, p_rect.X1 - p_rect.X0 + 1);
            int scaleY = Fixed.Div16(p_bounds & 0xFFFF, p_rect.Y1 - p_rect.Y0 + 1);
            return ScaleRectAboutCenter(p_rect, scaleX, scaleY);
        }

        public static Pane ScaleRectAboutCenter(Pane p_rect, int p_scaleX, int p_scaleY)
        {
            // The centre uses the inclusive size; e.g. X0 10, X1 29 give width 20 and cx 20.
            int cx = ((p_rect.X1 - p_rect.X0 + 1) >> 1) + p_rect.X0;
            int cy = ((p_rect.Y1 - p_rect.Y0 + 1) >> 1) + p_rect.Y0;
            return new Pane(Fixed.Mul16(p_rect.X0 - cx, p_scaleX) + cx,
                            Fixed.Mul16(p_rect.Y0 - cy, p_scaleY) + cy,
                            Fixed.Mul16(p_rect.X1 - cx, p_scaleX) + cx,
                            Fixed.Mul16(p_rect.Y1 - cy, p_scaleY) + cy);
        }

        // text is capped at 255; box choice is the first free box, else
        // the lowest-priority (then latest-expiring) one with priority
        // <= its own. Returns false when every box displays a
        // higher-priority message.
        public static bool ShowInGameMessage(string p_text,
            int p_font, int p_duration, int p_priority)
        {
            int chosen = -1;
            // 666 is above any priority expected here, so the first eligible active box is always
            // taken.
            int lowestPriority = 666;
            int oldest = 0;
            for (int i = 0; i < 2; i++)
            {
                Overlay overlay = s_overlays[i];
                if (!overlay.Active)
                {
                    // A free box wins at once, even if an earlier box was already a candidate.
                    chosen = i;
                    break;
                }
                if (overlay.Priority > p_priority) continue;
                if (overlay.Priority < lowestPriority)
                {
                    chosen = i;
                    lowestPriority = overlay.Priority;
                    oldest = overlay.ExpireTime;
                }
                else if (overlay.Priority == lowestPriority
                         && overlay.ExpireTime > oldest)
                {
                    chosen = i;
                    oldest = overlay.ExpireTime;
                }
            }
            if (chosen == -1) return false;
            Overlay target = s_overlays[chosen];
            target.Text = p_text.Length > 255 ? p_text.Substring(0, 255) : p_text;
            target.Active = true;
            target.Priority = p_priority;
            // The expiry time is on the render clock, the same clock Draw checks it against.
            target.ExpireTime = p_duration + Host.Cockpit.RenderClock;
            // Fonts below 1 are raised to 1.
            target.Font = p_font < 1 ? 1 : p_font;
            return true;
        }

        public static void Draw(ICockpitSurface p_hud)
        {
            // expired boxes are switched off here
            if (!s_laidOut) Layout();
            foreach (Overlay overlay in s_overlays)
            {
                if (!overlay.Active) continue;
                // Expiry is only noticed while drawing, so Active can stay true past ExpireTime
                // when Draw is not called.
                if (Host.Cockpit.RenderClock >= overlay.ExpireTime)
                {
                    overlay.Active = false;
                    continue;
                }
                VfxFont font = Art.FontOf(overlay.Font + Art.g_artResolution);
                HudShape bg = Art.Shape11(Background + Art.g_artResolution);
                // A box whose art is missing stays active and simply is not painted until it
                // expires.
                if (font == null || bg == null) continue;
                p_hud.Shape(overlay.Target, bg, 0, 0, 0, -1);
                p_hud.String(overlay.Target, overlay.TextX, overlay.TextY,
                    font, overlay.Text, Art.g_textColors);
            }
        }
    }
}
