using System;
using UnityEngine;

/// <summary>
/// Cockpit free look from the glance keys. Each pose holds yaw, roll and pitch
/// in degrees and the eye eases toward the held pose. Glancing at the target
/// aims the eye at it within limits.
/// </summary>
public sealed class I76CockpitLook : MonoBehaviour
{
    /// <summary>Fraction of the remaining turn covered per second.</summary>
    private const float Rate = 4f;

    /// <summary>A difference below this, in radians, snaps to the target.</summary>
    private const float Dead = 0.005f;

    private const float ToRad = (float)Math.PI / 180f;

    private const float Deg = 57.29578f;
    /// <summary>
    /// These limits are in radians; Fov is 160 degrees and Arc 130 degrees of bearing.
    /// </summary>
    private const float Fov = 2.7925267f;
    private const float Arc = 2.268928f;
    /// <summary>
    /// 16 degrees of elevation either way.
    /// </summary>
    private const float TargetPitch = 0.27925268f;

    private const int ForwardIndex = 2;

    private const int GlanceDown = 1;
    private const int GlanceUp = 16;
    private const int GlanceWest = 256;
    private const int GlanceEast = 4096;
    /// <summary>
    /// Left and down together; only exact combinations in the switch have a pose, any other mix
    /// keeps the current pose.
    /// </summary>
    private const int GlanceBoth = GlanceEast | GlanceDown;
    private const int GlanceRear = GlanceWest | GlanceDown;

    private const int East = 0;
    private const int Both = 1;
    private const int Held = 2;
    private const int Down = 3;
    private const int West = 4;
    private const int Rear = 5;
    private const int Up = 6;

    /// <summary>Current pitch, radians.</summary>
    private float pitch = (float)-13 * ToRad;
    private int pitchDeg = -13;
    private Transform view;
    private I76DriveInput input;
    private Func<bool> active;
    private Func<bool> ease;
    private float roll;

    /// <summary>Yaw of the held pose, degrees.</summary>
    private int yawDeg;

    private int rollDeg;

    public I76Combat Player;

    public int State { get; private set; } = ForwardIndex;

    /// <summary>Current yaw, radians.</summary>
    public float Yaw { get; private set; }

    public Vector3 Eye
    {
        get
        {
            return new Vector3(pitch, Yaw, roll);
        }
    }

    /// <summary>
    /// Yaw, roll and pitch in degrees for each pose; pose 2 looks forward.
    /// </summary>
    private static readonly int[][] Views = new int[][]
    {
        new[] { -88, -2, -3 },
        new[] { -45, -2, 0 },
        new[] { 0, 0, -13 },
        new[] { 0, 0, 6 },
        new[] { 93, 2, -3 },
        new[] { 45, 2, 0 },
        new[] { 160, 2, -2 },
        new[] { 160, 2, 0 }
    };

    /// <summary>
    /// For each pose, the next pose per glance: east, east and down, none,
    /// down, west, west and down, up.
    /// </summary>
    private static readonly int[][] Next = new int[][]
    {
        new[] { 0, 1, 2, 3, 2, 3, 2 },
        new[] { 0, 1, 2, 3, 2, 3, 2 },
        new[] { 0, 1, 2, 3, 4, 5, 4 },
        new[] { 0, 1, 2, 3, 4, 5, 4 },
        new[] { 2, 3, 2, 3, 4, 5, 6 },
        new[] { 2, 3, 2, 3, 4, 5, 6 },
        new[] { 4, 5, 4, 5, 4, 5, 6 },
        new[] { 4, 5, 4, 5, 4, 5, 6 }
    };

    public void Init(Transform p_view, I76DriveInput p_input, Func<bool> p_active, Func<bool> p_ease = null)
    {
        view = p_view;
        input = p_input;
        active = p_active;
        // Easing defaults to the same condition that decides whether the view is written.
        ease = p_ease ?? p_active;
    }

    private void LateUpdate()
    {
        if (view == null || input == null || !ease.Invoke())
        {
            return;
        }

        int mask =
            (input.HeldNow("pilot_glance_left") ? GlanceEast : 0) |
            (input.HeldNow("pilot_glance_right") ? GlanceWest : 0) |
            (input.HeldNow("pilot_glance_up") ? GlanceUp : 0) |
            (input.HeldNow("pilot_glance_down") ? GlanceDown : 0);

        int[] row = Next[State];
        // An unlisted mask, such as left with right, leaves the pose unchanged.
        int pressed = State;

        switch (mask)
        {
            case 0:
                pressed = row[Held];
                break;
            case GlanceEast:
                pressed = row[East];
                break;
            case GlanceBoth:
                pressed = row[Both];
                break;
            case GlanceDown:
                pressed = row[Down];
                break;
            case GlanceWest:
                pressed = row[West];
                break;
            case GlanceRear:
                pressed = row[Rear];
                break;
            case GlanceUp:
                pressed = row[Up];
                break;
        }

        I76VehicleSim sim = Player != null && Player.Body != null ? Player.Body.Sim : null;
        I76Combat target = Player != null ? Player.Target : null;

        if (
            input.HeldNow("pilot_glance_target") &&
            sim != null &&
            target != null &&
            target.Body != null)
        {
            Vector3 ahead = sim.Forward;
            Vector3 to = target.Body.Sim.Position - sim.Position;
            float bearing = Wrap(Mathf.Atan2(ahead.x, ahead.z) - Mathf.Atan2(to.x, to.z));

            // Outside the allowed arc the yaw keeps its last value rather than clamping.
            if (-bearing < Fov && -bearing > -Arc)
            {
                // Truncates to whole degrees, matching the integer poses.
                yawDeg = (int)(-bearing * Deg);
            }

            float elevation = Wrap(Mathf.Atan2(ahead.magnitude, ahead.y) - Mathf.Atan2(to.magnitude, to.y));

            if (elevation < TargetPitch && elevation > -TargetPitch)
            {
                pitchDeg = (int)(elevation * Deg);
            }
        }
        else
        {
            // While glancing at the target the pose index is not changed, so releasing returns to
            // the pose table.
            State = pressed;
            yawDeg = Views[State][0];
            rollDeg = Views[State][1];
            pitchDeg = Views[State][2];
        }

        // Rate 4 at 60 fps gives 0.067, so each frame covers about a fifteenth of the remaining
        // turn.
        float dt = Time.deltaTime * Rate;
        float d0 = yawDeg * ToRad - Yaw;
        // The difference is wrapped so the eye turns the short way, say from 160 to -88 degrees
        // through the rear.
        if (d0 > (float)Math.PI) d0 -= 2 * (float)Math.PI;
        else if (d0 < -(float)Math.PI) d0 += 2 * (float)Math.PI;
        Yaw = Mathf.Abs(d0) >= Dead ? Yaw + d0 * dt : yawDeg * ToRad;
        if (Yaw > (float)Math.PI) Yaw -= 2 * (float)Math.PI;
        else if (Yaw < -(float)Math.PI) Yaw += 2 * (float)Math.PI;
        pitch = Ease(pitch, pitchDeg * ToRad, dt);
        roll = Ease(roll, rollDeg * ToRad, dt);

        // Easing can run while the view is not written, so the eye is already in place when it is
        // shown.
        if (active.Invoke())
        {
            view.localRotation = Quaternion.Euler(pitch * Deg, Yaw * Deg, roll * Deg);
        }
    }

    private static float Wrap(float p_a)
    {
        return p_a > (float)Math.PI ? p_a - 2 * (float)Math.PI : p_a < -(float)Math.PI ? p_a + 2 * (float)Math.PI : p_a;
    }

    /// <summary>
    /// Moves a fraction of the way to the target and snaps once close.
    /// A fraction below zero or near one snaps at once.
    /// </summary>
    private static float Ease(float p_now, float p_target, float p_k)
    {
        // A frame long enough to make the fraction 0.95 or more, about 0.24 s at Rate 4, snaps
        // instead of overshooting.
        if (p_k < 0 || p_k >= 0.95f)
        {
            return p_target;
        }

        float d = p_target - p_now;

        return Mathf.Abs(d) < Dead ? p_target : p_now + d * p_k;
    }
}
