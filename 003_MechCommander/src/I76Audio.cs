using UnityEngine;
using SoundConfig = Demech2.Audio;

// The game's ripped CD tracks: the shell's music and the mission runs. §4.11, §4.13.
public static class I76Music
{
    public const int ShellTrack = 15;
    public const int CreditsTrack = 16;

    // The monitor period of a mission run: once the run has played through, it
    // starts over at the next full minute. §4.13.
    private const float MonitorPeriod = 60f;
    private static IShellSong song;

    public static bool Playing { get { return song != null; } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        song = null;
    }

    // Play the rip of a track. p_always: plays regardless of the in-game music
    // setting.
    public static void Play(int track, bool p_always = true)
    {
        // Stopping first means a call that ends up playing nothing still silences the previous
        // song.
        Stop();
        // With p_always false, a Music setting of 0 or 1 leaves the music off after the stop
        // above.
        if (!p_always && I76Settings.Music < 2)
        {
            return;
        }
        string path = I76Files.Track(track);
        if (path == null)
        {
            Debug.Log("I76Music: no rip of track " + track + " in " + I76Files.Audio);
            return;
        }
        // The volume is a callback, so the sequence reads SoundConfig.MusicScale each time it asks
        // rather than once here.
        song = new ShellAudioSequence(path, null, () => SoundConfig.MusicScale);
        song.Start();
    }

    // A mission's run: from the track up to 14 (a track from 15 up plays alone),
    // then tracks 2-14 over and over, each round starting on the monitor period.
    // §4.13.
    public static void PlayMission(int track)
    {
        Stop();
        // Tracks 0 and 1 start no run; song stays null, so Playing reads false.
        if (track < 2)
        {
            Debug.Log("I76Music: mission track " + track + " plays nothing");
            return;
        }
        // A track below 15 runs on to 14; a track of 15 or more runs alone. Example:
        // PlayMission(9) plays 9 to 14, then loops 2 to 14.
        var run = new I76TrackRun(track, track < ShellTrack ? 14 : track, 2, 14,
            MonitorPeriod);
        song = run;
        run.Start();
    }

    public static void Stop()
    {
        song?.Dispose();
        song = null;
    }

    public static void Pause()
    {
        song?.Stop();
    }

    public static void Resume()
    {
        song?.Resume();
    }

    // Apply the master volume to what's playing now.
    public static void ApplyVolume()
    {
        // Only a mission run takes a new volume here; the shell song is left as it is.
        if (song is I76TrackRun run)
        {
            run.SetVolume(SoundConfig.MusicScale);
        }
    }
}

// Plays a run of audio tracks in order, then loops the given range. period, when
// above zero, is the monitor: a finished run waits for the next ring of that many
// seconds before it starts over. §4.13.
public sealed class I76TrackRun : IShellSong, System.IDisposable
{
    private readonly Player player;

    public I76TrackRun(int p_first, int p_last, int p_loopFirst = -1, int p_loopLast = -1,
        float p_period = 0f)
    {
        // Each run owns its own GameObject, and Dispose destroys it with the clip it holds.
        player = new GameObject("I76TrackRun").AddComponent<Player>();
        player.first = p_first;
        player.last = p_last;
        // A negative loop bound falls back to the first run's bound, so the default loops the
        // whole first run.
        player.loopFirst = p_loopFirst < 0 ? p_first : p_loopFirst;
        player.loopLast = p_loopLast < 0 ? p_last : p_loopLast;
        player.period = p_period;
        Object.DontDestroyOnLoad(player.gameObject);
    }

    public bool IsPlaying { get { return player != null && player.wanted; } }

    public void Start()
    {
        if (player == null)
        {
            return;
        }
        player.wanted = true;
        // The first monitor ring is one period after the start, not one period after the run ends.
        player.nextCheck = Time.realtimeSinceStartup + player.period;
        player.Begin(player.first);
    }

    public void Stop()
    {
        if (player != null && player.source != null)
        {
            player.source.Pause();
        }
    }

    public void Resume()
    {
        if (player != null && player.source != null)
        {
            player.source.UnPause();
        }
    }

    public void SetVolume(float p_volume)
    {
        if (player != null && player.source != null)
        {
            player.source.volume = p_volume;
        }
    }

    public void Dispose()
    {
        if (player != null)
        {
            // The destroy lands at the end of the frame, and Player.OnDestroy frees the loaded
            // clip.
            Object.Destroy(player.gameObject);
        }
    }

    // Decodes and plays the tracks on its own object, ignoring the listener's pause.
    protected internal sealed class Player : MonoBehaviour
    {
        public int first;
        public int last;
        public int loopFirst;
        public int loopLast;
        public float period;
        public float nextCheck;
        public bool wanted;
        public AudioSource source;
        private int track;
        private int loading;
        private bool started;

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            // ignoreListenerPause keeps the music under the source's own control when
            // AudioListener.pause is set.
            source.ignoreListenerPause = true;
        }

        public void Begin(int p_track)
        {
            // At most last - first + 1 tracks are tried, wrapping from last back to first. If none
            // has a rip, wanted goes false and the run stops for good.
            for (int skipped = 0; skipped <= last - first; skipped++)
            {
                var source = I76Files.Track(p_track);
                if (source != null)
                {
                    track = p_track;
                    started = false;
                    // Every load takes a new ticket, so a clip that arrives after a newer Begin is
                    // dropped in Loaded.
                    int ticket = ++loading;
                    StartCoroutine(RedbookAudio.LoadClip(source, clip => Loaded(ticket, clip)));
                    return;
                }
                Debug.Log("I76Music: no rip of track " + p_track + " in " + I76Files.Audio);
                p_track = p_track >= last ? first : p_track + 1;
            }
            // Only reached when no track in the range has a rip.
            wanted = false;
        }

        private void Loaded(int p_ticket, AudioClip p_clip)
        {
            if (p_ticket != loading)
            {
                return;
            }
            if (p_clip == null)
            {
                // A failed decode ends the run rather than skipping to the next track.
                wanted = false;
                return;
            }
            if (source.clip != null)
            {
                // The old clip is freed by hand before it is replaced, because clips made at run
                // time are not unloaded by themselves.
                Destroy(source.clip);
            }
            source.clip = p_clip;
            source.volume = SoundConfig.MusicScale;
            source.Play();
            started = true;
        }

        private void Update()
        {
            // Rings that pass while a track still plays are missed, so the round waits for a later one.
            if (period > 0f && source.isPlaying)
            {
                while (nextCheck <= Time.realtimeSinceStartup)
                {
                    nextCheck += period;
                }
            }
            // A track counts as finished only once it has stopped and its time is back at 0 or at
            // the clip's end. A pause keeps the time mid-clip, so a paused track is never skipped.
            if (!wanted || !started || source.isPlaying || source.time > 0f && source.time < source.clip.length)
            {
                return;
            }
            // Wait while the window is out of focus.
            if (!Application.isFocused)
            {
                return;
            }
            if (track < last)
            {
                Begin(track + 1);
                return;
            }
            // With a period, the next round waits for the next ring. The loop skips any rings
            // already missed: with period 60, checks at 60 and a run ending at 130 wait until 180.
            if (period > 0f)
            {
                if (Time.realtimeSinceStartup < nextCheck)
                {
                    return;
                }
                while (nextCheck <= Time.realtimeSinceStartup)
                {
                    nextCheck += period;
                }
            }
            // After the first round, later rounds play only the loop range.
            first = loopFirst;
            last = loopLast;
            Begin(first);
        }

        private void OnDestroy()
        {
            if (source != null && source.clip != null)
            {
                Destroy(source.clip);
            }
        }
    }
}
