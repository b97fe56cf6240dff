/*
 * Declares the host audio contract: cockpit and positional world sample playback, per-channel
 * volumes with save support, music transport, raw-byte sound config files, and speech.
 */
using UnityEngine;

namespace Demech2
{
    /// <summary>Sample playback, volumes, music and speech owned by the host.</summary>
    public interface IAudioHost
    {
        void PlayCockpitSample(int p_id, int p_volume, float p_master, int p_pan, int p_flags);
        void PlayWorldSample(int p_sound, float p_volume, Vector3 p_at, bool p_ignorePause, bool p_explosion);
        Vector3 EyeUnits { get; }
        float Volume(int p_channel);
        float SavedVolume(int p_channel);
        void SetVolume(int p_channel, float p_volume);
        void SaveVolumes();
        void MusicStart();
        void MusicPause();
        void MusicResume();
        void MusicStop();
        byte[] ReadSoundConfigFile(string p_name);
        void WriteSoundConfigFile(string p_name, byte[] p_data);
        int SoundPriority(int p_id);
        int SoundMaxCount(int p_id);
        /// <summary>
        /// SpeechClip and MissionLineClip return untyped clips that PlayVoice accepts, so the clip
        /// type stays inside the host.
        /// </summary>
        object SpeechClip(int p_id);
        object MissionLineClip(string p_name);
        ISpeechVoice PlayVoice(object p_clip, float p_volume);
        void AttachSpeechLane(MissionSpeech p_lane, string p_name);
    }
}
