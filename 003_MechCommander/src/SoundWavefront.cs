using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Starts world sounds when their sound reaches the listener: the wavefront grows from where the
/// sound was made at the speed of sound, and the sound starts once it passes the listener. With
/// SoundSettings.SpeedOfSoundDelay off a sound starts at once. Either way its holder is destroyed
/// once it has played.
/// </summary>
public static class SoundWavefront
{
    /// <summary>Metres a second; a scene unit is a metre.</summary>
    private const float SpeedOfSound = 343f;

    private sealed class Front
    {
        public AudioSource Source;
        /// <summary>Where the sound was made, in the parent's space (the world's without one), so a
        /// moved world carries the point along.</summary>
        public Vector3 At;
        public Transform Parent;
        public float Made, Length, Ends = -1f;
    }

    private static readonly List<Front> s_fronts = new List<Front>();
    private static Runner s_runner;
    private static AudioListener s_listener;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_fronts.Clear();
        s_runner = null;
        s_listener = null;
    }

    /// <summary>Where the listener is: the audio listener's object, else the main camera.</summary>
    public static Vector3 ListenerPosition
    {
        get
        {
            if (s_listener == null || !s_listener.isActiveAndEnabled)
                s_listener = Object.FindAnyObjectByType<AudioListener>();
            if (s_listener != null)
                return s_listener.transform.position;
            Camera camera = Camera.main;
            return camera != null ? camera.transform.position : Vector3.zero;
        }
    }

    /// <summary>Plays p_source, made at p_at (world space), once the sound reaches the listener;
    /// its object lives p_length seconds from then.</summary>
    public static void Launch(AudioSource p_source, Vector3 p_at, float p_length, Transform p_parent = null)
    {
        if (p_source == null)
            return;
        if (s_runner == null)
        {
            GameObject host = new GameObject("SoundWavefront");
            Object.DontDestroyOnLoad(host);
            s_runner = host.AddComponent<Runner>();
        }
        Front front = new Front
        {
            Source = p_source,
            At = p_parent != null ? p_parent.InverseTransformPoint(p_at) : p_at,
            Parent = p_parent,
            Made = Time.time,
            Length = p_length,
        };
        s_fronts.Add(front);
        if (!SoundSettings.SpeedOfSoundDelay)
            Start(front);
    }

    private static void Start(Front p_front)
    {
        p_front.Source.Play();
        p_front.Ends = Time.time + p_front.Length;
    }

    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            Vector3 listener = ListenerPosition;
            float now = Time.time;
            for (int i = s_fronts.Count - 1; i >= 0; i--)
            {
                Front front = s_fronts[i];
                if (front.Source == null)
                {
                    s_fronts.RemoveAt(i);
                    continue;
                }
                if (front.Ends < 0f)
                {
                    Vector3 at = front.Parent != null ? front.Parent.TransformPoint(front.At) : front.At;
                    if ((now - front.Made) * SpeedOfSound >= Vector3.Distance(at, listener))
                        Start(front);
                }
                else if (now >= front.Ends)
                {
                    Destroy(front.Source.gameObject);
                    s_fronts.RemoveAt(i);
                }
            }
        }

        private void OnDestroy()
        {
            if (s_runner == this)
                s_runner = null;
        }
    }
}
