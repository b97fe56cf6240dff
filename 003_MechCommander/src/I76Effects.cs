/*
 * Loads effect definitions from resource chunks once per name, builds their models at a point, and
 * advances each spawned effect on the mission clock in 0.1 s frames until LateUpdate removes it.
 * Spawn also plays an optional one-shot sound and reports area damage through AreaDamage before
 * the model is built. Held looping sounds follow a per-frame protocol: callers invoke Hold each
 * frame they want a sound, and EndFrame, called after them, stops every held sound not asked for
 * since the last EndFrame. Init must run first, as loading, spawning and sound paths use the
 * world, resources and parent it stores.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An .xdf effect played one time where it happens.
/// </summary>
public sealed class I76Effects : MonoBehaviour
{
    /// <summary>
    /// Parsed effect data shared by every spawn of the same name; Load only creates one when it
    /// found both parts and a positive frame count.
    /// </summary>
    private sealed class Def
    {
        public List<I76Part> Parts;
        public int Frames;
        public int Damage;
        public float Radius;
    }

    /// <summary>
    /// One spawned effect; Textures keeps each animated renderer slot with its first material, so
    /// every frame is looked up from that one and not from the last swapped material.
    /// </summary>
    private sealed class Live
    {
        public GameObject Object;
        public readonly List<(Renderer Shown, int Slot, Material Make)> Textures = new List<(Renderer, int, Material)>();
        public float Start;
        public int Frames;
        /// <summary>
        /// Starts at -1 so the first LateUpdate pass always applies frame 0.
        /// </summary>
        public int Shown = -1;
        /// <summary>
        /// True when Spawn got an aim; Face then leaves the rotation alone.
        /// </summary>
        public bool Fixed;
    }

    /// <summary>
    /// Seconds per animation frame: an effect with 5 frames is removed once 0.5 s of mission clock
    /// has passed.
    /// </summary>
    private const float FrameTime = 0.1f;

    // Called with the point, the radius, the damage and the owner when an effect damages.
    public Action<Vector3, float, int, I76Combat> AreaDamage;

    /// <summary>
    /// Also holds null for names that failed to load, so a bad name is read once and Spawn then
    /// always returns false for it.
    /// </summary>
    private readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by Play and Hold; a clip that failed to load is cached as null too and never retried.
    /// </summary>
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Live> live = new List<Live>();

    private I76WorldBuilder world;
    private I76Resources resources;
    private Transform parent;
    private AudioSource source;

    public void Init(I76WorldBuilder p_world, I76Resources p_resources, Transform p_parent)
    {
        world = p_world;
        resources = p_resources;
        parent = p_parent;
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
    }

    /// <summary>
    /// A name that is neither empty nor "null".
    /// </summary>
    private static bool Named(string p_name)
    {
        return !String.IsNullOrEmpty(p_name) && !p_name.Equals("null", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An effect's frame count, damage, radius and parts, read once per name.
    /// </summary>
    private Def Load(string p_name)
    {
        Def hit;
        if (defs.TryGetValue(p_name, out hit))
        {
            return hit;
        }
        Def made = null;
        byte[] data = resources.Read(p_name);
        int frames = 0;
        int damage = 0;
        float radius = 0;
        List<I76Part> parts = new List<I76Part>();
        foreach ((string Name, int At, int Len) in I76Catalog.Chunks(data))
        {
            // The longer XDFC form also carries damage, stored as a float and truncated to int,
            // and the radius; a shorter one of at least 12 bytes gives only the frame count.
            if (Name == "XDFC" && Len >= 44)
            {
                frames = BitConverter.ToInt32(data, At);
                damage = (int)BitConverter.ToSingle(data, At + 28);
                radius = BitConverter.ToSingle(data, At + 32);
            }
            else if (Name == "XDFC" && Len >= 12)
            {
                frames = BitConverter.ToInt32(data, At);
            }
            else if (Name == "XGEO" && Len >= 12)
            {
                int count = BitConverter.ToInt32(data, At);
                // Parts are 100 bytes each after the 4-byte count, and the loop stops at the count
                // or when the next part would pass Len - 8: with Len 308 and count 3, k = 0 and 1
                // fit (104 and 204 ≤ 300) but k = 2 needs 304, so two parts are read.
                for (int k = 0; k < count && At + 4 + (k + 1) * 100 <= At + Len - 8; k++)
                {
                    parts.Add(I76Part.Read(data, At + 4 + k * 100));
                }
            }
        }
        // An effect needs geometry and at least one frame; otherwise null is cached below.
        if (parts.Count > 0 && frames > 0)
        {
            made = new Def { Parts = parts, Frames = frames, Damage = damage, Radius = radius };
        }
        defs[p_name] = made;
        return made;
    }

    /// <summary>
    /// Spawns the .xdf's effect at a point and plays the .wav named beside it.
    /// p_aim fixes the effect's direction; without it the effect is turned to the camera.
    /// </summary>
    public bool Spawn(string p_xdf, Vector3 p_at, string p_wav = null, Quaternion? p_aim = null, Transform p_follow = null, I76Combat p_owner = null,
        float p_light = 20f, bool p_drawn = true)
    {
        if (!Named(p_xdf))
        {
            return false;
        }
        Def def = Load(p_xdf);
        if (def == null)
        {
            return false;
        }
        // Sound and damage happen before the model is built, so they still occur when BuildModel
        // returns null and Spawn returns false.
        if (Named(p_wav))
        {
            Play(p_wav, p_at);
        }
        // Zero damage, the value left when the XDFC chunk is short, skips the callback.
        if (def.Damage != 0)
        {
            AreaDamage?.Invoke(p_at, def.Radius, def.Damage, p_owner);
        }
        GameObject made = world.BuildModel(def.Parts, p_xdf);
        if (made == null)
        {
            return false;
        }
        // Parented without keeping world position, then placed by world position, so a followed
        // effect starts at p_at and afterwards moves with p_follow.
        made.transform.SetParent(p_follow != null ? p_follow : parent, false);
        made.transform.position = I76Origin.ToScene(p_at);
        Live effect = new Live
        {
            Object = made,
            Start = I76SimClock.MissionClock,
            Frames = def.Frames,
            Fixed = p_aim.HasValue
        };
        if (p_aim.HasValue)
        {
            made.transform.rotation = p_aim.Value;
        }
        // With p_drawn false the renderers are hidden but the effect still animates and times out.
        foreach (Renderer shown in made.GetComponentsInChildren<Renderer>())
        {
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shown.enabled = p_drawn;
            Material[] mats = shown.sharedMaterials;
            for (int s = 0; s < mats.Length; s++)
            {
                // Only materials with more than one animation name are swapped per frame, and the
                // effect's life is cut to the shortest of these: Frames 10 with a 4-name texture
                // lives 4 frames, 0.4 s.
                if (world.AnimatedInfo(mats[s], out string[] info, out bool fade) && info.Length > 1)
                {
                    effect.Textures.Add((shown, s, mats[s]));
                    effect.Frames = Mathf.Min(effect.Frames, info.Length);
                }
            }
        }
        live.Add(effect);
        I76Lights.Add(made.transform, I76Lights.Effect, p_light);
        // Turned toward the camera right away, so it already faces it before the first LateUpdate.
        Face(effect);
        return true;
    }

    /// <summary>
    /// Keeps a looping sound playing for a key while it is asked for each frame.
    /// </summary>
    public void Hold(object p_key, string p_wav, Transform p_on)
    {
        if (!Named(p_wav))
        {
            return;
        }
        // A new looping source is made on first request or when the old one was destroyed;
        // otherwise the existing one is reused and played again if EndFrame stopped it.
        if (!held.TryGetValue((p_key, p_wav), out Held one) || one.Source == null)
        {
            if (!clips.TryGetValue(p_wav, out AudioClip clip))
            {
                clips[p_wav] = clip = I76VehicleSound.Load(resources, p_wav);
            }
            if (clip == null)
            {
                return;
            }
            GameObject made = new GameObject("Held sound " + p_wav);
            // Without a transform the sound sits on this object and is non-positional.
            made.transform.SetParent(p_on != null ? p_on : transform, false);
            AudioSource sound = made.AddComponent<AudioSource>();
            sound.clip = clip;
            sound.loop = true;
            sound.playOnAwake = false;
            if (p_on != null)
            {
                Falloff(sound);
            }
            else
            {
                sound.spatialBlend = 0;
            }
            held[(p_key, p_wav)] = one = new Held { Source = sound };
        }
        // Marks the sound as wanted this frame; EndFrame clears the mark.
        one.Asked = true;
        if (!one.Source.isPlaying)
        {
            one.Source.Play();
        }
    }

    /// <summary>
    /// A 3D sound heard fully within 10 metres, or 100 when far, and fading out
    /// to 400, with no doppler.
    /// </summary>
    public static void Falloff(AudioSource p_source, bool p_far = false)
    {
        p_source.spatialBlend = 1;
        p_source.rolloffMode = AudioRolloffMode.Logarithmic;
        p_source.minDistance = p_far ? FarMin : NearMin;
        p_source.maxDistance = MaxDistance;
        p_source.dopplerLevel = 0;
    }

    public const float NearMin = 10f;
    public const float FarMin = 100f;
    public const float MaxDistance = 400f;

    /// <summary>
    /// Plays a .wav once at a point.
    /// </summary>
    public void Play(string p_wav, Vector3 p_at, bool p_far = false)
    {
        if (!Named(p_wav))
        {
            return;
        }
        if (!clips.TryGetValue(p_wav, out AudioClip clip))
        {
            clips[p_wav] = clip = I76VehicleSound.Load(resources, p_wav);
        }
        if (clip == null)
        {
            return;
        }
        GameObject made = new GameObject("Effect sound " + p_wav);
        made.transform.SetParent(parent, false);
        made.transform.position = I76Origin.ToScene(p_at);
        AudioSource sound = made.AddComponent<AudioSource>();
        sound.clip = clip;
        sound.playOnAwake = false;
        Falloff(sound, p_far);
        // The clip length plus one FrameTime is passed as the duration.
        SoundWavefront.Launch(sound, made.transform.position, clip.length + I76Effects.FrameTime, parent);
    }

    /// <summary>
    /// Stops the held sounds that were not asked for this frame.
    /// </summary>
    public void EndFrame()
    {
        // Keys of held sounds whose source was destroyed are gathered and removed after the loop,
        // since the dictionary can't change while being enumerated.
        List<(object, string)> dead = null;
        foreach (KeyValuePair<(object, string), Held> one in held)
        {
            Held have = one.Value;
            if (have.Source == null)
            {
                (dead ?? (dead = new List<(object, string)>())).Add(one.Key);
                continue;
            }
            // A sound not asked for since the last EndFrame is stopped but kept, so a later Hold
            // restarts it without making a new object.
            if (!have.Asked && have.Source.isPlaying)
            {
                have.Source.Stop();
            }
            have.Asked = false;
        }
        if (dead != null)
        {
            foreach ((object, string) goes in dead)
            {
                held.Remove(goes);
            }
        }
    }

    /// <summary>
    /// Keyed by caller key and wave name together, so one key can hold several sounds.
    /// </summary>
    private readonly Dictionary<(object Key, string Wav), Held> held = new Dictionary<(object, string), Held>();

    private sealed class Held
    {
        public AudioSource Source;
        public bool Asked;
    }

    /// <summary>
    /// Turns an unaimed effect about the vertical axis only, toward the camera: the height
    /// difference is zeroed, and a camera almost straight above or below is skipped since
    /// LookRotation needs a nonzero direction.
    /// </summary>
    private static void Face(Live p_effect)
    {
        Camera camera = Camera.main;
        if (camera == null || p_effect.Object == null || p_effect.Fixed)
        {
            return;
        }
        Vector3 toward = camera.transform.position - p_effect.Object.transform.position;
        toward.y = 0;
        if (toward.sqrMagnitude > 1e-6f)
        {
            p_effect.Object.transform.rotation = Quaternion.LookRotation(toward);
        }
    }

    private void LateUpdate()
    {
        float now = I76SimClock.MissionClock;
        // Walks backward so RemoveAt does not skip the next effect.
        for (int k = live.Count - 1; k >= 0; k--)
        {
            Live effect = live[k];
            // Frame index from elapsed mission time: 0.37 s gives frame 3.
            int frame = Mathf.FloorToInt((now - effect.Start) / FrameTime);
            // Effects whose object was destroyed elsewhere are dropped too.
            if (effect.Object == null || frame >= effect.Frames)
            {
                if (effect.Object != null)
                {
                    Destroy(effect.Object);
                }
                live.RemoveAt(k);
                continue;
            }
            Face(effect);
            // Materials are only swapped when the frame index changes.
            if (frame == effect.Shown)
            {
                continue;
            }
            effect.Shown = frame;
            foreach ((Renderer shown, int slot, Material make) in effect.Textures)
            {
                if (shown == null)
                {
                    continue;
                }
                // A null frame keeps whatever material the slot has.
                Material swapped = world.TextureFrame(make, frame);
                if (swapped == null)
                {
                    continue;
                }
                // sharedMaterials returns a copy, so the changed array must be assigned back.
                Material[] mats = shown.sharedMaterials;
                mats[slot] = swapped;
                shown.sharedMaterials = mats;
            }
        }
    }
}
