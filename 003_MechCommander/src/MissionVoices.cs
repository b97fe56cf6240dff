using Demech2;
using UnityEngine;

/// <summary>Host for one voice lane: advances a <see cref="MissionSpeech"/>'s queue every frame.</summary>
public sealed class MissionVoices : MonoBehaviour
{
    private MissionSpeech lane;

    /// <summary>
    /// Each lane gets its own GameObject under the given name, updated for as long as the object
    /// exists.
    /// </summary>
    public static void Attach(MissionSpeech p_lane, string p_name)
    {
        MissionVoices host = new GameObject(p_name).AddComponent<MissionVoices>();
        host.lane = p_lane;
    }

    /// <summary>
    /// A null lane is skipped rather than throwing.
    /// </summary>
    private void Update() => lane?.AdvanceSpeechQueue();

    /// <summary>Tells the lane its host is gone.</summary>
    private void OnDestroy() => lane?.Destroyed();
}
