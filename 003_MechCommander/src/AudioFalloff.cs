/*
 * Builds custom 3D rolloff curves and applies them to audio sources, caching one curve per clamped
 * range. Each curve has 65 keys over the 0..1 distance axis, which Unity scales by maxDistance,
 * and its tangents are then smoothed.
 */
using System.Collections.Generic;
using UnityEngine;

// Custom 3D rolloff curves for one-shot sounds: full volume inside NearRange world units, then
// a falloff that reaches silence at the given range.
public static class AudioFalloff
{
    public const float SilentRange = 500f;
    private const float NearRange = 10f;
    private const int Samples = 64;

    private static readonly Dictionary<float, AnimationCurve> s_curves = new Dictionary<float, AnimationCurve>();
    private static readonly AnimationCurve s_classic = ClassicCurve();

    public static void Apply(AudioSource source, float range = SilentRange)
    {
        // The range is clamped to 1..500 before it is used as the cache key, so ranges outside
        // that span share the end curves.
        float r = Mathf.Clamp(range, 1f, SilentRange);
        if (!s_curves.TryGetValue(r, out AnimationCurve curve)) s_curves[r] = curve = Curve(r);

        source.spatialBlend = 1f;                // 3D
        source.spread = 0f;
        source.minDistance = 1f;                 // full volume inside 1 unit
        source.maxDistance = r;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
    }

    public static void ApplyClassic(AudioSource source)
    {
        source.spatialBlend = 1f;
        source.spread = 0f;
        source.minDistance = 1f;
        source.maxDistance = SilentRange;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, s_classic);
    }

    private static AnimationCurve ClassicCurve()
    {
        var keys = new Keyframe[Samples + 1];
        for (int i = 0; i <= Samples; i++)
        {
            float x = (float)i / Samples;                // normalised distance
            // Plain 1 − x² over evenly spaced keys with no near-range cap, built once and shared
            // by every caller.
            keys[i] = new Keyframe(x, 1f - x * x);
        }
        var c = new AnimationCurve(keys);
        for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0f);
        return c;
    }

    private static AnimationCurve Curve(float p_range)
    {
        var keys = new Keyframe[Samples + 1];
        for (int i = 0; i <= Samples; i++)
        {
            float x = (float)i / Samples;
            float xs = x * x;                            // normalised distance
            float d = xs * p_range;                      // world distance
            // Keys sit at x squared, crowding them near the source, and beyond NearRange the gain
            // is scaled by NearRange over distance. For example, with range 500 and i = 32: xs =
            // 0.25, d = 125, cap = 0.08, and gain = 0.08 × (1 − 0.0625) = 0.075.
            float cap = d <= NearRange ? 1f : NearRange / d;
            keys[i] = new Keyframe(xs, cap * (1f - xs * xs));
        }

        var c = new AnimationCurve(keys);
        for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0f);
        return c;
    }
}
