/*
 * Two adapters connect engine-side interfaces to Unity. SceneAnimation implements IAnimHost by
 * forwarding each call to a static helper (SimObject, TaskObject, SimNodes, Reels, EffectSound)
 * and registers itself in Host.Anim at start-up. AmbientSounds implements IAmbientSoundHost: name
 * lookup goes to the supplied function, and CreateSample hangs a looping AudioSource under the
 * given object and wraps it in a Sample, which the caller then drives through Play, IsAlive and
 * Destroy.
 */
using System;
using Demech2;
using MWImporter;
using UnityEngine;
using SoundConfig = Demech2.Audio;

public sealed class SceneAnimation : IAnimHost
{
    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so Host.Anim is already set when
    /// scene code first calls into it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Install()
    {
        Host.Anim = new SceneAnimation();
    }

    public int MapSoundId(int p_dosId)
    {
        return SoundIds.Of(p_dosId);
    }

    public void MoveObj(Transform p_obj, int p_x, int p_y, int p_z)
    {
        SimObject.MoveObj(p_obj, p_x, p_y, p_z);
    }

    public void RotateObj(Transform p_obj, int p_angleX, int p_angleY, int p_angleZ)
    {
        SimObject.RotateObj(p_obj, p_angleX, p_angleY, p_angleZ);
    }

    /// <summary>
    /// The Fixed variants take long coordinates and go through TaskObject; the int variants above
    /// go through SimObject.
    /// </summary>
    public void SetObjPositionFixed(Transform p_obj, long p_x, long p_y, long p_z)
    {
        TaskObject.SetPosition(p_obj, p_x, p_y, p_z);
    }

    public void MoveObjFixed(Transform p_obj, long p_x, long p_y, long p_z)
    {
        TaskObject.Move(p_obj, p_x, p_y, p_z);
    }

    public void SetObjRotationFixed(Transform p_obj, long p_x, long p_y, long p_z)
    {
        TaskObject.SetRotation(p_obj, p_x, p_y, p_z);
    }

    public void RotateObjFixed(Transform p_obj, long p_x, long p_y, long p_z)
    {
        TaskObject.Rotate(p_obj, p_x, p_y, p_z);
    }

    public void SnapObj(Transform p_obj)
    {
        SimInterpolation.Touch(p_obj, true, false, false);
    }

    public FixVec GetObjPosition(Transform p_obj)
    {
        // Reads the simulated node position, not the Unity Transform.
        return SimNodes.Units(p_obj);
    }

    public int GetObjWorldYaw(Transform p_obj)
    {
        return SimNodes.World(p_obj).Yaw;
    }

    public FixVec GetObjWorldPoint(Transform p_obj, FixVec p_local)
    {
        SimPose n = SimNodes.World(p_obj);
        // Rotates the local offset by the node's world rotation, then adds the world translation;
        // with translation (100,0,0) and no rotation, local (5,0,0) gives (105,0,0).
        return n.Translation + n.Rotate(p_local);
    }

    public Reel GetReel(int p_number)
    {
        return Reels.All[p_number];
    }

    public int AnimBase
    {
        get { return Reels.AnimBase; }
    }

    public int MaxAnimNumber
    {
        get { return Reels.MaxAnimNumber; }

        set { Reels.MaxAnimNumber = value; }
    }

    public float EyeDistance(Transform p_obj)
    {
        // Float distance between WorldSounds.EyeUnits and the object's simulated position, in
        // simulation units.
        return (WorldSounds.EyeUnits - SimNodes.Units(p_obj).ToFloat()).magnitude;
    }

    public int GetDistanceVolume(int p_distance)
    {
        return EffectSound.GetDistanceVolume(p_distance);
    }
}

/// Positioned ambience: a looping sample attached to an object.
public sealed class AmbientSounds : IAmbientSoundHost
{
    private readonly Func<string, int> findSound;
    private readonly MWArchive archive;

    public AmbientSounds(Func<string, int> p_findSound, MWArchive p_archive)
    {
        findSound = p_findSound;
        archive = p_archive;
    }

    public int FindSound(string p_name)
    {
        return findSound(p_name);
    }

    public IAmbientSample CreateSample(Transform p_obj, int p_id, int p_range)
    {
        AudioClip clip = WorldSounds.Clip(p_id, archive);
        // With no clip, no GameObject is made and the caller gets null.
        if (clip == null)
        {
            return null;
        }
        GameObject go = new GameObject("Ambient sound " + p_id);
        // worldPositionStays is false, so the sound sits at the object's origin and moves with it.
        go.transform.SetParent(p_obj, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        // Nothing sounds until Sample.Play is called.
        source.playOnAwake = false;
        // The range is divided by 100, so 5000 becomes 50.
        AudioFalloff.Apply(source, p_range / 100.0f);
        return new Sample(source);
    }

    private sealed class Sample : IAmbientSample
    {
        private readonly AudioSource source;

        public Sample(AudioSource p_source)
        {
            source = p_source;
        }

        public bool IsAlive
        {
            // Unity's overloaded null test, so this turns false once the AudioSource or its parent
            // object has been destroyed.
            get { return source != null; }
        }

        public void Play(bool p_start)
        {
            // Volume and pitch are set again on every Play, so a changed effects scale takes
            // effect on the next call.
            source.volume = SoundConfig.EffectsScale * 0.25f;
            // Pitch is the random rate over the clip's own rate: 11025 for a 22050 Hz clip gives
            // 0.5.
            source.pitch = (float)EffectSound.RandomSampleRate() / source.clip.frequency;
            // p_start restarts the loop from the beginning; otherwise a loop that is already
            // playing keeps going and only picks up the new volume and pitch.
            if (p_start || !source.isPlaying)
            {
                source.Play();
            }
        }

        public void Destroy()
        {
            // Destroying the child GameObject also removes the AudioSource, after which IsAlive is
            // false.
            UnityEngine.Object.Destroy(source.gameObject);
        }
    }
}
