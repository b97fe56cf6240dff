/*
 * Runs a timed full-screen sequence as a state machine that ShowDorcs arms and UpdateDorcs steps
 * once per frame. A rectangle transition moves the view backward, then forward, then again from
 * the screen centre with an outline. After that two gif files are faded in, a menu is requested,
 * and the gif stays up a while before the view is restored. All timing compares
 * Host.Cockpit.RenderClock with s_time.
 */
using UnityEngine;

namespace Demech2
{
    public static class Dorcs
    {
        /// <summary>
        /// States 0 to 7 run in order and -1 is the closing hold; any other value does nothing.
        /// </summary>
        static int s_state;
        static bool s_active;
        static int s_time;
        /// <summary>
        /// Direction passed to RectTransition.Update in state 2; state 1 sets it true, so the
        /// backward pass always comes first.
        /// </summary>
        static bool s_reverse = true;
        static RectTransition s_transition;
        static Pane s_point;
        static bool s_gifLoaded;

        /// <summary>
        /// On a 0–65536 scale, PointRect is the zero-size midpoint, FromRect is a square reaching
        /// 655 units either side of it, and ToRect covers the whole range.
        /// </summary>
        static readonly Pane PointRect = new Pane(32768, 32768, 32768, 32768);
        static readonly Pane FromRect = new Pane(32113, 32113, 33423, 33423);
        static readonly Pane ToRect = new Pane(0, 0, 65536, 65536);

        public static bool Active => s_active;

        /// <summary>
        /// Unity runs this at play start so static state from an earlier run is dropped; unlike
        /// Reset, it does not call Host.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            s_active = false;
            s_state = 0;
            s_gifLoaded = false;
        }

        public static void Reset()
        {
            s_active = false;
            s_state = 0;
            Host.Cockpit.DorcsReleaseGif();
            s_gifLoaded = false;
        }

        public static void ShowDorcs()
        {
            if (s_active)
            {
                return;
            }

            s_active = true;
            s_state = 0;
        }

        /// <summary>
        /// Returns true while inactive or in states 0 and 1, and false from the frame that enters
        /// state 2 onward.
        /// </summary>
        public static bool UpdateDorcs(ICockpitSurface p_hud)
        {
            if (!s_active)
            {
                return true;
            }

            Pane display = p_hud.Display;
            int renderClock = Host.Cockpit.RenderClock;

            switch (s_state)
            {
                // Scales the three rectangles to the current display, then waits 905 ticks (5.0 ×
                // 181).
                case 0:
                    var from = ScreenScale.ScaleRectToFrame(
                        display,
                        FromRect
                    );
                    var to = ScreenScale.ScaleRectToFrame(display, ToRect);
                    s_point = ScreenScale.ScaleRectToFrame(
                        display,
                        PointRect
                    );
                    s_transition = new RectTransition(181, from, to);
                    s_gifLoaded = false;
                    s_time = renderClock + (int)(5.0 * 181);
                    s_state = 1;
                    return true;
                case 1:
                    // The duration becomes (int)(3.5 × 181) = 633 ticks, and the goto runs state 2
                    // in this same frame rather than on the next call.
                    if (renderClock >= s_time)
                    {
                        s_transition.Duration = (int)(3.5 * 181);
                        s_reverse = true;
                        s_transition.Start();
                        s_state = 2;
                        goto case 2;
                    }
                    return true;
                case 2:
                    // This call is repeated in every later state except 7, which draws the menu
                    // that state 6 requests.
                    SimMenus.CloseInGameMenus();
                    Pane? window = s_transition.Update(s_reverse);
                    // A null result ends a pass. After the backward pass the transition restarts
                    // forward and shows the full display; after the forward pass it restarts from
                    // the centre point over 724 ticks.
                    if (window is { } shown)
                    {
                        ShowView(p_hud, shown, -1);
                    }
                    else if (s_reverse)
                    {
                        s_reverse = false;
                        s_transition.Start();
                        ShowView(p_hud, display, -1);
                    }
                    else
                    {
                        s_transition.Duration = (int)(4.0 * 181);
                        s_transition.First = s_point;
                        s_transition.Start();
                        s_state = 3;
                        goto case 3;
                    }
                    break;
                case 3:
                    SimMenus.CloseInGameMenus();
                    // The view is outlined with value 10 each frame until UpdateByAxis returns
                    // null.
                    Pane? finalView = s_transition.UpdateByAxis(true);
                    if (finalView is { } placed)
                    {
                        ShowView(p_hud, placed, 10);
                    }
                    else
                    {
                        s_state = 4;
                        goto case 4;
                    }
                    break;
                case 4:
                    SimMenus.CloseInGameMenus();
                    // Runs for one frame only: the first gif fades in over 181 ticks only if it
                    // loaded, and otherwise the screen stays blank.
                    Host.Cockpit.DorcsHideView();
                    Host.Cockpit.DorcsStartFade(0.0f, 0.0f, 0);
                    if (Host.Cockpit.DorcsLoadGif("VFXJK.BIN"))
                    {
                        s_gifLoaded = true;
                        Host.Cockpit.DorcsStartFade(0.0f, 1.0f, (int)(1.0 * 181));
                    }

                    DrawGif(p_hud, display);
                    s_time = renderClock + (int)(1.5 * 181);
                    s_state = 5;
                    break;
                case 5:
                    SimMenus.CloseInGameMenus();
                    // After 271 ticks ((int)(1.5 × 181)) the second gif is tried only if the first
                    // one loaded; any failure leaves s_gifLoaded false and the screen blank.
                    if (renderClock >= s_time)
                    {
                        if (s_gifLoaded && Host.Cockpit.DorcsLoadGif("VFXHD.BIN"))
                        {
                            Host.Cockpit.DorcsStartFade(0.0f, 0.0f, 0);
                            Host.Cockpit.DorcsStartFade(
                                0.0f,
                                1.0f,
                                (int)(1.0 * 181)
                            );
                        }
                        else
                        {
                            s_gifLoaded = false;
                        }

                        s_time = renderClock + (int)(1.5 * 181);
                        s_state = 6;
                    }

                    DrawGif(p_hud, display);
                    break;
                case 6:
                    SimMenus.CloseInGameMenus();
                    DrawGif(p_hud, display);
                    if (renderClock >= s_time)
                    {
                        SimMenus.RequestMenu(3);
                        s_state = 7;
                    }
                    break;
                case 7:
                    DrawGif(p_hud, display);
                    SimMenus.Draw(p_hud);
                    // The closing hold starts only once no menu is open and the game is not
                    // paused.
                    if (!SimMenus.AnyMenuOpen && !SimMenus.Paused)
                    {
                        s_time = renderClock + (int)(1.5 * 181);
                        s_state = -1;
                    }

                    break;
                case -1:
                    SimMenus.CloseInGameMenus();
                    if (renderClock < s_time)
                    {
                        DrawGif(p_hud, display);
                    }
                    else
                    {
                        // Clearing s_active and s_state lets a later ShowDorcs start a fresh run.
                        p_hud.Wipe(display, 0);
                        Host.Cockpit.DorcsRestoreView();
                        Host.Cockpit.DorcsReleaseGif();
                        s_active = false;
                        s_state = 0;
                    }

                    break;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// An inverted rectangle (X1 &lt; X0 or Y1 &lt; Y0) hides the view and wipes the whole
        /// display.
        /// </summary>
        static void ShowView(ICockpitSurface p_hud, Pane p_rect, int p_outline)
        {
            Pane display = p_hud.Display;
            if (p_rect.X1 < p_rect.X0 || p_rect.Y1 < p_rect.Y0)
            {
                Host.Cockpit.DorcsHideView();
                p_hud.Wipe(display, 0);
                return;
            }

            Host.Cockpit.DorcsShowView(p_rect, display);
            // The top and bottom bands span the full width, while the side bands cover only rows
            // Y0 to Y1, so no area is wiped twice.
            if (p_rect.Y0 > display.Y0)
            {
                p_hud.Wipe(
                    new Pane(display.X0, display.Y0, display.X1, p_rect.Y0 - 1),
                    0
                );
            }

            if (p_rect.Y1 < display.Y1)
            {
                p_hud.Wipe(
                    new Pane(display.X0, p_rect.Y1 + 1, display.X1, display.Y1),
                    0
                );
            }

            if (p_rect.X0 > display.X0)
            {
                p_hud.Wipe(
                    new Pane(display.X0, p_rect.Y0, p_rect.X0 - 1, p_rect.Y1),
                    0
                );
            }

            if (p_rect.X1 < display.X1)
            {
                p_hud.Wipe(
                    new Pane(p_rect.X1 + 1, p_rect.Y0, display.X1, p_rect.Y1),
                    0
                );
            }

            // Lines use p_rect-relative coordinates: a rect from (10,20) to (110,70) gives w = 100
            // and h = 50. A negative outline value skips the border.
            if (p_outline >= 0)
            {
                var w = p_rect.X1 - p_rect.X0;
                var h = p_rect.Y1 - p_rect.Y0;
                p_hud.Line(p_rect, 0, 0, w, 0, p_outline);
                p_hud.Line(p_rect, w, 0, w, h, p_outline);
                p_hud.Line(p_rect, w, h, 0, h, p_outline);
                p_hud.Line(p_rect, 0, h, 0, 0, p_outline);
            }
        }

        /// <summary>
        /// Wiping first leaves the screen blank whenever no gif is loaded.
        /// </summary>
        static void DrawGif(ICockpitSurface p_hud, Pane p_display)
        {
            p_hud.Wipe(p_display, 0);
            if (!s_gifLoaded)
            {
                return;
            }

            Host.Cockpit.DorcsDrawGif(p_hud, p_display);
        }
    }
}
