using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Global playback bus for ranged-game voice. Every live mixer calls <see cref="AddTalker"/>;
/// while any talker exists, one VoiceBus GameObject sits under DontDestroyOnLoad and drives the
/// sole AudioSource, mixing all talkers in OnAudioFilterRead. Unity only runs OnAudioFilterRead
/// for an AudioSource that is playing and audible, so the bus is destroyed once no talker is left
/// and the radio has stopped sounding.
/// </summary>
public static class VoiceBus
{
	/// <summary>
	/// Must stay a power of two: indices wrap with "&amp; (RingSize - 1)" instead of a modulo. At
	/// 16000 Hz this holds about 2.05 s.
	/// </summary>
	private const int RingSize = 32768;

	// One talker's buffer. Writers and the audio mix callback exchange through the talker's
	// lock, mono float PCM. The ring holds RingSize frames (power of two, ~2.0 s at 16 kHz);
	// Write caps a talker's backlog at MaxBacklogSeconds, dropping its oldest frames so latency
	// stays bounded. A talker fresh or drained empty buffers PrebufferSeconds before it plays.
	public sealed class Talker
	{
		internal readonly float[] ring = new float[RingSize];
		/// <summary>
		/// write and read are running frame counts that are never wrapped; only their masked value
		/// indexes the ring, and write - read is the number of frames held.
		/// </summary>
		internal int write;
		internal int read;
		internal int rate = 16000;
		/// <summary>
		/// Fractional read position between ring[read] and ring[read + 1], kept in [0, 1) after
		/// each output frame.
		/// </summary>
		internal double frac;
		internal bool primed;
		internal bool opened;

		/// <summary>
		/// Set by Key on the caller's thread and consumed under the talker's lock by the mix, so
		/// the opening and closing run in order with the samples.
		/// </summary>
		internal volatile bool openPending;
		internal volatile bool closePending;
		internal volatile bool openSound;
		internal volatile bool closeSound;
		private float keyedAt;
		/// <summary>
		/// Starts at negative infinity so the very first key always gets the opening click.
		/// </summary>
		private float releasedAt = float.NegativeInfinity;

		public const float PrebufferSeconds = 0.06f;
		public const float MaxBacklogSeconds = 0.3f;
		public const float MinHeldSeconds = 0.5f;
		public const float MinGapSeconds = 1f;

		/// <summary>Append interleaved PCM at rate, downmixed to mono; copies into the ring, so samples[] is reusable.</summary>
		public void Write(float[] p_samples, int p_count, int p_channels, int p_rate)
		{
			if (p_channels <= 0 || p_rate <= 0)
				return;
			lock (this)
			{
				rate = p_rate;
				// A trailing partial frame (p_count not a multiple of p_channels) is ignored.
				int frames = p_count / p_channels;
				for (int i = 0; i < frames; i++)
				{
					float sum = 0f;
					for (int c = 0; c < p_channels; c++)
						sum += p_samples[(i * p_channels) + c];
					ring[write & (RingSize - 1)] = sum / p_channels;
					write++;
				}
				// At 16000 Hz this is 4800 frames; a backlog beyond that moves read forward so
				// that only the newest 0.3 s stays.
				int max = (int)(MaxBacklogSeconds * rate);
				if (write - read > max)
				{
					read = write - max;
					// The interpolation phase belongs to the dropped frames, so it restarts at
					// zero.
					frac = 0.0;
				}
			}
		}

		// Keying on plays the opening click unless the talker was released less than
		// MinGapSeconds ago; releasing plays the close sound once the ring drains, provided the
		// key was held at least MinHeldSeconds.
		public void Key(bool p_on)
		{
			float now = Time.unscaledTime;
			if (p_on)
			{
				// A key within MinGapSeconds of the last release (for example, a re-key 0.4 s
				// later) stays silent, so fast re-keying does not click every time.
				openSound = now - releasedAt >= MinGapSeconds;
				keyedAt = now;
				openPending = true;
				closePending = false;
				return;
			}
			// A tap shorter than MinHeldSeconds gets no close sound.
			closeSound = now - keyedAt >= MinHeldSeconds;
			releasedAt = now;
			closePending = true;
		}
	}

	private static readonly List<Talker> s_streams = new List<Talker>();
	/// <summary>
	/// Grown on demand by Mix and reused afterwards, so the audio thread allocates only when the
	/// buffer size grows.
	/// </summary>
	private static float[] s_mono = new float[0];
	private static volatile bool s_filter = true;
	private static float s_volume = 1f;
	private static RadioProcessor s_radio = new RadioProcessor(new RadioProcessor.Settings());

	/// <summary>True while a match runs; the radio processing only applies then.</summary>
	public static volatile bool InMatch;

	/// <summary>Mutes all voice output and cancels any radio sound in progress.</summary>
	public static volatile bool Silenced;

	/// <summary>Set while this instance's mic is transmitting.</summary>
	public static volatile bool Transmitting;

	/// <summary>Registers a talker; while any exist, the bus output is on. Call off the audio thread.</summary>
	public static Talker AddTalker()
	{
		Talker st = new Talker();
		lock (s_streams)
		{
			s_streams.Add(st);
		}
		// Runs only once per load (s_recordings); Resources.Load has to run off the audio thread,
		// which is why AddTalker carries that rule.
		LoadRecordings();
		Output.Ensure();
		return st;
	}

	/// <summary>Unregisters a talker (bus object self-destructs once empty); call off the audio thread.</summary>
	public static void RemoveTalker(Talker p_talker)
	{
		if (p_talker == null)
			return;
		lock (s_streams)
		{
			s_streams.Remove(p_talker);
		}
	}

	// No talkers from a previous assembly or scene may survive a reload.
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		lock (s_streams)
		{
			s_streams.Clear();
		}
		s_radio = new RadioProcessor(new RadioProcessor.Settings());
		// Cleared so the click and squelch recordings are loaded again into the new
		// RadioProcessor.
		s_recordings = false;
		InMatch = false;
		Silenced = false;
		Transmitting = false;
	}

	/// <summary>Applies the voice settings: radio filter, speaker volume and squelch volume.</summary>
	public static void Apply(VoiceConfig.Settings p_settings)
	{
		s_filter = p_settings.radioFilter;
		// Up to 2 allows a boost; the gain is applied in Mix with no limiting.
		s_volume = Mathf.Clamp(p_settings.speakerVolume, 0f, 2f);
		s_radio.PlayerSquelch = Mathf.Clamp01(p_settings.squelchVolume);
		LoadRecordings();
	}

	private static bool s_recordings;

	private static void LoadRecordings()
	{
		if (s_recordings)
			return;
		s_recordings = true;
		if (Mono("RadioVoice/RadioClick", out float[] o, out int orate))
			s_radio.SetOpenSample(o, orate);
		if (Mono("RadioVoice/Squelch", out float[] c, out int crate))
			s_radio.SetCloseSample(c, crate);
	}

	private static bool Mono(string p_resource, out float[] p_mono, out int p_rate)
	{
		p_mono = null;
		p_rate = 0;
		AudioClip clip = Resources.Load<AudioClip>(p_resource);
		if (clip == null || !clip.LoadAudioData())
		{
			Debug.LogWarning("VoiceBus: no " + p_resource);
			return false;
		}
		int ch = clip.channels;
		int frames = clip.samples;
		// clip.GetData fills interleaved samples, so the buffer holds frames * channels floats.
		float[] raw = new float[frames * ch];
		clip.GetData(raw, 0);
		p_mono = new float[frames];
		for (int i = 0; i < frames; i++)
		{
			float sum = 0f;
			for (int c = 0; c < ch; c++)
				sum += raw[(i * ch) + c];
			p_mono[i] = sum / ch;
		}
		p_rate = clip.frequency;
		return true;
	}

	// Resamples one talker into the mono mix; starts the radio opening when it keys and the
	// closing once its ring drains after a release.
	private static bool MixTalker(Talker p_talker, float[] p_mono, int p_frames, int p_rate, bool p_filter, RadioProcessor p_radio)
	{
		bool mixed = false;
		lock (p_talker)
		{
			// The opening is handled before any samples are mixed, so the click comes ahead of the
			// voice.
			if (p_talker.openPending)
			{
				p_talker.openPending = false;
				if (!p_talker.opened && p_filter && p_talker.openSound)
					p_radio.Open(p_rate);
				p_talker.opened = true;
			}
			int held = p_talker.write - p_talker.read;
			// A talker begins playing only once PrebufferSeconds are held (960 frames at 16 kHz),
			// or at once with whatever is left after release, so a short final burst is not held
			// back.
			if (!p_talker.primed && (held >= (int)(Talker.PrebufferSeconds * p_talker.rate) || (p_talker.closePending && held > 0)))
				p_talker.primed = true;
			if (p_talker.primed)
			{
				// Input frames to advance per output frame; 16000 into 48000 gives 0.333.
				double step = (double)p_talker.rate / p_rate;
				for (int i = 0; i < p_frames; i++)
				{
					// Linear interpolation needs both ring[read] and ring[read + 1]; with fewer
					// than two frames the talker re-primes instead of reading stale data.
					if (p_talker.write - p_talker.read < 2)
					{
						p_talker.primed = false;
						break;
					}
					int idx = p_talker.read & (RingSize - 1);
					float a = p_talker.ring[idx];
					float b = p_talker.ring[(p_talker.read + 1) & (RingSize - 1)];
					p_mono[i] += a + ((b - a) * (float)p_talker.frac);
					mixed = true;
					p_talker.frac += step;
					int skip = (int)p_talker.frac;
					p_talker.read += skip;
					p_talker.frac -= skip;
				}
			}
			// Once released and drained, the single frame still left is thrown away and the state
			// resets, so the next key starts clean.
			if (p_talker.closePending && p_talker.write - p_talker.read < 2)
			{
				p_talker.closePending = false;
				p_talker.primed = false;
				p_talker.read = p_talker.write;
				p_talker.frac = 0.0;
				if (p_talker.opened && p_filter && p_talker.closeSound)
					p_radio.Close(p_rate);
				p_talker.opened = false;
			}
		}
		return mixed;
	}

	/// <summary>Mixes every ready talker into mono, runs the radio processing over it during a match, and adds it to the output: center channel on 5.1/7.1 devices, otherwise the first two channels.</summary>
	public static void Mix(float[] p_data, int p_channels, int p_rate)
	{
		// Math.Max guards against division by zero when the channel count is zero.
		int frames = p_data.Length / Math.Max(p_channels, 1);
		if (s_mono.Length < frames)
			s_mono = new float[frames];
		float[] mono = s_mono;
		// Only the first frames entries are cleared; s_mono may be longer from an earlier, larger
		// callback.
		Array.Clear(mono, 0, frames);
		bool muted = Silenced;
		bool mixedAny = false;
		// The filter is off while muted, so no opening or closing is started during silence.
		bool filter = s_filter && InMatch && !muted;
		RadioProcessor radio = s_radio;
		bool anyOpen = false;
		lock (s_streams)
		{
			foreach (Talker st in s_streams)
			{
				mixedAny |= MixTalker(st, mono, frames, p_rate, filter, radio);
				anyOpen |= st.opened;
			}
		}
		if (muted)
			radio.Cancel();
		// While the radio is still sounding (its squelch tail, for example), mixing goes on even
		// when no talker supplied samples.
		if (muted || (!mixedAny && !radio.Sounding))
			return;
		if (filter)
			radio.Process(mono, frames, p_rate, anyOpen);
		float gain = s_volume;
		// Channel index 2 is the center on 6- and 8-channel layouts; any other count gets the
		// voice on its first two channels, or just one on mono.
		bool surround51 = p_channels == 6 || p_channels == 8;
		for (int i = 0; i < frames; i++)
		{
			float v = mono[i];
			v *= gain;
			int o = i * p_channels;
			if (surround51)
				p_data[o + 2] += v;
			else
				for (int c = 0; c < p_channels && c < 2; c++)
					p_data[o + c] += v;
		}
	}

	/// <summary>The bus's one object; destroys itself once no talker is left and the radio is silent.</summary>
	protected internal sealed class Output : MonoBehaviour
	{
		private static Output s_instance;
		private AudioSource source;
		/// <summary>
		/// Written on the main thread and read on the audio thread.
		/// </summary>
		private volatile int outputRate;

		public static void Ensure()
		{
			if (s_instance != null)
				return;
			GameObject go = new GameObject("VoiceBus");
			DontDestroyOnLoad(go);
			s_instance = go.AddComponent<Output>();
		}

		private void Awake()
		{
			outputRate = AudioSettings.outputSampleRate;
			source = gameObject.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.spatialBlend = 0f;
			source.loop = true;
			source.ignoreListenerPause = true;
			// A silent looping clip keeps the source playing, which Unity requires before it calls
			// OnAudioFilterRead. The 44100 here is only the clip's rate; mixing uses outputRate.
			source.clip = AudioClip.Create("VoiceBus", 1024, 1, 44100, false);
			source.Play();
			// When the audio device restarts, the output rate can change and playback stops, so
			// both are taken up again.
			AudioConfig.Restarted += Restart;
		}

		private void Restart()
		{
			outputRate = AudioSettings.outputSampleRate;
			if (source != null)
				source.Play();
		}

		private void Update()
		{
			int count;
			lock (s_streams)
			{
				count = s_streams.Count;
			}
			if (count > 0 || s_radio.Sounding)
				return;
			if (s_instance == this)
				s_instance = null;
			Destroy(gameObject);
		}

		private void OnDestroy()
		{
			AudioConfig.Restarted -= Restart;
			if (source != null && source.clip != null)
				Destroy(source.clip);
			if (s_instance == this)
				s_instance = null;
		}

		private void OnAudioFilterRead(float[] data, int channels)
		{
			// Whatever the silent clip held is discarded; Mix then adds onto zeros.
			Array.Clear(data, 0, data.Length);
			Mix(data, channels, outputRate);
		}
	}
}
