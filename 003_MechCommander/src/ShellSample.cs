using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A sound of the shell (a click, a voice, an ambience) from a database item, playing from an
/// AudioSource of its own on the host object. Volumes run 0..127 and are scaled by the UI volume
/// of the audio settings.
/// </summary>
public sealed class ShellSample : IDisposable
{
    /// <summary>Every sample not yet disposed, for ApplyUiVolume.</summary>
    static readonly List<ShellSample> live = new List<ShellSample>();

    readonly AudioSource source;
    readonly AudioClip clip;
    int volume = 127;
    bool playing;
    float startedAt;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { live.Clear(); }

    public ShellSample(GameObject host, MW2Database db, int item, string name)
        : this(host, db?.GetItem(item), name, SoundMods.Item(db, item)) { }

    /// <summary>The sound's data (RIFF or bare 8-bit samples), unless a mod replaces it.</summary>
    public ShellSample(GameObject host, byte[] data, string name, AudioClip modOverride)
    {
        clip = modOverride != null ? modOverride : data != null ? MWImporter.MWSFLFile.ClipFromSampleData(data, name) : null;
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.clip = clip;
        live.Add(this);
        ApplyVolume();
    }

    /// <summary>Started and not yet stopped, nor run to its end unless looping.</summary>
    public bool IsPlaying => playing && clip != null && (source.loop || Time.unscaledTime - startedAt < clip.length);

    public void Start()
    {
        if (clip == null) return;
        source.Play();
        playing = true;
        startedAt = Time.unscaledTime;
    }

    public void Stop()
    {
        playing = false;
        if (source != null) source.Stop();
    }

    public void EnableLoop() { source.loop = true; }

    public void SetVolume(int volume)
    {
        this.volume = volume;
        ApplyVolume();
    }

    void ApplyVolume()
    {
        if (source != null) source.volume = Mathf.Clamp01(volume / 127f) * AudioConfig.Live.ui;
    }

    /// <summary>Applies the UI volume of the audio settings to every sample.</summary>
    public static void ApplyUiVolume()
    {
        foreach (var sample in live) sample.ApplyVolume();
    }

    public void Dispose()
    {
        Stop();
        live.Remove(this);
        if (source != null) UnityEngine.Object.Destroy(source);
        if (clip != null) UnityEngine.Object.Destroy(clip);
    }
}
