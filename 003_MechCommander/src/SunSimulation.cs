using UnityEngine;

/// <summary>
/// The sun's course through a simulated day. The day runs through the world's four lighting
/// phases: dawn from 05:00, day from 07:00, dusk from 17:00, night from 19:00.
/// </summary>
public static class SunSimulation
{
    private const int Day = 86400;
    private static readonly int[] s_starts = { 5 * 3600, 7 * 3600, 17 * 3600, 19 * 3600 };

    /// <summary>The latitude the sun is seen from, in degrees.</summary>
    private const float Latitude = 40f;

    /// <summary>The second of the day a phase 0-3 starts.</summary>
    public static int PhaseStart(int p_phase)
    {
        return s_starts[Mathf.Clamp(p_phase, 0, 3)];
    }

    /// <summary>
    /// The second of the day of a world's clock that is not a phase. The unit isn't recorded in
    /// the world files; it is taken as seconds since midnight, wrapped into one day.
    /// </summary>
    public static int Seconds(int p_now)
    {
        return (p_now % Day + Day) % Day;
    }

    /// <summary>
    /// The two phases whose light mixes at p_timeOfDay seconds, and how far the mix has gone
    /// toward the second. Each phase's light is at its fullest in the middle of the phase and
    /// passes to the next toward the next one's middle.
    /// </summary>
    public static void Blend(float p_timeOfDay, out int p_from, out int p_to, out float p_blend)
    {
        float t = (p_timeOfDay % Day + Day) % Day;
        // The phase whose middle came last; night's middle is midnight, so one always has.
        p_from = 3;
        float fromMiddle = -1f;
        for (int phase = 0; phase < 4; phase++)
            if (Middle(phase) <= t && Middle(phase) > fromMiddle)
            {
                p_from = phase;
                fromMiddle = Middle(phase);
            }
        p_to = (p_from + 1) % 4;
        float toMiddle = Middle(p_to);
        if (toMiddle <= fromMiddle)
            toMiddle += Day;
        p_blend = Mathf.Clamp01((t - fromMiddle) / (toMiddle - fromMiddle));
    }

    /// <summary>The middle of a phase, in seconds of the day.</summary>
    private static float Middle(int p_phase)
    {
        int start = s_starts[p_phase];
        int end = p_phase < 3 ? s_starts[p_phase + 1] : s_starts[0] + Day;
        return ((start + end) / 2f) % Day;
    }

    /// <summary>
    /// Toward the sun at p_timeOfDay seconds on day p_day of the year, with the noon sun standing
    /// in p_heading's direction (flat, unit length); below the horizon at night.
    /// </summary>
    public static Vector3 ToSun(float p_timeOfDay, int p_day, Vector3 p_heading)
    {
        float declination = -23.44f * Mathf.Deg2Rad * Mathf.Cos(2f * Mathf.PI * (p_day + 10) / 365f);
        float hour = (p_timeOfDay / 3600f - 12f) * 15f * Mathf.Deg2Rad;
        float latitude = Latitude * Mathf.Deg2Rad;
        float east = -Mathf.Cos(declination) * Mathf.Sin(hour);
        float up = Mathf.Sin(latitude) * Mathf.Sin(declination) + Mathf.Cos(latitude) * Mathf.Cos(declination) * Mathf.Cos(hour);
        // Toward the noon sun, which stands away from the pole.
        float noonward = Mathf.Sin(latitude) * Mathf.Cos(declination) * Mathf.Cos(hour) - Mathf.Cos(latitude) * Mathf.Sin(declination);
        // Facing the noon sun, east is on the left.
        Vector3 eastward = -Vector3.Cross(Vector3.up, p_heading);
        return (p_heading * noonward + eastward * east + Vector3.up * up).normalized;
    }
}
