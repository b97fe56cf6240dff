// Stand-in for Unity: audio. An AudioClip keeps its samples; an AudioSource keeps its state and
// keeps time on the AudioSettings.dspTime clock as if it played, but nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] m_data = new float[0];
        private PCMReaderCallback m_reader;
        private PCMSetPositionCallback m_setPosition;

        private AudioClip()
        {
            channels = 1;
            frequency = 44100;
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always Loaded in this stub, so it never reports Unloaded, Loading or Failed, while Unity
        /// reports Loading while a clip's data loads in the background.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        /// <summary>A clip of that many sample frames; with a reader, its samples are read from it when first wanted.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length of created clip must be larger than 0");
            AudioClip clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_reader = pcmreadercallback,
                m_setPosition = pcmsetpositioncallback
            };
            // The stream flag is ignored. A reader's clip gets no buffer here: Fill calls the
            // reader only when GetData or SetData first needs samples, and then reads the whole
            // clip once. In Unity, a streamed clip calls its reader again and again as it plays.
            if (pcmreadercallback == null)
                clip.m_data = new float[(long)lengthSamples * channels];
            return clip;
        }

        public bool LoadAudioData() => true;

        /// <summary>Interleaved samples from a frame on, wrapping round to the start past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            Fill();
            if (m_data.Length == 0)
                return false;
            int at = (int)(((long)offsetSamples * channels) % m_data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_data[at];
                at = at + 1 == m_data.Length ? 0 : at + 1;
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Fill();
            if (m_data.Length == 0)
                return false;
            int at = (int)(((long)offsetSamples * channels) % m_data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                m_data[at] = data[i];
                at = at + 1 == m_data.Length ? 0 : at + 1;
            }
            return true;
        }

        internal static AudioClip FromSamples(string p_name, float[] p_data, int p_channels, int p_frequency)
        {
            return new AudioClip
            {
                name = p_name,
                m_data = p_data,
                channels = p_channels,
                frequency = p_frequency,
                samples = p_data.Length / p_channels
            };
        }

        // A reader's clip is read whole from its start, a block at a time, the first time it is wanted.
        private void Fill()
        {
            if (m_reader == null)
                return;
            PCMReaderCallback reader = m_reader;
            m_reader = null;
            m_setPosition?.Invoke(0);
            m_data = new float[(long)samples * channels];
            float[] block = new float[4096 * channels];
            for (int at = 0; at < m_data.Length; at += block.Length)
            {
                int count = Math.Min(block.Length, m_data.Length - at);
                if (count != block.Length)
                    block = new float[count];
                reader(block);
                Array.Copy(block, 0, m_data, at, count);
            }
        }
    }

    public class AudioSource : Behaviour
    {
        private enum State { Stopped, Playing, Paused }

        private State m_state;
        private double m_position;
        private double m_tick = double.NaN;
        private double m_scheduledAt = double.NaN;
        private AnimationCurve m_rolloff;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying
        {
            get
            {
                Advance();
                return m_state == State.Playing && !ListenerPaused;
            }
        }

        public float time
        {
            get
            {
                Advance();
                return (float)m_position;
            }
            set
            {
                Advance();
                m_position = Math.Max(0f, value);
            }
        }

        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        public void Play()
        {
            Advance();
            if (m_state == State.Playing)
                m_position = 0;
            m_scheduledAt = double.NaN;
            m_state = State.Playing;
        }

        public void PlayScheduled(double time)
        {
            Advance();
            m_state = State.Stopped;
            m_scheduledAt = time;
        }

        /// <summary>
        /// Both PlayOneShot overloads do nothing in this stub and ignore the clip and volume scale.
        /// In Unity they play the clip once, mixed over whatever the source plays, without changing
        /// its clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
            m_state = State.Stopped;
            m_scheduledAt = double.NaN;
            m_position = 0;
        }

        public void Pause()
        {
            Advance();
            if (m_state == State.Playing)
                m_state = State.Paused;
        }

        public void UnPause()
        {
            Advance();
            if (m_state == State.Paused)
                m_state = State.Playing;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff)
                m_rolloff = curve;
        }

        private bool ListenerPaused => AudioListener.pause && !ignoreListenerPause;

        // Moves the play position on by the time passed since it was last looked at.
        private void Advance()
        {
            double now = AudioSettings.dspTime;
            double passed = double.IsNaN(m_tick) ? 0 : now - m_tick;
            m_tick = now;
            if (!double.IsNaN(m_scheduledAt) && now >= m_scheduledAt)
            {
                passed = now - m_scheduledAt;
                m_scheduledAt = double.NaN;
                m_state = State.Playing;
            }
            if (m_state != State.Playing || ListenerPaused)
                return;
            float length = clip != null ? clip.length : 0f;
            m_position += passed * Math.Abs(pitch);
            if (m_position < length)
                return;
            if (loop && length > 0f)
                m_position %= length;
            else
                Stop();
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock, in seconds: here the frame clock, unscaled.</summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
        /// <summary>
        /// Both values are fixed in this stub; Unity reports the output device's actual sample rate
        /// and speaker capabilities.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
    }
}
