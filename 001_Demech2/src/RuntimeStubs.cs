/*
 * Plays cockpit and mission voice lines, animates rectangles, scales low-resolution coordinates
 * and drives a full-screen colour flash. Voice lines go into one of two lazily created lanes,
 * Betty and mission dialog. Each lane keeps the line it is playing at the head of a short priority
 * queue, and it moves on only when AdvanceSpeechQueue is called. When speech is off, a line is
 * shown as on-screen text and held for a fixed time. RectTransition and ScreenScale work in fixed
 * point where 65536 is 1.0, as the end checks show. ScreenFlash keeps static flash state;
 * Start/Fade calls set a timeline, and UpdatePaletteFade turns it into a colour at render time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    // ---- MissionSpeech: voice line queues ----
    public sealed class MissionSpeech
    {
        /// <summary>
        /// Id stays 0 for lines queued by name or as text only, so Queue never counts them as
        /// duplicates and Flush never cuts them for low priority.
        /// </summary>
        private sealed class Entry
        {
            public int Id, SuffixId, Priority;
            public object Clip;
            public object Suffix;      // optional clip played after the main one
            public string Text;        // on-screen text of the line
            /// <summary>
            /// Stays 0 unless Speak took the text path, and AdvanceSpeechQueue only waits on a
            /// nonzero value.
            /// </summary>
            public int HoldUntil;      // no-voice: hold a text line this long
        }

        /// <summary>
        /// Index 0 is the line being spoken, and Queue never inserts in front of it; the rest is
        /// ordered by descending priority, with equal priorities kept first-in first-out, and holds
        /// at most 8 entries.
        /// </summary>
        private readonly List<Entry> queue = new List<Entry>();
        private ISpeechVoice voice;
        private Entry speaking;
        /// <summary>
        /// True while the speaking entry's suffix clip still has to play after the main clip.
        /// </summary>
        private bool suffixDue;

        /// <summary>
        /// Maps a cockpit message index (0 to 33) to a raw sound id, which QueueSpeech then passes
        /// through MapSoundId.
        /// </summary>
        public static readonly int[] CockpitLines = new[] { 64, 75, 78, 15, 16, 17, 18, 19, 48, 58, 59, 54, 12, 14, 122, 123, 128, 66, 67, 68, 69, 70, 71, 72, 73, 73, 74, 76, 77, 65, 60, 61, 63, 62 };
        private static readonly int[] EngageLines = { 84, 80, 84 };

        public static void PlayCockpitSound(int p_message, int p_engage)
        {
            if (p_engage == 0 || p_message < 0 || p_message >= CockpitLines.Length)
                return;
            // p_engage must be -1 (no suffix), 1 or 2; 0 has already returned, and any other value
            // is outside EngageLines.
            int suffix = p_engage == -1 ? 0 : EngageLines[p_engage];
            // Priority -1 makes QueueSpeechPrj take the sound's own priority.
            QueueSpeech(CockpitLines[p_message], suffix, -1, p_betty: true);
        }

        // Mission voice lines: clips named "BET*" go to the Betty lane, the rest to the
        // mission-dialog lane. Unloadable clips are skipped before queueing.
        public static void Say(string p_name)
        {
            object clip = Load(p_name);
            if (clip == null)
            {
                Debug.LogWarning("MissionSpeech: no sound " + p_name);
                return;
            }
            // Priority 80 is not below the interrupt threshold in Flush, so a flush with p_keep
            // leaves named lines in place.
            LaneOf(p_name).Queue(new Entry { Clip = clip, Priority = 80 });
        }

        private static MissionSpeech LaneOf(string p_name) =>
            p_name != null && p_name.StartsWith("BET", StringComparison.OrdinalIgnoreCase) ? Betty : Dialog;

        public static void SayLine(string p_name) { if (!string.IsNullOrEmpty(p_name)) Say(p_name); }

        // With no voice the text is the only carrier of the line; with voice on the clip
        // plays and a line without a clip is dropped.
        public static void SayLine(string p_name, string p_text)
        {
            // Without text-carrying lines, only the voice path runs and p_text is ignored.
            if (!Host.Objectives.LinesCarryText) { SayLine(p_name); return; }
            // A 60-character text is cut to its first 51 characters, and the period below makes it
            // 52.
            string text = string.IsNullOrEmpty(p_text) ? "" : p_text.Length > 51 ? p_text.Substring(0, 51) : p_text;
            if (text.Length > 0) text = text + ".";        // always end in punctuation
            if (Audio.SpeechOn)
            {
                object clip = string.IsNullOrEmpty(p_name) ? null : Load(p_name);
                // With voice on, a line whose clip is missing is dropped even when it has text.
                if (clip == null) return;
                LaneOf(p_name).Queue(new Entry { Clip = clip, Priority = 80, Text = text });
            }
            else
            {
                if (text.Length == 0) return;
                // This entry has no clip and no Id, and Speak shows it because its Text is set and
                // speech is off.
                LaneOf(p_name).Queue(new Entry { Priority = 80, Text = text });
            }
        }

        public static void PlayVoiceVolumeTest()
        {
            if (Audio.SpeechOn)
                CockpitSound.PlaySample(Host.Anim.MapSoundId(54), 100, Audio.VoiceScale,
                    64, 592);
            else
                CockpitSound.PlaySample(Host.Anim.MapSoundId(84), 100, 1f, 64, 592);
        }

        /// <summary>
        /// A lane that has not been created yet counts as empty.
        /// </summary>
        public static bool QueueEmpty =>
            (s_betty == null || s_betty.queue.Count == 0) &&
            (s_dialog == null || s_dialog.queue.Count == 0);

        // p_keep: drop only sub-threshold entries; otherwise flush everything but the
        // playing line. The radio stays locked until the lanes are destroyed.
        public static bool Locked;
        /// <summary>
        /// Only the first call flushes, because it sets Locked; from then on Queue drops every new
        /// line until Destroyed has run on both lanes.
        /// </summary>
        public static void FlushSpeechQueue(bool p_keep)
        {
            if (Locked) return;
            Locked = true;
            s_betty?.Flush(p_keep);
            s_dialog?.Flush(p_keep);
        }
        private void Flush(bool pKeep)
        {
            if (queue.Count == 0) return;
            var head = queue[0];
            // The head is cut only if it came through QueueSpeechPrj (Id above 0) and its priority
            // is below 80. The next entry then becomes index 0, and the loop below leaves it
            // alone. Because speaking is now null, AdvanceSpeechQueue starts that entry.
            if (head.Id > 0 && head.Priority < 80)
            {
                // Cut the playing line when it is below the interrupt threshold.
                voice?.Stop();
                queue.RemoveAt(0);
                speaking = null;
                suffixDue = false;
                if (queue.Count == 0) return;
            }
            // Walking backwards keeps RemoveAt from shifting entries the loop has not visited yet.
            // Without p_keep, every waiting entry goes.
            for (int i = queue.Count - 1; i >= 1; i--)      // keep index 0 (playing line)
                if (!pKeep || (queue[i].Id > 0 && queue[i].Priority < 80))
                    queue.RemoveAt(i);
        }

        public static void QueueSpeech(int p_id, int p_suffix, int p_priority, bool p_betty = false)
            => QueueSpeechPrj(Host.Anim.MapSoundId(p_id), Host.Anim.MapSoundId(p_suffix), p_priority, p_betty);

        // Drops a line whose sample can't load; with no primary clip the suffix plays alone.
        public static void QueueSpeechPrj(int p_id, int p_suffix, int p_priority, bool p_betty = false)
        {
            // If only a suffix exists, it is promoted to the main line: p_id 0 with p_suffix 84
            // plays 84 with no suffix. If neither is positive, nothing is queued.
            if (p_id <= 0) { if (p_suffix <= 0) return; p_id = p_suffix; p_suffix = 0; }
            object clip = Host.Audio.SpeechClip(p_id);
            if (clip == null) return;               // can't load
            var entry = new Entry
            {
                Id = p_id,
                SuffixId = p_suffix > 0 ? p_suffix : 0,
                Suffix = p_suffix > 0 ? Host.Audio.SpeechClip(p_suffix) : null,
                Clip = clip,
                Priority = p_priority == -1 ? Host.Audio.SoundPriority(p_id) : p_priority,
            };
            // A suffix that fails to load is cleared, so duplicate matching treats the entry as
            // having no suffix and Speak doesn't set suffixDue.
            if (entry.Suffix == null) entry.SuffixId = 0;
            (p_betty ? Betty : Dialog).Queue(entry);
        }

        // ---- lanes ----------------------------------------
        private static MissionSpeech s_betty;
        private static MissionSpeech s_dialog;
        private static MissionSpeech Betty => s_betty ?? (s_betty = Create("Betty"));
        private static MissionSpeech Dialog => s_dialog ?? (s_dialog = Create("Mission dialog"));
        private static MissionSpeech Create(string pName)
        { var m = new MissionSpeech(); Host.Audio.AttachSpeechLane(m, pName); return m; }

        private void Queue(Entry pEntry)
        {
            if (Locked || queue.Count >= 8) return;   // locked or queue full -> dropped
            // An empty lane starts the line at once as the new head.
            if (queue.Count == 0)
            {
                queue.Add(pEntry);
                Speak(pEntry);
                return;
            }
            // The allowed number of waiting copies of this sound; -1 marks a line without an Id,
            // which can never match a queued Id.
            var id = pEntry.Id > 0 ? Host.Audio.SoundMaxCount(pEntry.Id) : -1;
            int inQueue = 0;
            for (int i = 1; i < queue.Count; i++)
            {
                var q = queue[i];
                // With a limit of 2, the first matching waiting entry makes inQueue 1 and passes,
                // and the second makes it 2 and drops the new line. Only entries ahead of the
                // insertion point are counted, because the loop returns as soon as it inserts.
                if (q.Id > 0 && q.Id == pEntry.Id && (q.SuffixId == 0 || q.SuffixId == pEntry.SuffixId) &&
                    (id == -1 || ++inQueue >= id))
                    return;                            // too many of this line queued
                // A strict less-than places the new entry after entries of equal priority.
                if (q.Priority < pEntry.Priority) { queue.Insert(i, pEntry); return; }
            }
            queue.Add(pEntry);
        }

        private void Speak(Entry pEntry)
        {
            speaking = pEntry;

            // No voice: show the text and hold it for a fixed reading time.
            if (pEntry.Text != null && !Audio.SpeechOn)
            {
                suffixDue = false;
                // Empty text shows nothing but is still held for the full time.
                if (pEntry.Text.Length > 0)
                    TimedOverlays.ShowInGameMessage(pEntry.Text, 0, 1810, 50);
                // Set to the same length as the on-screen message, so the next line waits until
                // the text has gone.
                pEntry.HoldUntil = Clock.g_currentClock + 1810;
                return;
            }
            suffixDue = pEntry.Suffix != null;
            Play(pEntry.Clip);
        }
        private void Play(object pClip)
        {
            // Stopping the previous handle keeps at most one voice playing per lane.
            voice?.Stop();
            voice = Host.Audio.PlayVoice(pClip,
                Audio.SpeechOn ? Audio.VoiceScale : 0f);
        }

        private static object Load(string pName) => Host.Audio.MissionLineClip(pName);

        public void AdvanceSpeechQueue()
        {
            // Nothing advances while a clip plays, so the suffix and the next line start only
            // after the current clip ends.
            if ((voice != null && voice.IsPlaying) || queue.Count == 0)
                return;
            if (speaking != null && speaking.HoldUntil != 0 &&
                Clock.g_currentClock < speaking.HoldUntil)
                return;                          // no-voice subtitle still being read
            if (speaking != null && suffixDue)
            {
                // suffixDue is cleared before the suffix plays so it plays only once, and the
                // entry stays at the head until the suffix ends.
                suffixDue = false;
                Play(speaking.Suffix);
                return;
            }
            // The head is removed only if it is the entry that spoke; after Flush cut the head,
            // speaking is null and the new head is kept and started.
            if (queue.Count > 0 && queue[0] == speaking) queue.RemoveAt(0);
            speaking = null;
            if (queue.Count > 0) Speak(queue[0]);
        }
        /// <summary>
        /// Clearing the static slot makes the next Betty or Dialog access create a fresh lane.
        /// Locked is released only when both lanes are gone.
        /// </summary>
        public void Destroyed() { voice?.Stop(); if (s_betty == this) s_betty = null; if (s_dialog == this) s_dialog = null; if (s_betty == null && s_dialog == null) Locked = false; }
    }

    // ---- RectTransition --------------
    public sealed class RectTransition
    {
        public int Duration;
        public Pane First, Second, Out;
        public bool Active, WasActive;
        public int Elapsed;
        /// <summary>
        /// Active, WasActive and Elapsed live on this instance, which is another transition when
        /// p_state was passed, so several transitions can share one running flag and clock.
        /// Duration, First, Second and Out stay per instance.
        /// </summary>
        private readonly RectTransition state;
        public const int AxisBoth = 0, AxisHorizontal = 1, AxisVertical = 2;

        public RectTransition(int p_duration, Pane p_first, Pane p_second, RectTransition p_state = null)
        { Duration = p_duration; First = p_first; Second = p_second; state = p_state ?? this; }

        public void Start()
        {
            state.Active = true;
            // Clearing WasActive makes the next Update set Out to the start rectangle and restart
            // Elapsed.
            state.WasActive = false;
        }
        public void Stop()
        {
            state.Active = false;
            state.WasActive = false;
        }
        public int StateElapsed { get => state.Elapsed; set => state.Elapsed = value; }

        public static Pane Lerp(Pane p_from, Pane p_to, Pane p_out, int p_t, int p_axis)
        {
            // AxisVertical leaves X untouched and AxisHorizontal leaves Y untouched; AxisBoth
            // moves all four edges. Pane is a value type, so p_out is a copy that gets its edges
            // set and is returned.
            if (p_axis != AxisVertical) { p_out.X0 = p_from.X0 + Fixed.Mul16(p_t, p_to.X0 - p_from.X0); p_out.X1 = p_from.X1 + Fixed.Mul16(p_t, p_to.X1 - p_from.X1); }
            if (p_axis != AxisHorizontal) { p_out.Y0 = p_from.Y0 + Fixed.Mul16(p_t, p_to.Y0 - p_from.Y0); p_out.Y1 = p_from.Y1 + Fixed.Mul16(p_t, p_to.Y1 - p_from.Y1); }
            return p_out;
        }

        public Pane? Update(bool p_reverse)
        {
            var up = state;
            Pane? result = null;
            bool active = up.Active;
            if (active)
            {
                Pane from = p_reverse ? Second : First, to = p_reverse ? First : Second;
                // The first active frame only snaps Out to the start and returns it; time starts
                // counting on the next frame.
                if (!up.WasActive) { Out = from; up.Elapsed = 0; }
                else
                {
                    up.Elapsed += Host.Cockpit.FrameTicks;
                    int t = Fixed.Div16(up.Elapsed, Duration);
                    // With Duration 200 and Elapsed 50, t is 16384 (a quarter), so an edge going
                    // from 0 to 100 lands at 25. On reaching 1.0, Out is the target, and Active
                    // turns false after this frame, so the next call returns null.
                    if (t >= 65536) { Out = to; up.Elapsed = 0; active = false; }
                    else Out = Lerp(from, to, Out, t, AxisBoth);
                }
                result = Out;
            }
            // WasActive takes Active's value from before this frame, so it becomes true after the
            // first active frame.
            up.WasActive = up.Active;
            up.Active = active;
            return result;
        }

        public Pane? UpdateByAxis(bool p_reverse)
        {
            var up = state;
            Pane? result = null;
            const int half = 32768;
            bool active = up.Active;
            if (active)
            {
                Pane from = p_reverse ? Second : First, to = p_reverse ? First : Second;
                // A forward run moves horizontally first and then vertically; a reverse run moves
                // vertically first.
                int axis = p_reverse ? AxisVertical : AxisHorizontal;
                int other = p_reverse ? AxisHorizontal : AxisVertical;
                if (!up.WasActive) { Out = from; up.Elapsed = 0; }
                else
                {
                    up.Elapsed += Host.Cockpit.FrameTicks;
                    int t = Fixed.Div16(up.Elapsed, Duration);
                    // half * 4 is 2.0, so each half of the time covers one axis completely. At t
                    // 16384 the first axis is halfway. The second half starts from a copy of the
                    // target, so the first axis is already finished.
                    if (t >= 65536) { Out = to; up.Elapsed = 0; active = false; }
                    else if (t <= half) Out = Lerp(from, to, from, Fixed.Mul16(t, half * 4L), axis);
                    else Out = Lerp(from, to, to, Fixed.Mul16(t - half, half * 4L), other);
                }
                result = Out;
            }
            up.WasActive = up.Active;
            up.Active = active;
            return result;
        }
    }

    public static class ScreenScale
    {
        /// <summary>
        /// Set once from the page size at type initialisation, and public so it can be changed
        /// later.
        /// </summary>
        public static int g_screenWidthMinus1 = Art.PageWidth - 1;
        public static int g_screenHeightMinus1 = Art.PageHeight - 1;

        /// <summary>
        /// Maps 0..319 and 0..199 onto 0..width-1 and 0..height-1. For a 640-pixel page, x 160
        /// gives Div16 32870, and 639 times that fraction gives 320.
        /// </summary>
        public static Pane LowResToScreen(Pane p_rect) => new Pane(
            Fixed.Mul16(g_screenWidthMinus1, Fixed.Div16(p_rect.X0, 319L)),
            Fixed.Mul16(g_screenHeightMinus1, Fixed.Div16(p_rect.Y0, 199L)),
            Fixed.Mul16(g_screenWidthMinus1, Fixed.Div16(p_rect.X1, 319L)),
            Fixed.Mul16(g_screenHeightMinus1, Fixed.Div16(p_rect.Y1, 199L)));

        public static (int x, int y) LowResPointToScreen(int p_x, int p_y) =>
            (Fixed.Mul16(g_screenWidthMinus1, Fixed.Div16(p_x, 319L)),
             Fixed.Mul16(g_screenHeightMinus1, Fixed.Div16(p_y, 199L)));

        /// <summary>
        /// The rectangle is given as fractions where 65536 is the full screen.
        /// </summary>
        public static Pane ScaleRectToScreen(Pane p_rect) => new Pane(
            Fixed.Mul16(g_screenWidthMinus1, p_rect.X0),
            Fixed.Mul16(g_screenHeightMinus1, p_rect.Y0),
            Fixed.Mul16(g_screenWidthMinus1, p_rect.X1),
            Fixed.Mul16(g_screenHeightMinus1, p_rect.Y1));

        public static Pane ScaleRectToFrame(Pane p_frame, Pane p_rect)
        {
            int width = p_frame.X1 - p_frame.X0;
            int height = p_frame.Y1 - p_frame.Y0;
            return new Pane(
                Fixed.Mul16(p_rect.X0, width) + p_frame.X0,
                Fixed.Mul16(p_rect.Y0, height) + p_frame.Y0,
                Fixed.Mul16(p_rect.X1, width) + p_frame.X0,
                Fixed.Mul16(p_rect.Y1, height) + p_frame.Y0);
        }

        /// <summary>
        /// Unlike ScaleRectToFrame, this returns offsets from the frame's top-left corner without
        /// adding the frame's origin.
        /// </summary>
        public static (int x, int y) ScalePointToFrame(Pane p_frame, int p_x, int p_y)
        {
            return (Fixed.Mul16(p_frame.X1 - p_frame.X0, p_x), Fixed.Mul16(p_frame.Y1 - p_frame.Y0, p_y));
        }
    }

    public static class ScreenFlash
    {
        /// <summary>
        /// Only its length is used here: it bounds palette indices to 0..19.
        /// </summary>
        public static readonly int[] g_paletteIds = new int[20];
        public static int g_basePalette;

        /// <summary>
        /// Resets only the base palette when statics persist without a domain reload; the flash
        /// state is reset by PlaneDestroyed.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => g_basePalette = 0;

        private const float PeakAlpha = 0.5f;

        private static bool s_shown;
        private static UnityEngine.Color s_color;
        private static int s_startTime, s_fadeIn, s_fadeBack;
        private static bool s_active, s_fadeOut;
        private static float s_fadeOutFrom, s_alpha;

        public static void PlaneDestroyed()
        {
            s_shown = false;
            s_color = default;
            s_startTime = s_fadeIn = s_fadeBack = 0;
            s_active = s_fadeOut = false;
            s_fadeOutFrom = s_alpha = 0f;
        }

        public static void SetPalettes(int p_basePalette)
        {
            Array.Clear(g_paletteIds, 0, g_paletteIds.Length);
            g_basePalette = p_basePalette;
        }
        public static void FlashZappedPalette() => StartPaletteFade(17, 362, 1);
        public static void FlashZappedPaletteLevel(int p_level)
        {
            // Level 5 gives 120 ticks and level 15 gives 362; levels above 15 are capped at 362.
            int duration = p_level > 15 ? 362 : (int)(p_level / 15f * 362f);
            StartPaletteFade(17, duration, 1);
        }
        public static void StartPaletteFlash(int p_offset, int p_duration, int p_mode)
            => StartPaletteFade(p_offset + g_basePalette, p_duration, p_mode);
        public static void StartPaletteFade(int p_palette, int p_duration, int p_mode)
        {
            // The unsigned cast also rejects negative palettes.
            if ((uint)p_palette >= g_paletteIds.Length) return;
            ShowPlane();
            // While a flash is still running, modes 1 and 2 are ignored, but mode 0 replaces it.
            if (Steps > 0 && p_mode != 0) return;   // first flash wins
            // Mode 1 fades in and back over half the duration each: 362 gives 181 up and 181 down.
            // Mode 2 jumps to peak and fades back. Mode 0 fades in and then holds at peak.
            if (p_mode == 1) p_duration >>= 1;
            s_color = ColorOf(p_palette);
            s_startTime = Clock.g_currentClock;
            s_fadeIn = p_mode == 2 ? 0 : p_duration;
            s_fadeBack = p_mode == 1 || p_mode == 2 ? p_duration : int.MaxValue;
            s_active = true;
            s_fadeOut = false;
        }

        // Change the base palette; palettes 12, 16 and 17 start their own flash, any
        // other fades the current flash out over p_duration.
        public static void FadeToBasePalette(int p_palette, int p_duration)
        {
            g_basePalette = p_palette;
            // These palettes start a held mode-0 flash, which a later FadeToBasePalette with
            // another palette fades out.
            bool lethal = p_palette == 12 || p_palette == 17 || p_palette == 16;
            if (lethal)
            { StartPaletteFade(p_palette, p_duration, 0); return; }
            ShowPlane();
            if (!s_active) return;
            // The fade-out starts from the alpha last produced by UpdatePaletteFade, not from the
            // peak.
            s_fadeOutFrom = s_alpha;
            s_startTime = Clock.g_currentClock;
            s_fadeIn = 0;
            // The minimum of 1 keeps the linear fade-out from dividing by zero.
            s_fadeBack = Mathf.Max(1, p_duration);
            s_fadeOut = true;
        }

        private static void ShowPlane()
        {
            if (s_shown) return;
            s_shown = true;
            Host.Cockpit.ShowFlashPlane();
        }

        public static int GetPaletteFadeSteps()
        {
            // Stays 0 until a flash call has shown the plane.
            if (!s_shown) return 0;
            return Steps;
        }

        private static int Steps
        {
            get
            {
                if (!s_active) return 0;
                int t = Clock.g_currentClock - s_startTime;
                // A held flash blocks new flashes only while it fades in; this separate branch
                // also avoids adding s_fadeIn to int.MaxValue.
                if (s_fadeBack == int.MaxValue)
                    return t < s_fadeIn ? 1 : 0;
                return t < s_fadeIn + s_fadeBack ? 1 : 0;
            }
        }

        private static UnityEngine.Color ColorOf(int p_palette)
        {
            switch (p_palette)
            {
                case 16: return UnityEngine.Color.black;
                case 17: return new UnityEngine.Color(1f, 0.03137255f, 0.03137255f);
                default: return UnityEngine.Color.clear;
            }
        }

        /// <summary>
        /// Rendering is what ends a flash: s_active is cleared here once the timeline has passed,
        /// and Steps reads it. Fractional render ticks give smooth alpha between clock ticks.
        /// </summary>
        private static float FlashAlpha(float p_renderTicks)
        {
            float alpha = 0f;
            if (s_active && s_fadeOut)
            {
                float t = p_renderTicks - s_startTime;
                if (t < s_fadeBack)
                    alpha = s_fadeOutFrom * (1f - t / s_fadeBack);
                else
                    s_active = s_fadeOut = false;
            }
            else if (s_active)
            {
                float tt = p_renderTicks - s_startTime;
                // For mode 1 with 362, tt 90.5 gives alpha 0.25, the peak 0.5 comes at 181, and tt
                // 271.5 is back at 0.25.
                if (tt < s_fadeIn) alpha = PeakAlpha * tt / Mathf.Max(1, s_fadeIn);
                else if (s_fadeBack == int.MaxValue) alpha = PeakAlpha;
                else if (tt < s_fadeIn + s_fadeBack) alpha = PeakAlpha * (1f - (tt - s_fadeIn) / Mathf.Max(1, s_fadeBack));
                else s_active = false;
            }
            return alpha;
        }

        public static UnityEngine.Color UpdatePaletteFade(float p_renderTicks)
        {
            // The colour's own alpha scales the result, so palettes mapped to clear stay
            // invisible.
            var c = new UnityEngine.Color(s_color.r, s_color.g, s_color.b, FlashAlpha(p_renderTicks) * s_color.a);
            // Saved so that FadeToBasePalette can start its fade-out from the current visible
            // level.
            s_alpha = c.a;
            return c;
        }
    }
}
