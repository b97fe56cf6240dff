/*
 * Animates scene objects as timed callbacks that are driven by event codes. Each task fetches its
 * object through a delegate on every tick. Event 0 reads the settings after the first ';' of the
 * data string, event 1 advances one tick from the clock, and any event a task does not handle
 * returns true. SpinTask turns the object at fixed axis rates, OrbitTask moves it round a circle
 * while turning it, PathTask steers it through a named point table, and AmbientSoundTask plays a
 * sound while the object is within range of the eye. The motion tasks keep angles and distances in
 * 16.16 fixed point and measure time as the clock minus the clock of the previous tick or of the
 * start, while every AmbientSoundTask shares one static table of eight sample slots.
 */
using System;
using UnityEngine;

namespace Demech2 {
/// <summary>
/// Each tick, the clock elapsed since the previous tick is divided by the period, and that fraction
/// scales each axis rate into the angle passed to RotateObjFixed. With a fourth value of 1 the
/// period is 181 &lt;&lt; 16, so every 181 clock units turn each axis by its full rate; a fourth
/// value of 2 halves the speed.
/// </summary>
public sealed class SpinTask : TimedCallback {
    readonly Func<Transform> getObject;
    long m_rateX, m_rateY, m_rateZ, m_period;
    int m_lastClock;
    bool m_bound;

    public SpinTask(Func<Transform> p_getObject) {
        getObject = p_getObject;
    }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period) {
        switch (p_event) {
        case 0: {
            int semi = p_data.IndexOf(';');
            if (semi >= 0) {
                float[] rates = new float[4];
                Libc.ScanFloats(p_data.Substring(semi + 1), rates);
                m_rateX = Fixed.FromFloatL(rates[0]);
                m_rateY = Fixed.FromFloatL(rates[1]);
                m_rateZ = Fixed.FromFloatL(rates[2]);
                // The fourth value is scaled before conversion, and a zero period is replaced by
                // the same divisor OrbitTask uses.
                m_period = Fixed.FromFloatL(rates[3] * 181.0f);
                if (m_period == 0) {
                    // 11862016 is 181 << 16, so a zero fourth value behaves like a fourth value of
                    // 1.
                    m_period = 11862016;
                }
                m_lastClock = p_clock;
            }
            // Data without ';' keeps the earlier rates, period and m_lastClock; the task binds
            // only when a getter was given.
            m_bound = getObject != null;
            return m_bound;
        }
        case 1: {
            Transform obj = m_bound ? getObject() : null;
            if (obj == null) {
                return false;
            }
            // Rotation per tick is elapsed clock over the period, times each axis rate, all in
            // 16.16 fixed point.
            long v = Fixed.Div16L((long)(p_clock - m_lastClock) << 16, m_period);
            long angleX = Fixed.Mul16L(v, m_rateX);
            long angleY = Fixed.Mul16L(m_rateY, v);
            long angleZ = Fixed.Mul16L(m_rateZ, v);
            // Storing the clock every tick makes each rotation relative to the previous tick
            // rather than accumulated from the start.
            m_lastClock = p_clock;
            Host.Anim.RotateObjFixed(obj, angleX, angleY, angleZ);
            return true;
        }
        default:
            return true;
        }
    }
}

/// <summary>
/// Each tick moves the object along its current heading and then turns it by the same elapsed
/// fraction, so it traces a many-sided approximation of a circle of the given radius. For example,
/// radius 5 and seconds 10 give a turn rate of 36 and a speed of about 3.14 per 181 clock units, so
/// ten such steps make one full turn and cover about 31.4 units, the circumference.
/// </summary>
public sealed class OrbitTask : TimedCallback {
    readonly Func<Transform> getObject;
    long m_turnRate, m_speed, m_angle;
    bool m_enabled;
    int m_lastClock;
    bool m_bound;

    public OrbitTask(Func<Transform> p_getObject) {
        getObject = p_getObject;
    }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period) {
        switch (p_event) {
        case 0: {
            // Disabling first means data without ';', or with a missing or unparsed value, leaves
            // the task disabled.
            m_enabled = false;
            int semi = p_data.IndexOf(';');
            if (semi >= 0) {
                string[] values = p_data.Substring(semi + 1).Split(',');
                float radius = 0.0f;
                float seconds = 0.0f;
                int enabled = 0;
                // Radius, seconds and the enable flag must all be present and parse, or the task
                // stays disabled.
                if (values.Length > 0 && Libc.ScanFloat(values[0], out radius)
                    && values.Length > 1 && Libc.ScanFloat(values[1], out seconds)
                    && values.Length > 2) {
                    enabled = Libc.Atoi(values[2]);
                }
                // Zero seconds is not guarded here.
                m_turnRate = Fixed.FromFloatL((float)(360.0 / seconds));
                m_speed = Fixed.FromFloatL((float)(radius * Math.PI * 2.0 / seconds));
                m_enabled = enabled != 0;
                m_angle = 0;
            }
            m_lastClock = p_clock;
            m_bound = getObject != null;
            return m_bound;
        }
        case 1: {
            if (!m_bound || !m_enabled) {
                return false;
            }
            Transform obj = getObject();
            if (obj == null) {
                return false;
            }
            // 5898240 is 90 in 16.16, so shifting the sine gives the cosine.
            long cos = Fixed.Sin(m_angle + 5898240);
            long sin = Fixed.Sin(m_angle);
            // This is the same 181 << 16 divisor as SpinTask's default period, so v is 1.0 for
            // every 181 clock units.
            long v = Fixed.Div16L((long)(p_clock - m_lastClock) << 16, 11862016);
            m_lastClock = p_clock;
            long distance = Fixed.Mul16L(v, m_speed);
            long deltaX = Fixed.Mul16L(distance, cos);
            // The negation sends a heading of 0 along +X and a heading of 90 along -Z.
            long deltaZ = -Fixed.Mul16L(sin, distance);
            Host.Anim.MoveObjFixed(obj, deltaX, 0, deltaZ);
            long turn = Fixed.Mul16L(m_turnRate, v);
            Host.Anim.RotateObjFixed(obj, 0, turn, 0);
            m_angle += turn;
            // The heading is kept within one full turn of 360 in 16.16.
            m_angle %= 360 * 65536;
            return true;
        }
        default:
            return true;
        }
    }
}

/// <summary>
/// Elapsed time since the start picks the point whose duration span is current and the fraction
/// through that span. Positions are interpolated toward the next point and passed through float
/// ramps, while angles pass through wrapped ramps aimed the short way round. The first data value
/// sets the mode: "loop" is 0, "repeat" is 1 and anything else is 2, once. A second value of
/// "rotate" adds the direction to the next point into heading and pitch.
/// </summary>
public sealed class PathTask : TimedCallback {
    readonly Func<Transform> getObject;
    readonly int pathCount;
    PathTable.Path m_path;
    int m_mode;
    bool m_rotate;
    int m_startClock;
    int m_duration;
    FloatRamp m_x, m_y, m_z;
    WrappedRamp m_pitch, m_heading, m_roll;
    bool m_bound;

    /// <summary>
    /// Angles are 16.16 fixed point, so one full turn is 360 &lt;&lt; 16.
    /// </summary>
    const long RampTicks = 3558604;
    const long Turn = 360 * 65536;

    public PathTask(Func<Transform> p_getObject, int p_pathCount) {
        getObject = p_getObject;
        pathCount = p_pathCount;
    }

    /// <summary>
    /// Both ends of every position ramp are set to the point and both ends of every angle ramp to
    /// zero, so a restart carries nothing over from the previous run.
    /// </summary>
    void StartRamps(PathTable.Point p_point) {
        m_x.StartFloatRamp((long)p_point.X << 16, (long)p_point.X << 16, RampTicks);
        m_y.StartFloatRamp((long)p_point.Y << 16, (long)p_point.Y << 16, RampTicks);
        m_z.StartFloatRamp((long)p_point.Z << 16, (long)p_point.Z << 16, RampTicks);
        m_pitch.StartWrappedRamp(0, 0, RampTicks, Turn);
        m_heading.StartWrappedRamp(0, 0, RampTicks, Turn);
        m_roll.StartWrappedRamp(0, 0, RampTicks, Turn);
    }

    /// <summary>
    /// Positions start at the first point and the total duration is summed for loop wrap-around.
    /// </summary>
    bool Begin() {
        StartRamps(m_path.Points[0]);
        int duration = 0;
        for (int i = 0; i < m_path.Count; i++) {
            duration += m_path.Points[i].Duration;
        }
        m_duration = duration;
        m_bound = getObject != null;
        return m_bound;
    }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period) {
        switch (p_event) {
        // Event -1 restarts the current path from the given clock without reading data, so mode,
        // rotate flag and path are kept.
        case -1:
            m_startClock = p_clock;
            // Tasks with no path, or an empty one, report success without binding.
            return m_path == null || m_path.Count <= 0 || Begin();
        case 0: {
            m_startClock = p_clock;
            int semi = p_data.IndexOf(';');
            if (semi >= 0) {
                string[] values = p_data.Substring(semi + 1).Split(',');
                string mode = values.Length > 0 ? values[0] : "";
                string rotate = values.Length > 1 ? values[1] : "";
                string name = values.Length > 2 ? values[2] : "";
                if (string.Equals(mode, "loop", StringComparison.OrdinalIgnoreCase)) {
                    m_mode = 0;
                } else if (string.Equals(mode, "repeat", StringComparison.OrdinalIgnoreCase)) {
                    m_mode = 1;
                } else {
                    m_mode = 2;
                }
                m_rotate = string.Equals(rotate, "rotate", StringComparison.OrdinalIgnoreCase);
                m_path = PathTable.Find(name, pathCount);
            }
            return m_path == null || m_path.Count <= 0 || Begin();
        }
        case 1:
            return Step(p_clock);
        default:
            return true;
        }
    }

    bool Step(int p_clock) {
        if (!m_bound || m_path == null) {
            return false;
        }
        Transform obj = getObject();
        if (obj == null) {
            return false;
        }
        PathTable.Path path = m_path;
        // A single point has no segment to move along, so such a path stops at once.
        if (path.Count <= 1) {
            return false;
        }
        // With durations 10, 20 and 30, an elapsed time of 25 ends the search at segment 1 with
        // previous 10 and total 30, which gives a ratio of 15 / 20 = 0.75.
        int elapsed = p_clock - m_startClock;
        int total = 0;
        int previous = 0;
        int segment = 0;
        // Finds the point whose duration span contains the elapsed time; past the end, segment
        // equals Count.
        while (segment < path.Count) {
            previous = total;
            total += path.Points[segment].Duration;
            if (total >= elapsed) {
                break;
            }
            segment++;
        }
        // On reaching the last point, mode 2 (once) ends, repeat restarts and snaps to point 0,
        // and loop wraps only after the closing segment, keeping the overrun.
        if (segment >= path.Count - 1) {
            // With those durations, any elapsed time past 30 reaches segment 2, the last point.
            // Once mode ends there, and repeat starts over at point 0 without playing the last
            // span.
            if (m_mode == 2) {
                return false;
            }
            if (m_mode == 1) {
                segment = 0;
                elapsed = 0;
                m_startClock = p_clock;
                previous = 0;
                total = path.Points[0].Duration;
                StartRamps(path.Points[0]);
                Host.Anim.SnapObj(obj);
            } else if (path.Count == segment) {
                segment = 0;
                elapsed -= m_duration;
                m_startClock = p_clock - elapsed;
                previous = 0;
                total = path.Points[0].Duration;
                m_x.StartFloatRamp((long)path.Points[0].X << 16, (long)path.Points[0].X << 16, RampTicks);
                m_y.StartFloatRamp((long)path.Points[0].Y << 16, (long)path.Points[0].Y << 16, RampTicks);
                m_z.StartFloatRamp((long)path.Points[0].Z << 16, (long)path.Points[0].Z << 16, RampTicks);
                Host.Anim.SnapObj(obj);
            }
        }
        PathTable.Point point = path.Points[segment];
        PathTable.Point next = path.Count - 1 == segment ? path.Points[0] : path.Points[segment + 1];
        // In loop mode the last point aims back at the first; otherwise it aims at the next point.
        PathTable.Point aim = m_mode == 0 && path.Count - 1 == segment ? path.Points[0] : next;
        // A zero-duration point gives a ratio of 0, so the target sits on that point instead of
        // dividing by zero.
        long ratio = point.Duration != 0
            ? Fixed.Div16L((long)(elapsed - previous) << 16, (long)point.Duration << 16)
            : 0L;
        // An integer coordinate difference times a 16.16 ratio is already 16.16, so only the base
        // coordinate is shifted. For example, moving from X 10 toward X 30 at 0.75 gives 20 × 0.75
        // + 10 = 25.
        m_x.m_target = (aim.X - point.X) * ratio + ((long)point.X << 16);
        m_y.m_target = (aim.Y - point.Y) * ratio + ((long)point.Y << 16);
        m_z.m_target = (aim.Z - point.Z) * ratio + ((long)point.Z << 16);
        long positionX = m_x.UpdateFloatRamp();
        long positionY = m_y.UpdateFloatRamp();
        long positionZ = m_z.UpdateFloatRamp();
        Host.Anim.SetObjPositionFixed(obj, positionX, positionY, positionZ);
        long heading = (long)point.Heading << 16;
        if (m_rotate) {
            heading += Fixed.Heading(next.X - point.X, next.Z - point.Z);
        }
        Aim(ref m_heading, heading);
        long pitch = (long)point.Pitch << 16;
        if (m_rotate) {
            pitch -= Fixed.Asin(next.Y - point.Y);
        }
        Aim(ref m_pitch, pitch);
        Aim(ref m_roll, (long)point.Roll << 16);
        long rotationX = m_pitch.UpdateWrappedRamp();
        long rotationY = m_heading.UpdateWrappedRamp();
        long rotationZ = m_roll.UpdateWrappedRamp();
        Host.Anim.SetObjRotationFixed(obj, rotationX, rotationY, rotationZ);
        return true;
    }

    // Move a wrapped ramp so its target is reached within half a turn of its current value.
    static void Aim(ref WrappedRamp p_ramp, long p_angle) {
        long delta = p_angle - p_ramp.m_value;
        while (delta > 180 * 65536) delta -= Turn;
        while (delta < -180 * 65536) delta += Turn;
        p_ramp.m_target = p_angle;
        p_ramp.m_value = p_angle - delta;
    }
}

/// <summary>
/// Distance-limited ambient sound, with at most 8 samples alive at once across all tasks.
/// </summary>
public sealed class AmbientSoundTask : TimedCallback {
    const int Slots = 8;
    /// <summary>
    /// Because the table is static, every task competes for the same eight slots. A slot counts as
    /// free when it is empty or its sample is no longer alive, so dead samples never need clearing.
    /// </summary>
    static readonly IAmbientSample[] s_slots = new IAmbientSample[Slots];
    readonly Func<Transform> getObject;
    readonly IAmbientSoundHost sounds;
    int m_range;
    IAmbientSample m_source;
    bool m_enabled;
    bool m_skip;
    int m_id;
    int m_slot = -1;

    public AmbientSoundTask(Func<Transform> p_getObject, IAmbientSoundHost p_sounds) {
        getObject = p_getObject;
        sounds = p_sounds;
    }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period) {
        switch (p_event) {
        case 0: {
            m_slot = -1;
            m_source = null;
            // The first tick after setup is skipped.
            m_skip = true;
            string name = "";
            int semi = p_data.IndexOf(';');
            if (semi >= 0) {
                string[] values = p_data.Substring(semi + 1).Split(',');
                // The range is the first value times 100, compared against eye distance.
                m_range = Libc.Atoi(values[0]) * 100;
                if (values.Length > 1) {
                    name = values[1];
                }
                // m_range and m_enabled are set only when the data holds ';'; otherwise their
                // previous values stay.
                m_enabled = values.Length > 2 && Libc.Atoi(values[2]) != 0;
            }
            // The sound is looked up once here and reused for every sample this task creates.
            m_id = sounds.FindSound(name);
            return getObject != null;
        }
        case 1: {
            if (getObject == null || !m_enabled) {
                Stop();
                return false;
            }
            Transform obj = getObject();
            if (obj == null) {
                Stop();
                return false;
            }
            Update(obj);
            return true;
        }
        // Event 2 destroys this task's live sample and frees its slot.
        case 2:
            Stop();
            return true;
        default:
            return true;
        }
    }

    void Update(Transform p_obj) {
        bool create = false;
        if (m_skip) {
            m_skip = false;
            return;
        }
        float distance = Host.Anim.EyeDistance(p_obj);
        if (m_range < distance) {
            Stop();
            return;
        }
        // A new sample takes the first free or dead slot; with none free this tick plays nothing.
        if (m_slot == -1 || m_source == null || !m_source.IsAlive) {
            m_slot = -1;
            for (int i = 0; i < Slots; i++) {
                if (s_slots[i] == null || !s_slots[i].IsAlive) {
                    m_slot = i;
                    break;
                }
            }
            if (m_slot == -1) {
                return;
            }
            m_source = sounds.CreateSample(p_obj, m_id, m_range);
            if (m_source == null) {
                m_slot = -1;
                return;
            }
            s_slots[m_slot] = m_source;
            // Play learns that the sample is new only on the tick it was created; later ticks pass
            // false.
            create = true;
        }
        // A sample within range but at zero volume is stopped too, which frees its slot for
        // another task.
        if (Host.Anim.GetDistanceVolume((int)distance) <= 0) {
            Stop();
            return;
        }
        m_source.Play(create);
    }

    /// <summary>
    /// Frees the slot only when its sample is still alive; otherwise the reference is just dropped.
    /// </summary>
    void Stop() {
        // A dead sample's table entry is left in place, because the slot search already treats
        // dead samples as free.
        if (m_source == null || !m_source.IsAlive) {
            m_slot = -1;
            return;
        }
        m_source.Destroy();
        s_slots[m_slot] = null;
        m_slot = -1;
        m_source = null;
    }
}
}
