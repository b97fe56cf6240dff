/*
 * Turns a brightness level from 1 to 10 into a post-exposure value and keeps one lazily created
 * volume profile that carries it. Apply builds and registers the profile on first use, then
 * overrides its exposure and commits; End unregisters and destroys the profile, so a later Apply
 * starts over.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// Gamma -> exposure, applied as an HDRP ColorAdjustments override on a shared volume.
public static class I76Brightness
{
    // Gamma 1 gives ev 0; a higher gamma brightens and a lower one darkens.
    private const float DisplayGamma = 2.2f;
    private static readonly float[] Gammas = { 0.8f, 0.9f, 1f, 1.2f, 1.4f, 1.6f, 1.8f, 2f, 2.2f, 2.5f };

    private static VolumeProfile profile;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        profile = null;
    }

    /// <summary>
    /// Levels index Gammas from 1; zero, negatives and anything past ten fall back to level 3.
    /// Level 10 gives 2.2 × (1 − 1/2.5) = 1.32 ev, and level 1 gives 2.2 × (1 − 1.25) = −0.55.
    /// </summary>
    public static float Ev(int p_level)
    {
        if (p_level <= 0 || p_level > Gammas.Length)
        {
            p_level = 3;
        }
        return DisplayGamma * (1f - 1f / Gammas[p_level - 1]);
    }

    public static void Apply(int p_level)
    {
        if (profile == null)
        {
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "I76 brightness";
            SharedVolume.Add(profile, 1000f, true);
        }
        ColorAdjustments colorAdjustments;
        if (!profile.TryGet(out colorAdjustments))
        {
            colorAdjustments = profile.Add<ColorAdjustments>(false);
        }
        colorAdjustments.postExposure.Override(Ev(p_level));
        SharedVolume.Commit(profile);
    }

    public static void End()
    {
        if (profile == null)
        {
            return;
        }
        SharedVolume.Remove(profile);
        SharedVolume.Destroy(profile);
        profile = null;
    }
}
