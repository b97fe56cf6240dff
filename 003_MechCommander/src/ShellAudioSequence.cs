using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using SoundConfig = Demech2.Audio;

/// <summary>
/// Plays a file of raw PCM on a loop, without gaps. Two voices take turns playing passes through
/// it, scheduled on Unity's audio clock. The outgoing voice fades out as the next one comes in.
/// A <see cref="LoopFile"/> can name where the loop starts and ends.
/// </summary>
public sealed class ShellAudioSequence : IShellSong, IDisposable
{
    /// <summary>
    /// Describes the loop to play through: seconds into the PCM, one setting per line. A line that
    /// is left out means "use the whole file". Lines starting with '#' or ';' are ignored.
    ///
    /// ```
    /// start = 0.0
    /// end   = 26.400
    /// ```
    /// </summary>
    public const string LoopFile = ".loop.txt";

    private readonly Player player;

    /// <summary>
    /// </summary>
    /// <param name="p_file">The audio to play.</param>
    /// <param name="p_loopFile">A <see cref="LoopFile"/> naming the loop, or null to loop the whole
    /// file.</param>
    public ShellAudioSequence(string p_file, string? p_loopFile = null, Func<float>? p_volume = null)
    {
        var l_playerObject = new GameObject("ShellAudioSequence");
        player = l_playerObject.AddComponent<Player>();
        player.volume = p_volume;
        // The player outlives scene loads, so the music carries across menus; Dispose is the only
        // thing that removes it.
        UnityEngine.Object.DontDestroyOnLoad(l_playerObject);
        player.Load(p_file, p_loopFile);
    }

    /// <summary>
    /// Has playback been asked for, with nothing having failed to load?
    /// </summary>
    public bool IsPlaying => player != null && player.wanted && !player.failed;

    /// <summary>
    /// Play (and loop) the track. Takes effect as soon as the audio has loaded.
    /// </summary>
    public void Start()
    {
        if (player == null)
        {
            return;
        }

        player.wanted = true;
        player.Begin();
    }

    /// <summary>
    /// Stop playing, and leave it stopped until <see cref="Start"/> or <see cref="Resume"/> is
    /// called again.
    /// </summary>
    public void Stop()
    {
        if (player == null)
        {
            return;
        }

        //  Freezes the clock, rather than forgetting that it was playing, so that Resume carries on
        //  from where it had got to.
        player.Pause();
    }

    /// <summary>
    /// Resume where <see cref="Stop"/> left off. Unlike <see cref="Start"/> this doesn't play the
    /// track from its beginning.
    /// </summary>
    public void Resume()
    {
        if (player == null)
        {
            return;
        }

        //  Nothing to resume: start over.
        if (!player.Unpause())
        {
            // Also covers a Stop issued before the first pass began, which halted rather than
            // paused.
            Start();
        }
    }

    public void Dispose()
    {
        if (player != null)
        {
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }

    /// <summary>
    /// Read a <see cref="LoopFile"/>: where the loop starts and ends, in seconds, or NaN where the
    /// file doesn't say.
    ///
    /// Returns false if the file couldn't be read.
    /// </summary>
    private static bool ReadLoopFile(string p_path, out double r_start, out double r_end)
    {
        // Both start as NaN, so a key that is missing or unparsable means "use the file's end" for
        // that point.
        r_start = r_end = double.NaN;
        try
        {
            foreach (string l_line in File.ReadAllLines(p_path))
            {
                string l_text = l_line.Trim();
                int l_equals = l_text.IndexOf('=');
                // A line with no '=' is skipped silently, unlike a bad value, which is logged.
                if (l_text.Length == 0 || l_text[0] == '#' || l_text[0] == ';' || l_equals < 0)
                {
                    continue;
                }
                string l_key = l_text.Substring(0, l_equals).Trim().ToLowerInvariant();
                // Negative times are rejected alongside unparsable ones. The invariant culture
                // makes '.' the decimal point whatever the system locale.
                if (!double.TryParse(l_text.Substring(l_equals + 1).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double l_value) || l_value < 0)
                {
                    Debug.LogWarning($"ShellAudioSequence: {p_path}: \"{l_text}\" isn't a number of seconds");
                    continue;
                }
                // Keys are compared case-insensitively, and unknown keys are ignored. If a key
                // appears twice, the later line wins.
                if (l_key == "start")
                {
                    r_start = l_value;
                }
                else if (l_key == "end")
                {
                    r_end = l_value;
                }
            }
            return true;
        }
        catch (Exception l_exception) when (l_exception is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"ShellAudioSequence: {p_path}: {l_exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// The work done between frames, on its own GameObject, which also holds the two
    /// <see cref="Voice"/>s.
    /// </summary>
    protected internal sealed class Player : MonoBehaviour
    {
        /// <summary>
        /// The fade at the join when the whole file loops, in seconds.
        /// </summary>
        private const double CrossfadeSeconds = 0.05;

        /// <summary>
        /// The longest fade-out over the tail past a loop's end, in seconds.
        /// </summary>
        private const double TailFadeSeconds = 0.5;

        /// <summary>
        /// How long before a pass is due it gets scheduled, in seconds.
        /// </summary>
        private const double ScheduleAhead = 1d;

        /// <summary>
        /// The two voices - see the class summary.
        /// </summary>
        private readonly Voice[] voices = new Voice[2];

        /// <summary>
        /// How many voices are still loading their clip.
        /// </summary>
        private int pending;

        /// <summary>
        /// Whether playback has been asked for. <see cref="Begin"/> can be called before the audio
        /// has loaded, so this is remembered for when it has.
        /// </summary>
        public bool wanted;

        /// <summary>
        /// Loading the audio failed.
        /// </summary>
        public bool failed;

        public Func<float>? volume;

        /// <summary>
        /// The loop points, in seconds - NaN where the <see cref="LoopFile"/> doesn't give one, so
        /// the whole file is played.
        /// </summary>
        private double loopStartSeconds = double.NaN;
        private double loopEndSeconds = double.NaN;

        /// <summary>
        /// Whether a <see cref="LoopFile"/> was read.
        /// </summary>
        private bool hasLoop;

        /// <summary>
        /// What one pass through the (decoded) clip is: where it starts and ends, and how long it
        /// is, all in frames and at the clip's own sample rate.
        /// </summary>
        private int startSample;
        private int endSample;
        private int length;
        private int rate;

        /// <summary>
        /// Is the music playing (or paused)? <see cref="Update"/> only schedules passes while it is.
        /// </summary>
        private bool running;

        /// <summary>
        /// Whose turn it is to get the next pass. Ping-pongs.
        /// </summary>
        private int nextVoice;

        /// <summary>
        /// When it's that turn: on the <see cref="AudioSettings.dspTime"/> clock.
        /// </summary>
        private double nextTime;

        /// <summary>
        /// When we last planned the next pass, and what we had decided - held so that
        /// <see cref="Pause"/> can undo it.
        /// </summary>
        private double scheduledAt;
        private int voiceBefore;
        private double nextTimeBefore;
        private bool scheduledFirst;

        /// <summary>
        /// When we paused, on the <see cref="AudioSettings.dspTime"/> clock. NaN when we haven't.
        /// Resuming then pushes every schedule forward by how long we were paused, so that pausing
        /// isn't heard as a gap in the audio.
        /// </summary>
        private double pausedAt = double.NaN;

        /// <summary>
        /// Which voices <see cref="Pause"/> actually paused, so that <see cref="Unpause"/> only
        /// unpauses those.
        /// </summary>
        private readonly bool[] paused = new bool[2];

        public void Load(string p_file, string? p_loopFile)
        {
            if (p_loopFile != null)
            {
                // A file that can't be read leaves hasLoop false, so the whole file loops with a
                // crossfade. The NaNs still make the loop points fall back to the file's ends.
                hasLoop = ReadLoopFile(p_loopFile, out loopStartSeconds, out loopEndSeconds);
            }

            // Set before any load starts, so that Loaded can count down to the point where both
            // voices have their clip.
            pending = voices.Length;
            for (int l_i = 0; l_i < voices.Length; l_i++)
            {
                var l_voiceObject = new GameObject("Pass " + l_i);
                var l_voice = l_voiceObject.AddComponent<Voice>();
                l_voiceObject.transform.SetParent(transform, false);
                voices[l_i] = l_voice;
                // Each voice gets its own copy of the clip, loaded separately.
                StartCoroutine(RedbookAudio.LoadClip(p_file, clip => Loaded(l_voice, clip)));
            }
        }

        private void Loaded(Voice p_voice, AudioClip? p_clip)
        {
            if (p_clip == null)
            {
                // Either load failing marks the whole player failed. pending then never reaches 0,
                // so Begin stays a no-op.
                failed = true;
                return;
            }

            p_voice.source.clip = p_clip;

            //  Both have to be in before we work out the loop: the loop points are in seconds, and
            //  the clip's sample rate turns them into frames.
            if (--pending > 0)
            {
                return;
            }

            rate = p_clip.frequency;
            length = p_clip.samples;

            // Clamped to the last frame, so a start past the file's end still leaves a one-frame
            // loop, rather than landing outside the clip.
            startSample = double.IsNaN(loopStartSeconds)
                ? 0
                : (int)Math.Min(Math.Round(loopStartSeconds * rate), length - 1);
            // Clamped to the clip's length: an end past the file means "play to the end". At 44100
            // Hz, end = 26.400 gives frame 1164240.
            endSample = double.IsNaN(loopEndSeconds)
                ? length
                : (int)Math.Min(Math.Round(loopEndSeconds * rate), length);

            // Equal points would give a zero-length pass and schedule passes back to back at the
            // same time, so this falls back to the whole file.
            if (endSample <= startSample)
            {
                Debug.LogWarning($"ShellAudioSequence: {p_clip.name}: loop end isn't after its start; the whole file loops");
                hasLoop = false;
                startSample = 0;
                endSample = length;
            }

            if (wanted)
            {
                Begin();
            }
        }

        /// <summary>
        /// Play from the start. Does nothing while either voice hasn't loaded.
        /// </summary>
        public void Begin()
        {
            if (pending > 0 || failed)
            {
                return;
            }
            // Halt clears any pause and stops both voices, so Begin always restarts from frame 0,
            // even mid-play.
            Halt();
            running = true;
            nextVoice = 0;
            //  A tenth of a second of lead-in, so the scheduled start isn't already past by the
            //  time the audio thread reads it.
            Schedule(0, AudioSettings.dspTime + 0.1, first: true);
        }

        /// <summary>
        /// Stop, forgetting where we were. Unlike <see cref="Pause"/>.
        /// </summary>
        public void Halt()
        {
            running = false;
            pausedAt = double.NaN;
            foreach (Voice l_voice in voices)
            {
                if (l_voice != null)
                {
                    l_voice.source.Stop();
                }
            }
        }

        /// <summary>
        /// Freeze, remembering how far along we were so that <see cref="Unpause"/> can carry on from
        /// there.
        /// </summary>
        public void Pause()
        {
            // Not yet playing (perhaps still loading): drop the request, so loading doesn't start it.
            if (!running)
            {
                wanted = false;
                return;
            }
            // Pausing twice would overwrite pausedAt and lose the time already spent paused.
            if (!double.IsNaN(pausedAt))
            {
                return;
            }
            double l_now = AudioSettings.dspTime;
            //  The very first pass hasn't started yet: there's nothing to come back to, so just stop.
            if (scheduledAt > l_now && scheduledFirst)
            {
                Halt();
                return;
            }
            pausedAt = l_now;
            //  A pass that was scheduled but hasn't started yet is taken back, and planned again
            //  after the pause.
            if (scheduledAt > l_now)
            {
                voices[voiceBefore].source.Stop();
                nextVoice = voiceBefore;
                nextTime = nextTimeBefore;
            }
            for (int l_i = 0; l_i < voices.Length; l_i++)
            {
                // Only the voices that are sounding are paused. A voice that has finished, or was
                // just stopped above, stays silent on Unpause.
                paused[l_i] = voices[l_i].source.isPlaying;
                if (paused[l_i])
                {
                    voices[l_i].source.Pause();
                }
            }
        }

        /// <summary>
        /// Undo <see cref="Pause"/>, moving every time on the <see cref="AudioSettings.dspTime"/>
        /// clock on by how long we were paused.
        /// </summary>
        /// <returns>Whether there was anything to resume</returns>
        public bool Unpause()
        {
            if (!running || double.IsNaN(pausedAt))
            {
                return false;
            }
            // How long the pause lasted. Every dspTime value held is moved on by it, so the
            // schedule stays in step with where the audio stopped.
            double l_by = AudioSettings.dspTime - pausedAt;
            pausedAt = double.NaN;
            nextTime += l_by;
            scheduledAt += l_by;
            for (int l_i = 0; l_i < voices.Length; l_i++)
            {
                //  The fades are read every frame, so shifting them is all it takes for the gain
                //  to carry on seamlessly.
                voices[l_i].Shift(l_by);
                if (paused[l_i])
                {
                    voices[l_i].source.UnPause();
                }
            }
            return true;
        }

        /// <summary>
        /// Hand the next voice a pass through the clip, set its fades, and work out when the pass
        /// after it is due.
        /// </summary>
        /// <param name="p_from">Where in the clip to start from</param>
        /// <param name="p_at">When the pass starts - on the <see cref="AudioSettings.dspTime"/> clock.</param>
        /// <param name="first">Whether nothing has come before - so nothing to fade in over</param>
        private void Schedule(int p_from, double p_at, bool first)
        {
            // Remembered before being overwritten, so that Pause can take back a pass that hasn't
            // started yet.
            voiceBefore = nextVoice;
            nextTimeBefore = nextTime;
            scheduledAt = p_at;
            scheduledFirst = first;
            Voice l_voice = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            // The voice may still be playing the tail of the pass it had two turns ago. Stopping
            // it here is why each pass must end before that voice's next turn.
            l_voice.source.Stop();
            l_voice.source.timeSamples = p_from;

            // When the pass would run out of clip. It plays to the clip's end regardless of the
            // loop; only the fades and the next pass's timing differ.
            double l_end = p_at + (double)(length - p_from) / rate;

            if (hasLoop)
            {
                //  The next pass starts at the loop's end; this one plays on past it, fading out
                //  over (at most) the last TailFadeSeconds of the file.
                nextTime = p_at + (double)(endSample - p_from) / rate;
                // The audio past the loop's end. When the end is the file's end this is 0, the
                // fade-out is instant, and the next pass joins without overlap.
                double l_excess = l_end - nextTime;
                l_voice.SetFades(
                    p_inStart: p_at,
                    p_inEnd: p_at,
                    p_outStart: l_end - Math.Min(TailFadeSeconds, l_excess),
                    p_outEnd: l_end);
            }
            else
            {
                //  No loop points: play the file whole, crossfading only to hide the click where
                //  it's joined back up on itself.
                double l_fade = Math.Min(CrossfadeSeconds, (double)length / rate / 4);
                nextTime = l_end - l_fade;
                l_voice.SetFades(
                    p_inStart: p_at,
                    p_inEnd: first ? p_at : p_at + l_fade,
                    p_outStart: nextTime,
                    p_outEnd: l_end);
            }

            l_voice.source.PlayScheduled(p_at);
        }

        private void Update()
        {
            //  Evaluated every frame, so the volume setting takes effect while a pass is playing.
            float l_volume = volume != null ? volume() : SoundConfig.MidiScale;
            double l_now = AudioSettings.dspTime;
            foreach (Voice l_voice in voices)
            {
                // Gain is 0 outside a voice's fades, so an idle voice stays silent even if its
                // source is playing.
                l_voice.source.volume = l_volume * l_voice.Gain(l_now);
            }

            //  Only once it's nearly due.
            if (running && double.IsNaN(pausedAt) && AudioSettings.dspTime >= nextTime - ScheduleAhead)
            {
                // Passes after the first start at the loop's start, and the first pass starts at
                // frame 0, so any intro before the loop plays once.
                Schedule(hasLoop ? startSample : 0, nextTime, first: false);
            }
        }

        private void OnDestroy()
        {
            //  The clips were made at runtime: destroying the GameObject doesn't free them.
            foreach (Voice l_voice in voices)
            {
                if (l_voice != null && l_voice.source.clip != null)
                {
                    Destroy(l_voice.source.clip);
                }
            }
        }
    }

    /// <summary>
    /// One audio source, playing one pass through the clip.
    ///
    /// Its gain ramps up from 0 to 1 over the fade-in and back down to 0 over the fade-out, so
    /// that two passes join without a click.
    /// </summary>
    protected internal sealed class Voice : MonoBehaviour
    {
        public AudioSource source = null!;

        /// <summary>
        /// Audio clock times. Gain ramps linearly from 0 to 1 between the first two and back
        /// down to 0 between the last two.
        ///
        /// Read fresh each frame, which is what lets <see cref="Shift"/> move them all on a pause.
        /// </summary>
        private double fadeInStart, fadeInEnd, fadeOutStart, fadeOutEnd;

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            //  2D: not attenuated with distance.
            source.spatialBlend = 0f;
        }

        public void SetFades(double p_inStart, double p_inEnd, double p_outStart, double p_outEnd)
        {
            fadeInStart = p_inStart;
            fadeInEnd = p_inEnd;
            fadeOutStart = p_outStart;
            fadeOutEnd = p_outEnd;
        }

        /// <summary>
        /// Move all four by <paramref name="p_seconds"/> on the audio clock - for
        /// <see cref="Player.Unpause"/>.
        /// </summary>
        public void Shift(double p_seconds)
        {
            fadeInStart += p_seconds;
            fadeInEnd += p_seconds;
            fadeOutStart += p_seconds;
            fadeOutEnd += p_seconds;
        }

        private static double Ramp(double t, double from, double to)
        {
            // A zero-length ramp is a step at 'to': 0 before it and 1 from then on. This avoids
            // dividing by zero for an instant fade.
            return to <= from ? (t < to ? 0 : 1) : Math.Clamp((t - from) / (to - from), 0, 1);
        }

        public float Gain(double p_time)
        {
            // The fade-in multiplies the inverted fade-out. With inStart = inEnd = 10, outStart =
            // 35.9 and outEnd = 36.4, at 36.15 the gain is 1 × (1 − 0.5) = 0.5.
            return (float)(Ramp(p_time, fadeInStart, fadeInEnd) * (1 - Ramp(p_time, fadeOutStart, fadeOutEnd)));
        }
    }
}
