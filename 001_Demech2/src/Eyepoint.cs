/*
 * Controls the camera. Each frame UpdateEyepoint resolves the requested view mode, forcing track
 * when the local mech is lost outside spectating, or cockpit when the camera player has no mech
 * and free eye is not chosen. It then dispatches to a per-mode method that writes the eye pose.
 * g_viewMode holds last frame's mode, so each mode method detects its first frame and sets up
 * then. Static fields are shared by all instances, and Ramp eases values over the host's render
 * ticks.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Demech2
{
    public sealed class Eyepoint
    {
        public const int c_viewCockpit = 0;
        public const int c_viewTrack = 1;
        public const int c_viewFreeEye = 2;
        public const int c_viewOrdinance = 3;
        public const int c_viewDrop = 4;
        public const int c_viewSatellite = 6;
        /// <summary>
        /// Serves as both the heading and pitch ramp duration and the Ease time constant: a frame
        /// of 0.2 s or longer snaps straight to the target.
        /// </summary>
        const float PilotRampSeconds = 0.2f;
        /// <summary>
        /// Converts seconds to render ticks in Ramp and turns FrameDelta ticks into a fraction of a
        /// second for input scaling.
        /// </summary>
        const float TicksPerSecond = 181.0f;
        /// <summary>
        /// Added to m_dropSpeed per tick of FrameDelta. DropSpinPerTick is multiplied by the ticks
        /// since the drop began, so the spin speeds up over time.
        /// </summary>
        const float DropAcceleration = 0.2368f;
        const float DropSpinPerTick = 0.00025431314f;
        public static bool g_inCockpitView;
        public static bool g_cockpitEyeSteady;
        /// <summary>
        /// Mode applied on the previous update. -1 makes any mode treat the next update as its
        /// first frame, which CycleTrackedPlayer uses to force setup.
        /// </summary>
        static int g_viewMode = -1;
        static int g_requestedViewMode;
        /// <summary>
        /// -1 until the local mech is first lost. After that, outside a movie, SetViewMode replaces
        /// every request with this mode, which starts as the track view.
        /// </summary>
        static int g_lostViewMode = -1;
        static int g_ordinanceReturnMode = -1;
        public static int g_trackedPlayer;
        static int g_cameraPlayer;
        public static bool g_spectating;
        /// <summary>
        /// g_normalFov is read from cam.zoom each update and used in cockpit view. g_zoomFov is set
        /// on entering other modes: 1 for track, 2 for ordinance, g_normalFov for free eye. g_fovX
        /// publishes the value last applied.
        /// </summary>
        static float g_normalFov = 1.0f;
        static float g_zoomFov = 1.0f;
        public static float g_fovX = 1.0f;
        public static Vector3 g_eyepointUnits;
        /// <summary>
        /// Zero means the orbit was never sized; the first track entry derives the distance and
        /// height limits from a mech.
        /// </summary>
        static float g_trackDistance;
        static float g_trackMinDistance;
        static float g_trackMaxDistance;
        static float g_trackHeight;
        static float g_trackMinHeight;
        static float g_trackMaxHeight;
        static float g_trackTurn = 180.0f;
        readonly Ramp m_trackOffsetX;
        readonly Ramp m_trackOffsetY;
        readonly Ramp m_trackOffsetZ;
        readonly Ramp m_trackHeading;
        readonly Ramp m_trackPitch;
        float m_dropSpeed;
        float m_dropStartClock;
        readonly Ramp m_freeEyeSpeed;
        (Vector3, float, float, float) m_savedEye;

        public Vector3 m_eyeUnits;
        public float m_eyeHeading;
        public float m_eyePitch;
        public float m_eyeRoll;
        /// <summary>
        /// Last applied horizontal FOV, compared against to detect a change and play sound 327
        /// once.
        /// </summary>
        float m_fovX = 1.0f;
        public float m_pan;
        public float m_tilt;
        /// <summary>
        /// False while a glance key is held; the first update after release zeroes the head axes
        /// once.
        /// </summary>
        public bool m_glanceReleased = true;
        readonly IEyepointHost m_host;

        /// <summary>
        /// The offset ramps take 0.5, 0.7 and 0.5 s (90.5, 126.7 and 90.5 ticks). Heading and pitch
        /// take 0.2 s and wrap at 360, so they turn the short way.
        /// </summary>
        public Eyepoint(IEyepointHost p_host)
        {
            m_host = p_host;
            m_trackOffsetX = new Ramp(p_host, 0.5f);
            m_trackOffsetY = new Ramp(p_host, 0.7f);
            m_trackOffsetZ = new Ramp(p_host, 0.5f);
            m_trackHeading = new Ramp(p_host, PilotRampSeconds, 360.0f);
            m_trackPitch = new Ramp(p_host, PilotRampSeconds, 360.0f);
            m_freeEyeSpeed = new Ramp(p_host, 1.0f);
        }

        /// <summary>
        /// Computes 2·atan(0.75 / fovX) in degrees: fovX 1 gives about 73.7° and fovX 2 about
        /// 41.1°.
        /// </summary>
        public static float VerticalFov(float p_fovX)
        {
            return 2.0f
                   * Mathf.Atan(3.0f / 4.0f / p_fovX)
                   * Mathf.Rad2Deg;
        }

        /// <summary>
        /// cam.zoom 65536 makes the next update read g_normalFov as 1.0, and g_viewMode = -1 makes
        /// the cockpit view run its first-frame setup.
        /// </summary>
        public void FirstEyepoint()
        {
            m_trackOffsetX.Start(0.0f);
            m_trackOffsetY.Start(0.0f);
            m_trackOffsetZ.Start(0.0f);
            m_freeEyeSpeed.Start(0.0f);
            m_trackHeading.Start(0.0f);
            m_trackPitch.Start(0.0f);
            InputMap.Set("cam.zoom", 65536);
            g_normalFov = g_zoomFov = m_fovX = 1.0f;
            g_fovX = 1.0f;
            g_trackDistance = 0.0f;
            g_trackTurn = 180.0f;
            g_ordinanceReturnMode = -1;
            g_lostViewMode = -1;
            g_viewMode = -1;
            g_trackedPlayer = g_cameraPlayer = SimMain.g_localPlayerId;
            g_spectating = false;
            g_requestedViewMode = c_viewCockpit;
        }

        public void ResetLook()
        {
            m_pan = m_tilt = 0.0f;
            m_glanceReleased = true;
            m_eyeHeading = m_eyePitch = m_eyeRoll = 0.0f;
        }

        public static void SetViewMode(int p_mode)
        {
            if (Debris.g_localMechLost && !Host.Input.Movie)
            {
                if (g_lostViewMode == -1)
                {
                    g_lostViewMode = c_viewTrack;
                }

                p_mode = g_lostViewMode;
            }

            g_requestedViewMode = p_mode;
        }

        public static int GetViewMode()
        {
            return g_requestedViewMode;
        }

        /// <summary>
        /// Steps through player slots with wraparound at most count + 1 times, stopping early at a
        /// slot with no player or whose flags hold neither bit of 0x4800. With count 4, stepping
        /// forward from slot 3 wraps to 0. p_home restarts from the local player each attempt.
        /// </summary>
        public static void CycleTrackedPlayer(bool p_next, bool p_home)
        {
            int count = SimMain.PlayerCount;
            if (count == 0)
            {
                return;
            }

            for (int attempt = 0; attempt <= count; attempt++)
            {
                int advance = -1;
                if (p_home)
                {
                    g_trackedPlayer = SimMain.g_localPlayerId;
                    advance = 0;
                }
                else if (p_next)
                {
                    advance = 1;
                }

                g_trackedPlayer += advance;
                if (g_trackedPlayer < 0)
                {
                    g_trackedPlayer = count - 1;
                }
                else if (g_trackedPlayer >= count)
                {
                    g_trackedPlayer = 0;
                }

                g_cameraPlayer = g_trackedPlayer;
                Player player = SimMain.PlayerOf(g_trackedPlayer);
                if (player == null || (player.m_flags & 0x4800) == 0)
                {
                    break;
                }
            }

            // Forces the next update to rerun the current mode's entry setup for the new target.
            g_viewMode = -1;
        }

        public static int CameraPlayer => g_cameraPlayer;

        /// <summary>
        /// Held keys win in the order left, right, up, down and write fixed angles; 70 × 65536
        /// reads back as 70 after division. With no key held the held look applies, or else the
        /// axes are zeroed once after release.
        /// </summary>
        void Glance()
        {
            bool left = InputMap.Get("head.glance.left") != 0;
            bool right = InputMap.Get("head.glance.right") != 0;
            bool up = InputMap.Get("head.glance.up") != 0;
            bool down = InputMap.Get("head.glance.down") != 0;
            if (left)
            {
                InputMap.Set("head.yaw", -70 * 65536);
            }
            else if (right)
            {
                InputMap.Set("head.yaw", 70 * 65536);
            }
            else if (up)
            {
                InputMap.Set("head.pitch", -50 * 65536);
            }
            else if (down)
            {
                InputMap.Set("head.pitch", 40 * 65536);
            }
            else if (Cockpit.Current != null && Cockpit.Current.HeldLook != Vector2Int.zero)
            {
                // The rear and down views hold the head turned, whatever the look axes hold.
                InputMap.Set("head.yaw", Cockpit.Current.HeldLook.x);
                InputMap.Set("head.pitch", Cockpit.Current.HeldLook.y);
            }
            else if (!m_glanceReleased)
            {
                InputMap.Set("head.yaw", 0);
                InputMap.Set("head.pitch", 0);
            }

            m_glanceReleased = !left && !right && !up && !down;
        }

        /// <summary>
        /// Moves seconds / 0.2 of the gap per call: from 0 toward 70 with a 0.05 s frame, the step
        /// is 0.25 and the result 17.5.
        /// </summary>
        static float Ease(float p_value, float p_target, float p_seconds)
        {
            float step = p_seconds / PilotRampSeconds;
            return step >= 1.0f ? p_target : p_value + (p_target - p_value) * step;
        }

        public void UpdateEyepoint()
        {
            g_normalFov = InputMap.Get("cam.zoom") / 65536.0f;
            ApplyCameraFov();
            g_inCockpitView = g_cockpitEyeSteady = false;
            int view = GetViewMode();
            if (view == c_viewCockpit)
            {
                g_cameraPlayer = SimMain.g_localPlayerId;
            }

            var selectedMech = SimMain.MechOf(g_cameraPlayer);
            // Because a missing mech forces cockpit unless free eye is chosen, the drop view
            // always receives a mech.
            if (Debris.g_localMechLost && !g_spectating)
            {
                view = c_viewTrack;
            }
            else if (selectedMech == null && view != c_viewFreeEye)
            {
                view = c_viewCockpit;
            }

            m_host.TargetView(view);
            switch (view)
            {
                case c_viewOrdinance:
                    UpdateOrdinanceView();
                    break;
                case c_viewTrack:
                    if (selectedMech is { } track)
                    {
                        // Axis inputs are scaled by FrameDelta / 181, making them rates per second
                        // of ticks. With the mech lost, the orbit instead turns FrameDelta × 0.25
                        // degrees, so 3 ticks give 0.75.
                        float step = m_host.FrameDelta / TicksPerSecond;
                        float turn = InputMap.Get("cam.yaw") / 65536.0f * step;
                        if (Debris.g_localMechLost && !g_spectating)
                        {
                            turn = m_host.FrameDelta * 0.25f;
                        }

                        UpdateTrackView(
                            track,
                            InputMap.Get("cam.range") / 65536.0f * step,
                            InputMap.Get("cam.height") / 65536.0f * step,
                            InputMap.Get("cam.pitch") / 65536.0f,
                            turn
                        );
                    }

                    break;
                case c_viewCockpit:
                case c_viewSatellite:
                    UpdateCockpitView();
                    break;
                case c_viewDrop:
                    UpdateDropView(selectedMech);
                    break;
                // Free eye and any unlisted mode value land here. Pitch input counts only by its
                // sign, giving ±45 degrees per 181 ticks.
                default:
                    float freeEyeStep = m_host.FrameDelta / TicksPerSecond;
                    int pitchInput = InputMap.Get("cam.pitch");
                    UpdateFreeEyeView(
                        InputMap.Get("cam.height") / 65536.0f * freeEyeStep * 2.0f,
                        InputMap.Get("cam.range") / 65536.0f * freeEyeStep * 2.0f,
                        InputMap.Get("cam.slide") / 65536.0f * freeEyeStep,
                        InputMap.Get("cam.yaw") / 65536.0f * freeEyeStep,
                        pitchInput > 0
                            ? 45.0f * freeEyeStep
                            : pitchInput < 0
                                ? -45.0f * freeEyeStep
                                : 0.0f
                    );
                    InputMap.Set("cam.pitch.center", 1);
                    break;
            }

            // Stored after dispatch so that next frame's mode methods can tell whether they were
            // already active.
            g_viewMode = view;
            g_eyepointUnits = m_eyeUnits;
            m_host.ViewUpdated(view);
        }

        /// <summary>
        /// The vertical FOV goes to the host on every call, but m_fovX, g_fovX and the sound change
        /// only when the value differs.
        /// </summary>
        void ApplyCameraFov()
        {
            float fovX = GetViewMode() == c_viewCockpit ? g_normalFov : g_zoomFov;
            float vertical = VerticalFov(fovX);
            m_host.SetVerticalFov(vertical);
            if (fovX == m_fovX)
            {
                return;
            }

            m_fovX = fovX;
            g_fovX = fovX;
            CockpitSound.PlaySoundEffect
            (
                Host.Anim.MapSoundId(327),
                100,
                64,
                5,
                80
            );
        }

        void UpdateCockpitView()
        {
            // On the first frame after another mode, the head recentres, camera shake keys are
            // cleared and the FOV is applied.
            if (g_viewMode != c_viewCockpit && g_viewMode != c_viewSatellite)
            {
                m_pan = m_tilt = 0.0f;
                CameraShake.ClearCameraShakeKeys();
                ApplyCameraFov();
            }

            g_inCockpitView = true;
            // Glance writes the head axes before they are eased. The host then poses the eye from
            // pan and tilt, and the pose is read back, so the cockpit eye comes from the host.
            Glance();
            m_pan = Ease(m_pan, InputMap.Get("head.yaw") / 65536.0f, m_host.FrameSeconds);
            m_tilt = Ease(
                m_tilt,
                InputMap.Get("head.pitch") / 65536.0f,
                m_host.FrameSeconds
            );
            m_host.PoseCockpitEye(m_pan, m_tilt);
            g_cockpitEyeSteady = true;
            m_host.ReadEye(
                out m_eyeUnits,
                out m_eyeHeading,
                out m_eyePitch,
                out m_eyeRoll
            );
        }

        /// <summary>
        /// Samples terrain from y = 1e9 at the eye's x and z. The floor sits 200 above terrain at
        /// or below 0 and 500 above higher ground, so terrain 1000 gives 1500 and no terrain gives
        /// 200.
        /// </summary>
        static float GetCameraFloor(Vector3 p_units)
        {
            float terrainAt = SimMain.g_terrain != null
                ? SimMain.g_terrain.GetTerrainHeight(new Vector3(
                    p_units.x,
                    1000000000.0f,
                    p_units.z
                ))
                : 0.0f;
            return terrainAt <= 0.0f ? terrainAt + 200.0f : terrainAt + 500.0f;
        }

        void UpdateTrackView(
            Mech p_player,
            float p_distance,
            float p_height,
            float p_tilt,
            float p_turn
        )
        {
            Vector3 targetUnits;
            float targetHeading;
            m_host.GetPlayerEyeView(p_player, out targetUnits, out targetHeading);
            // On entry, the limits are sized once from mech 0, or from the tracked mech when there
            // is none. Radius 1000 gives distance 3000, range 1500–12000, height 750 and min
            // height 200 − Height. The ramps start from the current eye offset, so the camera
            // glides in.
            if (g_viewMode != c_viewTrack)
            {
                if (!Debris.g_localMechLost)
                {
                    MissionSpeech.PlayCockpitSound(
                        17,
                        -1
                    );
                }

                if (g_trackDistance == 0.0f)
                {
                    Mech player = SimMain.MechOf(0) ?? p_player;
                    g_trackDistance = player.m_radius * 3;
                    g_trackMinDistance = g_trackDistance / 2.0f;
                    g_trackMaxDistance = g_trackDistance * 4.0f;
                    g_trackHeight = g_trackDistance / 4.0f;
                    g_trackMaxHeight = g_trackMaxDistance;
                    g_trackMinHeight = -player.Height + 200;
                }

                m_trackOffsetX.Start(m_eyeUnits.x - targetUnits.x);
                m_trackOffsetY.Start(m_eyeUnits.y - targetUnits.y);
                m_trackOffsetZ.Start(m_eyeUnits.z - targetUnits.z);
                m_trackHeading.Start(m_eyeHeading);
                m_trackPitch.Start(m_eyePitch);
                m_eyeRoll = 0;
                if (m_eyeUnits.x == targetUnits.x)
                {
                    m_eyeUnits.x += 10;
                }

                g_zoomFov = 1.0f;
                ApplyCameraFov();
            }

            // The turn stays within (-360, 360), since % keeps the sign.
            g_trackDistance = Mathf.Clamp(
                g_trackDistance + p_distance,
                g_trackMinDistance,
                g_trackMaxDistance
            );
            float anchoredHeight = p_height + g_trackHeight;
            g_trackTurn = (g_trackTurn + p_turn) % 360.0f;
            // The aim uses the eye position from before this frame's move, so heading and pitch
            // trail the orbit by one frame.
            Vector3 toTarget = targetUnits - m_eyeUnits;
            float desiredHeading
                = FloatMath.FixedAtan2(toTarget.x, toTarget.z);
            float desiredPitch = FloatMath.FixedAtan2(
                toTarget.y,
                new Vector2(toTarget.x, toTarget.z).magnitude
            );
            m_trackPitch.SetWrappedTarget(-desiredPitch - p_tilt / 2.0f);
            m_eyePitch = m_trackPitch.Update();
            m_trackHeading.SetWrappedTarget(desiredHeading);
            m_eyeHeading = m_trackHeading.Update();

            // Target heading 90 with turn 180 gives -90, so the x offset is -distance and the z
            // offset 0.
            float relative = (targetHeading - g_trackTurn) % 360.0f;
            if (relative < -180.0f)
            {
                relative += 360.0f;
            }
            else if (relative > 180.0f)
            {
                relative -= 360.0f;
            }

            float orbit = relative * Mathf.Deg2Rad;
            m_trackOffsetX.Target = Mathf.Sin(orbit) * g_trackDistance;
            m_eyeUnits.x = targetUnits.x + m_trackOffsetX.Update();
            m_trackOffsetZ.Target = Mathf.Cos(orbit) * g_trackDistance;
            m_eyeUnits.z = targetUnits.z + m_trackOffsetZ.Update();
            float yOffset = anchoredHeight;
            // The floor lift applies only to this frame's offset. g_trackHeight keeps the clamped
            // input height, so lifts do not accumulate.
            float floorOffset = GetCameraFloor(m_eyeUnits);
            if (targetUnits.y + yOffset < floorOffset)
            {
                yOffset = floorOffset - targetUnits.y;
            }

            g_trackHeight = Mathf.Clamp(
                anchoredHeight,
                g_trackMinHeight,
                g_trackMaxHeight
            );
            m_trackOffsetY.Target = yOffset;
            m_eyeUnits.y = targetUnits.y + m_trackOffsetY.Update();
        }

        void UpdateDropView(Mech p_player)
        {
            Vector3 targetUnits;
            float targetPitch;
            m_host.GetPlayerEyeView(p_player, out targetUnits, out targetPitch);
            if (g_viewMode != c_viewDrop)
            {
                m_dropSpeed = 0.0f;
                m_eyePitch = 90.0f;
                m_dropStartClock = m_host.RenderTicks;
                ApplyCameraFov();
            }

            float deltaTicks = m_host.FrameDelta;
            // This is a constant-acceleration step: 2-tick frames raise the eye 0.4736, then
            // 1.4208, a total of 0.5 × 0.2368 × 4² = 1.8944.
            m_eyeUnits.y += (DropAcceleration * deltaTicks * 0.5f + m_dropSpeed)
                            * deltaTicks;
            m_dropSpeed += DropAcceleration * deltaTicks;
            m_eyeUnits.x = targetUnits.x;
            m_eyeUnits.z = targetUnits.z;
            m_eyeHeading += (m_host.RenderTicks - m_dropStartClock)
                            * DropSpinPerTick * m_host.FrameDelta;
        }

        void UpdateFreeEyeView(
            float p_climb,
            float p_speed,
            float p_strafe,
            float p_turn,
            float p_pitch
        )
        {
            // Sine and cosine come from before this frame's turn. pitchSine is the cosine of
            // pitch, which shrinks horizontal motion as the pitch moves away from level.
            float sine = Mathf.Sin(m_eyeHeading * Mathf.Deg2Rad);
            float cosine = Mathf.Cos(m_eyeHeading * Mathf.Deg2Rad);
            float pitchSine = Mathf.Cos(m_eyePitch * Mathf.Deg2Rad);
            if (g_viewMode != c_viewFreeEye)
            {
                // With the mech lost, the eye is first moved back against its heading by the track
                // distance.
                if (Debris.g_localMechLost)
                {
                    m_eyeUnits.x -= g_trackDistance * sine;
                    m_eyeUnits.z -= g_trackDistance * cosine;
                }

                m_eyeRoll = 0.0f;
                m_freeEyeSpeed.Start(0.0f);
                g_zoomFov = g_normalFov;
                ApplyCameraFov();
            }

            m_eyeUnits.x += p_strafe * cosine;
            m_eyeUnits.z -= p_strafe * sine;
            m_eyePitch = Mathf.Clamp(m_eyePitch - p_pitch, -90.0f, 90.0f);
            m_eyeUnits.y += p_climb * 4.0f;
            m_freeEyeSpeed.Target = p_speed * 16.0f;
            float moveSpeed = m_freeEyeSpeed.Update();
            // Speeds between -32 and 32 count as zero, so the ramp's tail does not creep the eye.
            if (moveSpeed < 32.0f && moveSpeed > -32.0f)
            {
                moveSpeed = 0.0f;
            }

            m_eyeHeading += p_turn;
            m_eyeUnits.x -= moveSpeed * sine * pitchSine;
            m_eyeUnits.z -= moveSpeed * cosine * pitchSine;
            m_eyeUnits.y = Mathf.Max(m_eyeUnits.y, GetCameraFloor(m_eyeUnits));
        }

        void UpdateOrdinanceView()
        {
            // Entering saves the previous mode and eye pose, then zooms to FOV 2.
            if (g_viewMode != c_viewOrdinance)
            {
                g_ordinanceReturnMode = g_viewMode;
                m_savedEye = (m_eyeUnits, m_eyeHeading, m_eyePitch, m_eyeRoll);
                g_zoomFov = 2.0f;
                ApplyCameraFov();
            }

            if (Shots.GetTrackedShotView())
            {
                m_eyeUnits = Shots.g_trackedPosition;
                m_eyeHeading = Shots.g_trackedHeading;
                m_eyePitch = m_eyeRoll = 0.0f;
                return;
            }

            // The return request takes effect on the next update, because this update still
            // records the ordinance mode.
            SetViewMode(g_ordinanceReturnMode);
            if (g_ordinanceReturnMode == c_viewFreeEye)
            {
                (m_eyeUnits, m_eyeHeading, m_eyePitch, m_eyeRoll) = m_savedEye;
            }
        }

        public static bool OrdinanceView
        {
            get => g_requestedViewMode == c_viewOrdinance;
        }

        /// <summary>
        /// Each Update moves Value by elapsed ticks / duration of the remaining gap. For example,
        /// duration 36.2, gap 90 and 3 ticks elapsed give a move of 7.46. It snaps to Target when a
        /// step would reach or pass it.
        /// </summary>
        sealed class Ramp
        {
            public float Value;
            public float Target;
            readonly float duration;
            float time;
            readonly float period;
            readonly IEyepointHost host;

            public Ramp(IEyepointHost p_host, float p_seconds, float p_period = 0.0f)
            {
                host = p_host;
                duration = p_seconds * TicksPerSecond;
                period = p_period;
            }

            public void Start(float p_value)
            {
                Value = p_value;
                time = host.RenderTicks;
            }

            /// <summary>
            /// Wraps the target to within half a period of zero, so with period 360 a target of 350
            /// becomes -10.
            /// </summary>
            public void SetWrappedTarget(float p_target)
            {
                p_target %= period;
                if (p_target > period / 2.0f)
                {
                    p_target -= period;
                }
                else if (p_target < -period / 2.0f)
                {
                    p_target += period;
                }

                Target = p_target;
            }

            public float Update()
            {
                float remaining = Target - Value;
                // The gap takes the short way round: from Value 170 to Target -170 it is +20, not
                // -340.
                if (period > 0.0f)
                {
                    remaining %= period;
                    if (remaining > period / 2.0f)
                    {
                        remaining -= period;
                    }
                    else if (remaining < -period / 2.0f)
                    {
                        remaining += period;
                    }
                }

                float change = (host.RenderTicks - time) * remaining / duration;
                if (remaining == 0.0f
                    || (remaining < 0.0f && change <= remaining)
                    || (remaining > 0.0f && change >= remaining))
                {
                    Value = Target;
                }
                else
                {
                    Value += change;
                }

                if (period > 0.0f)
                {
                    Value %= period;
                }

                // The timestamp advances on every call, so the next step counts only the ticks
                // since this one.
                time = host.RenderTicks;
                return Value;
            }
        }
    }
}
