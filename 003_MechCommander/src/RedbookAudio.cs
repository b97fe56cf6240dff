using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Where the game keeps its audio tracks and plain audio files - and how one is opened</summary>
public static class RedbookAudio
{
    private static string cachedFolder;
    private static Dictionary<int, string> cachedTracks;

    /// <summary>
    /// Runs before scene load on each play session, so cached paths don't outlive a
    /// domain-reload-free restart of play mode.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        cachedFolder = null;
        cachedTracks = null;
    }

    /// <summary>The audio track an audio file is - its number in its name; or -1</summary>
    public static int TrackNumber(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        int first = -1;

        // The track's number: the first number in the name that isn't a lone 2 (a 2 only if there is
        // no other). Digits can follow letters as well (_SM25F0)
        for (int i = 0; i < name.Length; i++)
        {
            if (!char.IsDigit(name[i]))
                continue;

            // Digits past 10000 stop accumulating, so a long run of digits can't overflow int; the
            // number just stays at its first five-digit value.
            int number = 0;
            for (; i < name.Length && char.IsDigit(name[i]); i++)
                if (number < 10000)
                    number = (number * 10) + (name[i] - '0');

            // A lone 2 is skipped in favour of a later number: "MW2_Track05" gives 5, while
            // "Disc2" alone gives 2 as the fallback.
            if (number != 2)
                return number;

            // Only the first lone 2 is kept as the fallback; with no number at all the result
            // stays -1.
            if (first < 0)
                first = number;
        }

        return first;
    }

    /// <summary>Every audio in the folder, by the track it is (the first one for a track)</summary>
    public static Dictionary<int, string> Tracks(string folder)
    {
        Dictionary<int, string> tracks = new();

        if (string.IsNullOrEmpty(folder))
            return tracks;

        try
        {
            if (!Directory.Exists(folder))
                return tracks;

            // Extensions are scanned in list order, so when two files name the same track, the
            // earlier extension (.flac before .wav) is kept.
            foreach (string extension in Extensions)
                foreach (string file in Directory.GetFiles(folder, "*" + extension))
                {
                    if (!file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        continue; // The filesystem's patterns match longer extensions as well

                    int number = TrackNumber(file);
                    // Zero and -1 are never tracks; the first file found for a number keeps it.
                    if (number > 0 && !tracks.ContainsKey(number))
                        tracks[number] = file;
                }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is System.Security.SecurityException)
        {
            // An unmounted or unreachable place - no audio
        }

        return tracks;
    }

    /// <summary>Where a track's audio is, or null if there isn't one</summary>
    /// <remarks>A file (you can reach for) or an image's track, as "image|track"</remarks>
    public static string Track(int track)
    {
        return Track(track, MechWarriorGames.Current);
    }

    public static string Track(int track, MechWarriorGame p_game)
    {
        string folder = GameFiles.RedbookFolderOf(p_game);
        if (string.IsNullOrEmpty(folder))
        {
            // Disc images are only looked in for the current game; another game without a folder
            // has no tracks.
            if (p_game != MechWarriorGames.Current)
                return null;

            // The track inside the game's disc image
            DiscImage image = GameFiles.Root.Length > 0 ? GameFs.ImageOf(GameFiles.Root) : null;
            // The path is returned as image path, the mark, then the track number, e.g.
            // "game.cue|3"; LoadClip splits it at the last mark.
            return image?.AudioTrack(track) != null ? image.ImagePath + '|' + track : null;
        }

        // The cache holds one folder's listing; asking for another game's folder replaces it, and
        // files added later in the same folder aren't seen until the folder changes.
        if (folder != cachedFolder) // Another folder's tracks are read anew
        {
            cachedFolder = folder;
            cachedTracks = Tracks(folder);
        }

        return cachedTracks.TryGetValue(track, out string file) ? file : null;
    }

    /// <summary>Every audio extension the track files may have</summary>
    public static readonly string[] Extensions = { ".flac", ".wav", ".ogg", ".mp3" };

    /// <summary>Whether a file is FLAC - played through the managed decoder</summary>
    public static bool IsFlac(string file)
    {
        return file.EndsWith(".flac", StringComparison.OrdinalIgnoreCase);
    }

    private const char ImageTrackMark = '|';

    /// <summary>The audio type in Unity's terms</summary>
    public static AudioType AudioType(string file)
    {
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".ogg": return global::UnityEngine.AudioType.OGGVORBIS;
            case ".mp3": return global::UnityEngine.AudioType.MPEG;
            default:     return global::UnityEngine.AudioType.WAV;
        }
    }

    /// <summary>A track's clip - an image's, or a file's</summary>
    public static IEnumerator LoadClip(string file, Action<AudioClip> done)
    {
        int mark = file.LastIndexOf(ImageTrackMark);
        // A mark at index 0 would leave no image path, so only a mark after the start counts as an
        // image track.
        if (mark > 0)
        {
            // An image's audio track
            DiscImage image = GameFs.Mount(file.Substring(0, mark));
            DiscImage.Track track = int.TryParse(file.Substring(mark + 1), out int number)
                ? image?.AudioTrack(number) : null;
            if (track == null)
                Debug.LogWarning("RedbookAudio: " + file + ": no such audio track");
            // done is always called, with null when the track can't be found.
            done(track == null ? null : DiscImage.AudioClip(track, "Track " + number));
        }
        else if (IsFlac(file))
        {
            // The whole file is read and its header parsed off the main thread; the coroutine
            // polls each frame until it finishes.
            Task<FlacDecoder.Stream> open = Task.Run(() => FlacDecoder.Stream.Open(File.ReadAllBytes(file)));
            while (!open.IsCompleted)
                yield return null;

            FlacDecoder.Stream decoded = open.IsFaulted ? null : open.Result;
            // The clip is sized by the sample count, which AudioClip.Create takes as an int, so a
            // zero or over-int count can't make a clip.
            if (decoded == null || decoded.TotalSamples <= 0 || decoded.TotalSamples > int.MaxValue)
            {
                // No length to size the clip by
                Debug.LogWarning("RedbookAudio: " + file + ": not a readable FLAC file (or no"
                                 + " length in STREAMINFO) " + open.Exception?.GetBaseException().Message);
                done(null);
            }
            else
                done(StreamedClip(Path.GetFileNameWithoutExtension(file), decoded));
        }
        else
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType(file)))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("RedbookAudio: " + file + ": " + request.error);
                    done(null);
                    yield break;
                }

                done(DownloadHandlerAudioClip.GetContent(request));
            }
    }

    /// <summary>A clip that decodes a FLAC stream as it plays - starting over at its end</summary>
    private static AudioClip StreamedClip(string name, FlacDecoder.Stream stream)
    {
        // Unity may call the read and position callbacks from its audio thread, so both take the
        // same lock around the one stream.
        object gate = new object();
        return AudioClip.Create(name, (int)stream.TotalSamples, stream.Channels, stream.SampleRate, true,
            data =>
            {
                lock (gate)
                {
                    int filled = stream.Read(data, 0, data.Length);
                    // A read short of the buffer means the end was reached; the stream rewinds and
                    // fills the rest from the start, so playback loops without a gap.
                    while (filled < data.Length)
                    {
                        stream.Rewind();
                        int read = stream.Read(data, filled, data.Length - filled);
                        // A stream that yields nothing even after rewinding fills the rest with
                        // silence rather than looping forever.
                        if (read == 0)
                        {
                            Array.Clear(data, filled, data.Length - filled);
                            return;
                        }
                        filled += read;
                    }
                }
            },
            position =>
            {
                lock (gate)
                {
                    if (position == 0)
                        stream.Rewind();
                    else
                        stream.Seek(position);
                }
            });
    }
}
