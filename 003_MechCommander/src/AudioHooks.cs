/*
 * Answers Demech2's IAudioHost requests by forwarding each one to the audio classes this layer
 * already has: cockpit and world samples, the four volume channels, mission music, SOUND.CFG-style
 * files, per-sound limits and speech clips. Volume reads and writes share one channel numbering.
 * Config files are read from the sim folder before the general search, but are written only to the
 * sim folder. Clips go back to the caller as plain objects through Real.
 */
using Demech2;
using UnityEngine;

/// <summary>
/// The game's demands on its audio, answered through the classes this layer already carries.
/// Demech2 asks through IAudioHost for cockpit samples, the world mixer, the music, and SOUND.CFG.
/// </summary>
internal sealed class AudioHooks : IAudioHost
{
    public void PlayCockpitSample(int p_id, int p_volume, float p_master, int p_pan, int p_flags)
    {
        CockpitSamples.Play(p_id, p_volume, p_master, p_pan, p_flags);
    }

    public void PlayWorldSample(int p_sound, float p_volume, Vector3 p_at, bool p_ignorePause, bool p_explosion)
    {
        WorldSounds.Play(p_sound, p_volume, p_at, p_ignorePause, p_explosion);
    }

    public Vector3 EyeUnits => WorldSounds.EyeUnits;

    // The two volume paths: the live values and the saved copy.
    public float Volume(int p_channel) => Of(AudioConfig.Live, p_channel);
    public float SavedVolume(int p_channel) => Of(AudioConfig.Saved, p_channel);

    /// <summary>
    /// Channel 0 is effects, 1 is cockpit and 2 is redbook. Any other value, negative or above 2,
    /// falls to midi, so channel 7 reads the midi level.
    /// </summary>
    static float Of(AudioConfig.Settings p_settings, int p_channel)
    {
        switch (p_channel)
        {
            case 0: return p_settings.effects;
            case 1: return p_settings.cockpit;
            case 2: return p_settings.redbook;
            default: return p_settings.midi;
        }
    }

    public void SetVolume(int p_channel, float p_volume)
    {
        AudioConfig.Settings settings = AudioConfig.Live;
        // This uses the same numbering as Of, so an out-of-range channel writes the midi level.
        switch (p_channel)
        {
            case 0: settings.effects = p_volume; break;
            case 1: settings.cockpit = p_volume; break;
            case 2: settings.redbook = p_volume; break;
            default: settings.midi = p_volume; break;
        }
    }

    public void SaveVolumes() => AudioConfig.Save();

    public void MusicStart() => MissionMusic.Start();
    public void MusicPause() => MissionMusic.Pause();
    public void MusicResume() => MissionMusic.Resume();
    public void MusicStop() => MissionMusic.Stop();

    public byte[] ReadSoundConfigFile(string p_name)
    {
        string[] candidates =
        {
            GameFiles.SimFile(p_name),
            GameFiles.Locate(p_name),
        };
        // The sim-folder path is tried first. An IO or access error on one candidate only moves on
        // to the next, and null comes back when neither file exists or can be read.
        foreach (string path in candidates)
        {
            try
            {
                if (GameFs.FileExists(path))
                {
                    return GameFs.ReadAllBytes(path);
                }
            }
            catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
            {
            }
        }
        return null;
    }

    public void WriteSoundConfigFile(string p_name, byte[] p_data)
    {
        try
        {
            System.IO.File.WriteAllBytes(GameFiles.SimFile(p_name), p_data);
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
        {
            // A failed write is logged and swallowed, so the caller gets no sign that the file was
            // not saved.
            Debug.LogWarning("SoundConfig: " + p_name + " not written: " + e.Message);
        }
    }

    // The PRJ's own priority and max_count per sound.
    public int SoundPriority(int p_id) => SoundLimits.Priority(p_id);

    public int SoundMaxCount(int p_id) => SoundLimits.MaxCount(p_id);

    public object SpeechClip(int p_id) => Real(WorldSounds.Clip(p_id));

    static object Real(AudioClip p_clip)
    {
        // Unity's overloaded null test also catches a destroyed clip, which as a bare object would
        // not compare equal to null.
        return p_clip != null ? p_clip : null;
    }

    // The audio itself comes first: the mission's .SFL from the sound mods, and failing that
    // the loose .SFL file.
    public object MissionLineClip(string p_name)
    {
        // IO, access or argument errors from either of the first two sources are swallowed, and
        // the lookup then drops to the PRJ record below.
        try
        {
            AudioClip cd = SoundMods.Prj(p_name + ".SFL");
            if (cd != null)
            {
                return cd;
            }
            string path = GameFiles.Locate(System.IO.Path.Combine("keating", p_name + ".sfl"));
            if (GameFs.FileExists(path))
            {
                return Real(MWImporter.MWSFLFile.ClipFromSampleData(GameFs.ReadAllBytes(path), p_name));
            }
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException || e is System.ArgumentException)
        {
        }

        // The type-11 record of that name.
        int id = PrjCache.FindResourceIdByName(MWImporter.MWArchive.Instance.Prj, 11, p_name);
        // A non-positive id means no record of that name. A record whose load returns null still
        // yields null through the null-conditional.
        if (id <= 0)
        {
            return null;
        }
        return Real(MWImporter.MWArchive.Instance.Load<MWImporter.MWSFLFile>("SNDS", id)?.audioClip);
    }

    /// <summary>
    /// A null clip casts to null, but any other object that is not an AudioClip throws
    /// InvalidCastException.
    /// </summary>
    public ISpeechVoice PlayVoice(object p_clip, float p_volume)
    {
        // A 2D source on the voice channel.
        return CockpitBus.Play((AudioClip)p_clip, p_volume, 0f, true);
    }

    public void AttachSpeechLane(MissionSpeech p_lane, string p_name)
    {
        MissionVoices.Attach(p_lane, p_name);
    }
}
