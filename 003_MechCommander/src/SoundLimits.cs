using System.Collections.Generic;
using System.IO;
using Demech2;
using UnityEngine;

/// <summary>
/// How many copies of a sound may play at once, and its rank in the speech queues, from the sim's
/// sound caps table. A sound the table doesn't name has no cap.
/// </summary>
public static class SoundLimits
{
    private static Dictionary<int, SoundCapRow> s_caps;
    private static readonly Dictionary<int, List<GameObject>> s_playing = new Dictionary<int, List<GameObject>>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_caps = null;
        s_playing.Clear();
    }

    private static SoundCapRow Cap(int p_id)
    {
        if (s_caps == null)
        {
            s_caps = new Dictionary<int, SoundCapRow>();
            try
            {
                foreach (SoundCapRow row in SimTables.SoundCaps)
                    s_caps[row.soundId] = row;
            }
            catch (InvalidDataException e)
            {
                Debug.LogWarning("SoundLimits: no sound caps: " + e.Message);
            }
        }
        return s_caps.TryGetValue(p_id, out SoundCapRow cap) ? cap : null;
    }

    public static int Priority(int p_id) => Cap(p_id)?.rank ?? 0;

    /// <summary>The copies that may play at once; -1 for no cap.</summary>
    public static int MaxCount(int p_id)
    {
        SoundCapRow cap = Cap(p_id);
        return cap != null && cap.maxPlaying > 0 ? cap.maxPlaying : -1;
    }

    /// <summary>Whether one more copy may start; copies whose holder is gone no longer count.</summary>
    public static bool MayStart(int p_id)
    {
        int max = MaxCount(p_id);
        if (max < 0 || !s_playing.TryGetValue(p_id, out List<GameObject> playing))
            return true;
        playing.RemoveAll(p_holder => p_holder == null);
        return playing.Count < max;
    }

    /// <summary>A copy started; it counts until its holder is destroyed.</summary>
    public static void Started(int p_id, GameObject p_holder)
    {
        if (MaxCount(p_id) < 0)
            return;
        if (!s_playing.TryGetValue(p_id, out List<GameObject> playing))
            s_playing[p_id] = playing = new List<GameObject>();
        playing.Add(p_holder);
    }
}
