using Demech2;
using MWImporter;
using UnityEngine;
using SoundConfig = Demech2.Audio;

/// <summary>
/// The sim's positioned one-shot sounds, placed in the world at their
/// simulated volume.
/// </summary>
public static class WorldSounds
{
    /// <summary>The listener in the sim's own units and coordinates.</summary>
    public static Vector3 EyeUnits
    {
        get { return ToUnits(SoundWavefront.ListenerPosition); }
    }

    /// <summary>
    /// A world position in the sim's units: shape-root space, times 100.
    /// </summary>
    public static Vector3 ToUnits(Vector3 p_world)
    {
        Transform o_root = SimShapeObject.Root;
        // With no shape root, world space is used directly, still scaled by 100.
        return (o_root != null ? o_root.InverseTransformPoint(p_world) : p_world) * 100f;
    }

    /// <summary>Shape space back to the world the engine moves sources in.</summary>
    public static Vector3 ToWorld(Vector3 p_units)
    {
        Transform o_root = SimShapeObject.Root;
        Vector3 o_local = p_units / 100f;
        return o_root != null ? o_root.TransformPoint(o_local) : o_local;
    }

    /// <summary>A .prj sound clip; null on a missing or audioless one.</summary>
    public static AudioClip Clip(int p_sound)
    {
        return Clip(p_sound, null);
    }

    public static AudioClip Clip(int p_sound, MWArchive p_archive)
    {
        // Sound numbers below 1 mean no sound.
        MWSFLFile o_sound = p_sound < 1 ? null
            : (p_archive ?? MWArchive.Instance).Load<MWSFLFile>("SNDS", p_sound);
        // A modded clip for the .prj's entry takes over from the original.
        return o_sound != null
            ? SoundMods.Prj(o_sound.FullName) ?? o_sound.audioClip : null;
    }

    /// <summary>
    /// Plays a one-shot at a position in the sim's units, at the given
    /// volume. It is skipped when the sound's limit is reached.
    /// <paramref name="p_ignorePause"/> keeps it playing through a listener
    /// pause. An explosion uses the classic falloff; others use the
    /// standard falloff out to 500.
    /// </summary>
    public static void Play(int p_sound, float p_volume, Vector3 p_at,
        bool p_ignorePause = false, bool p_explosion = false)
    {
        AudioClip o_clip = Clip(p_sound);
        // Checked before the holder is made, so a sound over its limit creates nothing.
        if (o_clip == null || !SoundLimits.MayStart(p_sound))
        {
            return;
        }
        Vector3 o_world = ToWorld(p_at);
        GameObject o_holder = new GameObject("Effect sound " + p_sound);
        // Registered as soon as the holder exists, so the limit counts this instance.
        SoundLimits.Started(p_sound, o_holder);
        o_holder.transform.position = o_world;
        AudioSource o_source = o_holder.AddComponent<AudioSource>();
        o_source.clip = o_clip;
        o_source.volume = p_volume * SoundConfig.EffectsScale;
        o_source.playOnAwake = false;
        o_source.ignoreListenerPause = p_ignorePause;
        if (p_explosion)
        {
            AudioFalloff.ApplyClassic(o_source);
        }
        else
        {
            AudioFalloff.Apply(o_source, 500f);
        }
        // The extra 0.1 seconds lets the clip finish before the source's time runs out.
        SoundWavefront.Launch(o_source, o_world, o_clip.length + 0.1f);
    }
}
