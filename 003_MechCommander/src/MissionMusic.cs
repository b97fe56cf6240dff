using System.Collections;
using Demech2;
using UnityEngine;
using SoundConfig = Demech2.Audio;

/// <summary>The mission's soundtrack: the track number comes from the mission project's
/// "MUS" resource and plays looped while CD audio is enabled in the audio flags. Menus
/// can pause or hold the track and resume it where it was.</summary>
public sealed class MissionMusic : MonoBehaviour
{
    private static MissionMusic s_instance;
    /// <summary>
    /// -1 means no playable track; every audio call checks it before touching the source.
    /// </summary>
    private static int s_cdTrack = -1;
    private static bool s_started;
    private static int s_musicResource = -1;
    private static bool s_paused;

    private AudioSource source;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => Reset(-1);

    /// <summary>Drop the component and its host so the next mission builds fresh.</summary>
    public static void Reset(int p_musicResource)
    {
        if (s_instance != null)
        {
            // Destroy is deferred, so s_instance is cleared here at once to keep later calls off
            // the dying object.
            Object.Destroy(s_instance.gameObject);
        }
        s_instance = null;
        s_started = false;
        s_cdTrack = -1;
        s_paused = false;
        s_menuHeld = false;

        s_musicResource = p_musicResource;
    }

    /// <summary>Play the mission's music. The "MUS" resource is read only on the first call
    /// after a reset.</summary>
    public static void Start()
    {
        if (!s_started)
        {
            s_started = true;

            // A resource number of zero or less, or a missing project, means no music.
            byte[] data = s_musicResource > 0 && AssetSource.World.Prj != null ? PrjCache.Resource(AssetSource.World.Prj, "MUS", s_musicResource) : null;
            if (data == null)
            {
                return;
            }
            string[] tokens = System.Text.Encoding.ASCII
                .GetString(data)
                .Trim('\0', ' ', '\r', '\n')
                .Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Only the first whitespace-separated token counts; text that is not a number leaves
            // no track.
            if (tokens.Length == 0 || !int.TryParse(tokens[0], out s_cdTrack))
            {
                s_cdTrack = -1;
            }
        }

        string file = TrackFile(s_cdTrack);
        if (file == null)
        {
            s_cdTrack = -1;
        }
        // Bit 8 of SimFlags enables CD audio; with it off the track number is kept but nothing
        // plays.
        if (file != null && (Audio.Live.SimFlags & 8) != 0)
        {
            Instance.Play(file);
        }
    }

    /// <summary>Pause the track, to be resumed where it was.</summary>
    public static void Pause()
    {
        if (s_paused)
        {
            return;
        }
        // s_paused is set even when no source exists, so a track that loads later still starts
        // paused.
        if (s_cdTrack != -1 && (Audio.Live.SimFlags & 8) != 0 && s_instance != null)
        {
            s_instance.source.Pause();
        }
        s_paused = true;
    }

    public static void Resume()
    {
        if (!s_paused)
        {
            return;
        }
        if (s_cdTrack != -1 && (Audio.Live.SimFlags & 8) != 0 && s_instance != null)
        {
            s_instance.source.UnPause();
        }
        s_paused = false;
    }

    /// <summary>Stop the track and drop any menu hold.</summary>
    public static void Stop()
    {
        if (s_cdTrack != -1 && s_instance != null)
        {
            s_instance.source.Stop();
            // Clearing held stops a later lift of the menu hold from restarting the stopped track.
            s_instance.held = false;
        }
    }

    /// <summary>While a menu is up, the track is stopped and its position remembered;
    /// lifting the hold plays it on from that position.</summary>
    public static void HoldForMenu(bool p_held)
    {
        if (s_menuHeld == p_held)
        {
            return;
        }
        s_menuHeld = p_held;
        if (s_instance == null)
        {
            return;
        }
        AudioSource track = s_instance.source;
        if (p_held)
        {
            // A clip that is neither playing nor paused is not held, so lifting the hold does not
            // start it.
            if (track.clip == null || (!track.isPlaying && !s_paused))
            {
                return;
            }
            s_instance.heldAt = track.timeSamples;
            s_instance.held = true;
            track.Stop();
        }
        else if (s_instance.held)
        {
            s_instance.held = false;
            // Play is called before timeSamples is set, so playback resumes at the remembered
            // position instead of the start.
            track.Play();
            track.timeSamples = s_instance.heldAt;
            // A track that was paused before the menu comes back still paused.
            if (s_paused)
            {
                track.Pause();
            }
        }
    }

    private static bool s_menuHeld;

    private bool held;

    private int heldAt;

    /// <summary>The loaded file's name, so the track is not reloaded from disk over and
    /// over again.</summary>
    private string playing;

    /// <summary>
    /// Track numbers below 1 have no file.
    /// </summary>
    private static string TrackFile(int p_track) => p_track >= 1 ? RedbookAudio.Track(p_track, AssetSource.World.Game) : null;

    private static MissionMusic Instance
    {
        get
        {
            if (s_instance != null)
            {
                return s_instance;
            }

            GameObject host = new GameObject("MissionMusic");
            s_instance = host.AddComponent<MissionMusic>();
            s_instance.source = host.AddComponent<AudioSource>();
            s_instance.source.playOnAwake = false;
            // The track restarts from the top at its end.
            s_instance.source.loop = true;
            s_instance.source.spatialBlend = 0;
            // The listener's pause must not take the music with it.
            s_instance.source.ignoreListenerPause = true;
            // Unsubscribed in OnDestroy so a destroyed instance is not called back.
            AudioConfig.Restarted += s_instance.Replay;
            return s_instance;
        }
    }

    private void Play(string p_file)
    {
        if (playing == p_file)
        {
            // Asking again for the track already loaded only restarts it, and only when it is
            // neither paused nor held.
            if (!source.isPlaying && !s_paused && !held)
            {
                source.Play();
            }
            return;
        }
        playing = p_file;
        // The clip loads asynchronously; a track that lands while a menu holds the music
        // is held with it.
        StartCoroutine(LoadAndPlay(p_file));
    }

    private IEnumerator LoadAndPlay(string p_file)
    {
        AudioClip clip = null;
        yield return RedbookAudio.LoadClip(p_file, c => clip = c);
        if (clip == null)
        {
            yield break;
        }
        // Only the most recent request plays; a late earlier clip is destroyed so it does not
        // leak.
        if (playing != p_file) // a newer track asked for meanwhile
        {
            Object.Destroy(clip);
            yield break;
        }
        Begin(clip);
    }

    private void Begin(AudioClip p_clip)
    {
        if (source.clip != null && source.clip != p_clip)
        {
            // The old clip is destroyed because every clip comes from its own load.
            Object.Destroy(source.clip);
        }
        source.clip = p_clip;
        if (s_menuHeld)
        {
            // A clip that arrives during a menu hold is held at its start and plays once the hold
            // lifts.
            heldAt = 0;
            held = true;
            return;
        }
        source.Play();
        if (s_paused)
        {
            source.Pause();
        }
    }

    /// <summary>
    /// Applied every frame so music volume changes take effect at once.
    /// </summary>
    private void Update() => source.volume = SoundConfig.MusicScale;

    /// <summary>Plays the track again after the audio configuration restarts, unless it is
    /// paused or held.</summary>
    private void Replay()
    {
        if (source.clip == null || s_paused || held)
        {
            return;
        }
        source.Play();
    }

    private void OnDestroy()
    {
        AudioConfig.Restarted -= Replay;
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
