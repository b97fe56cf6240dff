/*
 * Gives one vehicle an engine loop and, for the player's vehicle alone, a set of tire and surface
 * loops. Add attaches the component and runs Init, which loads the engine clip through Clip and
 * starts it. Step is then called from outside each sim step: it repitches or stops the engine,
 * then has Surface and Play mark every loop they want in the asked set. Afterwards Step stops each
 * playing loop left unmarked, so a loop keeps sounding only while it is asked for on every step.
 * Clips are looked up in the dictionary passed to Add before they are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using SoundConfig = Demech2.Audio;

// Per-vehicle engine and surface sound. A revable engine loop is pitched with
// the rpm the sim computed; non-revable ones play at their source rate.
// Surface sounds come from a per-surface table and, apart from skids, stop
// below the rolling speed.
public sealed class I76VehicleSound : MonoBehaviour
{
    /// <summary>
    /// Rate maps rpm linearly onto a target sample rate: IdleRpm gives BaseRate, and IdleRpm plus
    /// RpmSpan gives twice BaseRate.
    /// </summary>
    private const float IdleRpm = 1050f;
    private const float RpmSpan = 4950f;
    private const float BaseRate = 8268.75f;
    /// <summary>
    /// At or below this speed no turn or drive loop is asked for, so only the skid can sound.
    /// </summary>
    private const float RollingSpeed = 7f;

    /// <summary>
    /// Three names per surface code, in the order skid, turn and drive loop, indexed as code times
    /// three. A null drive loop means that surface plays nothing when rolling without the turn
    /// flag.
    /// </summary>
    private static readonly string[] SurfaceSounds = new string[]
    {
        "tskid2.wav", "tturn2.wav", "vcddirt.wav",   // dirt
        "tskid3.wav", "tturn3.wav", "vcdsand.wav",   // sand
        "tskid1.wav", "tturn1.wav", null,            // concrete, no loop
        "tskid2.wav", "tturn2.wav", "vcddirt.wav",   // unknown 3
        "tskid2.wav", "tturn2.wav", "vcddirt.wav",   // unknown 4
        "tskid4.wav", "tturn4.wav", "vcdgrav.wav",   // gravel
        "tskid1.wav", "tturn1.wav", null,            // guard rail
        "tskid2.wav", "tturn2.wav", "vcddirt.wav",   // unknown 7
    };

    private I76VehicleSim sim;
    private bool player;
    private bool fixedRate;
    private AudioSource engine;
    private Dictionary<string, AudioSource> tires;
    private float engineRate;
    private Dictionary<string, AudioClip> clips;
    private I76Resources resources;

    public static I76VehicleSound Add(I76VehicleBody p_body, bool p_player,
        I76Resources p_resources, Dictionary<string, AudioClip> p_clips)
    {
        // Unity components take no constructor arguments, so Init must run right after
        // AddComponent and before any Step.
        I76VehicleSound sound = p_body.gameObject.AddComponent<I76VehicleSound>();
        sound.Init(p_body.Sim, p_player, p_resources, p_clips);

        return sound;
    }

    private void Init(I76VehicleSim p_sim, bool p_player,
        I76Resources p_resources, Dictionary<string, AudioClip> p_clips)
    {
        sim = p_sim;
        player = p_player;
        resources = p_resources;
        clips = p_clips;

        I76EngSnd snd = sim.Setup.EngineSound;
        // With no engine sound entry, or a non-revable one, Rate never touches pitch, so the loop
        // plays at its own rate.
        fixedRate = snd == null || !snd.Revable;

        AudioClip loop = Clip(snd != null ? snd.Loop : null);
        engine = NewSource(1f);
        if (loop != null)
        {
            engine.clip = loop;
            engine.loop = true;
            // The clip's own sample rate is the divisor in Rate. With no loop it stays zero, and
            // Rate returns early.
            engineRate = loop.frequency;
            // Pitch is set before Play so the first audible frame already matches the sim's rpm.
            Rate();
            engine.Play();
        }

        // Only the player's vehicle gets surface loops. A null tires dictionary makes Step skip
        // them entirely.
        if (player)
        {
            tires = new Dictionary<string, AudioSource>();
        }
    }

    // The player's sources are flat; others fall off with distance.
    private AudioSource NewSource(float p_volume)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.volume = p_volume * SoundConfig.EffectsScale;
        source.dopplerLevel = 0f;
        if (player)
        {
            source.spatialBlend = 0f;
        }
        else
        {
            I76Effects.Falloff(source, false);
        }

        return source;
    }

    private AudioClip Clip(string p_name)
    {
        if (p_name == null)
        {
            return null;
        }

        AudioClip cached;
        // Names that failed to load are stored as null too, so the warning is logged once per name
        // and loading is not retried.
        if (clips.TryGetValue(p_name, out cached))
        {
            return cached;
        }

        cached = Load(resources, p_name);
        if (cached == null)
        {
            Debug.LogWarning("I76VehicleSound: " + p_name + " not found");
        }

        clips[p_name] = cached;

        return cached;
    }

    /// <summary>
    /// Tries a mod replacement first, then the named wave resource, then a .gpw file with the same
    /// base name.
    /// </summary>
    public static AudioClip Load(I76Resources p_resources, string p_name)
    {
        AudioClip mod = SoundMods.I76(p_name);
        if (mod != null)
        {
            return mod;
        }

        if (p_resources.Exists(p_name))
        {
            return RiffWave.ToClip(p_resources.Read(p_name), p_name);
        }

        // Fallback: a .gpw file holding a RIFF wave within its first bytes.
        string gpw = Path.ChangeExtension(p_name, ".gpw");
        byte[] data = p_resources.Exists(gpw) ? p_resources.Read(gpw) : null;
        if (data == null)
        {
            return null;
        }

        // Only start offsets 0 to 63 are searched for the RIFF tag. The bytes from that tag to the
        // end are handed to the wave parser.
        for (int i = 0; i + 4 <= data.Length && i < 64; i++)
        {
            if (data[i] == 'R' && data[i + 1] == 'I' && data[i + 2] == 'F' && data[i + 3] == 'F')
            {
                byte[] slice = new byte[data.Length - i];
                Array.Copy(data, i, slice, 0, slice.Length);

                return RiffWave.ToClip(slice, p_name);
            }
        }

        return null;
    }

    private void Rate()
    {
        if (engineRate <= 0 || fixedRate)
        {
            return;
        }

        // Example: rpm 3525 gives (3525 - 1050) / 4950 = 0.5, so the target is 1.5 × 8268.75 =
        // 12403.125. With a 22050 Hz clip, pitch is about 0.5625.
        engine.pitch = ((sim.Engine.Rpm - IdleRpm) / RpmSpan * BaseRate + BaseRate)
            / engineRate;
    }

    /// <summary>
    /// Holds the names asked for during the current Step. It is cleared at the start of Step and
    /// read by the stop loop at the end.
    /// </summary>
    private readonly HashSet<string> asked = new HashSet<string>();

    public void Step()
    {
        if (engine.clip != null && engine.isPlaying)
        {
            // Once flag bit 32 stops the engine, isPlaying is false, so Step neither repitches nor
            // restarts it.
            if ((sim.Flags & 32u) != 0u)
            {
                engine.Stop();
            }
            else
            {
                Rate();
            }
        }

        if (tires != null)
        {
            asked.Clear();
            // Surface must fill asked before the stop loop runs. In the reverse order, every loop
            // would stop on every step.
            Surface();

            // Loops not asked for in this step stop.
            foreach (KeyValuePair<string, AudioSource> pair in tires)
            {
                if (pair.Value != null && pair.Value.isPlaying && !asked.Contains(pair.Key))
                {
                    pair.Value.Stop();
                }
            }
        }
    }

    // Skid while turning; otherwise, above rolling speed, the turn loop when
    // flagged, else the surface's drive loop.
    private void Surface()
    {
        uint flags = sim.Flags;
        // With flag bit 4 set nothing is asked for, so Step stops every tire loop on this step.
        if ((flags & 4u) != 0u)
        {
            return;
        }

        // Only the low three bits pick a row. For example, surface 5 gives at = 15, which reads
        // tskid4, tturn4 and vcdgrav.wav.
        int at = (sim.Surface & 7) * 3;
        bool drifting = (flags & 2u) != 0u
            && SurfaceSounds[at] != null;
        if (drifting)
        {
            Play(SurfaceSounds[at]);
        }

        // A skid suppresses the turn and drive loops even above rolling speed, so Step stops those
        // loops.
        if (sim.Speed <= RollingSpeed || drifting)
        {
            return;
        }

        // Flag bit 8192 picks the turn loop; otherwise the drive loop is used. A null drive loop,
        // as in the concrete and guard rail rows, makes Play return without asking for anything.
        string drive = (flags & 8192u) != 0u
            ? SurfaceSounds[at + 1] : null;
        Play(drive ?? SurfaceSounds[at + 2]);
    }

    private void Play(string p_name)
    {
        if (p_name == null)
        {
            return;
        }

        AudioSource source;
        // Each clip name gets one source, created on its first request. Surfaces that share a name
        // also share its source.
        if (!tires.TryGetValue(p_name, out source))
        {
            AudioClip clip = Clip(p_name);
            // A missing clip is stored as a null source, so later requests skip both loading and
            // creation.
            source = clip != null ? NewSource(1f) : null;
            if (source != null)
            {
                source.clip = clip;
                source.loop = true;
            }

            tires[p_name] = source;
        }

        asked.Add(p_name);

        if (source != null && !source.isPlaying)
        {
            source.Play();
        }
    }
}
