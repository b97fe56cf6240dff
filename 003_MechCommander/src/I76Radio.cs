using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The in-battle voice channel. Only one call plays at a time. Later calls
/// wait in the box until the line is free, are dropped, or cut in, depending
/// on their priority.
/// </summary>
public sealed class I76Radio
{
    public const string Stop = "STOPCBXX";   // turns the line off
    private const float StaleAge = 10f;

    private readonly I76Resources resources;
    private readonly AudioSource source;
    private readonly List<Call> queue = new List<Call>();
    private bool stopped;
    private bool playing;

    public I76Radio(I76Resources p_resources, GameObject p_host)
    {
        resources = p_resources;
        source = p_host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;  // the voice is not in the world
    }

    /// <summary>Nothing on the line — and nothing waiting for it.</summary>
    public bool Empty { get { return queue.Count == 0; } }

    /// <summary>What is on the line right now.</summary>
    public string Current { get { return playing && queue.Count > 0 ? queue[0].Name : null; } }

    /// <summary>A caller who has been destroyed is gone from the box.</summary>
    private static bool Gone(I76Combat p_car)
    {
        return p_car != null && (p_car.Dead || p_car.Destroyed);
    }

    public bool Enqueue(string p_name, I76Combat p_from, int p_priority)
    {
        if (stopped || string.IsNullOrEmpty(p_name)) { return false; }
        if (String.Equals(p_name, Stop, StringComparison.OrdinalIgnoreCase))
        {
            // Once set, nothing in this class clears it; later calls are all refused.
            stopped = true;
            return false;
        }
        if (Gone(p_from)) { return false; }
        // Reports success so callers act as if the line played.
        if (I76Settings.Channels < 2 || I76Settings.Voice < 2) { return true; }  // player is mute

        if (queue.Count > 0)
        {
            // Rules below read queue[0], the call now playing. Priority 5 only plays on a free
            // line; priority 6 is dropped unless the current call is 5 or above.
            if (p_priority == 5) { return false; }                  // dropped outright
            if (p_priority == 6 && queue[0].Priority < 5) { return false; }
            // Priority 1 always clears the box; priorities below 5 clear it when the current call
            // is 5 or above. The new call then lands on an empty queue and plays at once.
            if (p_priority == 1
                || (p_priority < 5
                    && queue[0].Priority > 4)) { Flush(); }              // interrupts
        }

        Call l_call = new Call{Name = p_name, From = p_from, Priority = p_priority,
            Queued = I76SimClock.MissionClock};
        // Priority 2 replaces the head in place and keeps the rest waiting; every other priority
        // queues behind.
        if (queue.Count > 0 && p_priority != 2)
        {
            queue.Add(l_call);
            return false;                                                               // play after, not over
        }
        if (queue.Count > 0)
        {
            source.Stop();
            queue[0] = l_call;
        }
        else
        {
            queue.Add(l_call);
        }
        StartHead(false);
        // True only when this call started playing now; false if it waits, was dropped, or the
        // line is muted (muting returns true above).
        return playing && queue.Count > 0 && queue[0] == l_call;
    }

    public void Flush()
    {
        source.Stop();
        queue.Clear();
        playing = false;
    }

    /// <summary>Call once a frame.</summary>
    public void Update()
    {
        if (!playing || source.isPlaying) { return; }
        playing = false;
        // The head is the call that just finished.
        if (queue.Count > 0) { queue.RemoveAt(0); }
        StartHead(true);
    }

    /// <summary>Plays the voice line at the head of the box, dropping any
    /// queued work whose moment has passed. A file missing on disk is logged
    /// and dropped rather than silently claiming the line.</summary>
    private void StartHead(bool p_afterCall)
    {
        while (queue.Count > 0)
        {
            Call l_call = queue[0];
            // Dead callers are only dropped after a call ends, never at first play. Priority 4
            // goes stale after StaleAge seconds, e.g. queued at 30 and reached at 41.
            bool l_drop = (p_afterCall && Gone(l_call.From))
                || (l_call.Priority == 4
                    && I76SimClock.MissionClock - l_call.Queued > StaleAge);
            AudioClip l_clip = l_drop ? null : I76VehicleSound.Load(resources, l_call.Name);
            if (l_clip != null)
            {
                source.clip = l_clip;
                source.Play();
                playing = true;
                return;
            }
            if (!l_drop) { Debug.LogWarning("I76Radio: " + l_call.Name + " could not be played"); }
            queue.RemoveAt(0);
        }
    }

    private sealed class Call
    {
        public string Name;
        public I76Combat From;
        public int Priority;
        public float Queued;
    }
}
