using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>The mods' sound replacements - a mod's file of a stock sound's name plays in its stead</summary>
/// <remarks>.wav and .flac files decode when first asked for; .ogg and .mp3 only through Preload, by
/// Unity's own loader.</remarks>
public static class SoundMods
{
    /// <summary>The project's folder for sounds</summary>
    public const string PrjFolder = "SNDS";

    /// <summary>The mods' root for the global database's sounds</summary>
    public const string GblSoundRoot = "DBSOUND.MW2";

    /// <summary>Interstate '76's own archive</summary>
    public const string I76Root = "I76.ZFS";

    /// <summary>The kinds of sound file a mod may hold</summary>
    public static readonly string[] Extensions = { ".wav", ".ogg", ".mp3", ".flac" };

    /// <summary>The project's own forms of a sound's file</summary>
    private static readonly string[] PrjForms = { ".SFL", ".WAV" };

    /// <summary>Interstate '76's own forms of one</summary>
    private static readonly string[] I76Forms = { ".wav", ".gpw" };

    /// <summary>
    /// No extra forms: database sounds are sought only by their item number.
    /// </summary>
    private static readonly string[] NoForms = new string[0];

    private sealed class Loaded
    {
        public AudioClip Clip; // Null: a decode attempt that failed - not retried per play
        /// <summary>
        /// Compared with the file's current write time by Preload to tell a changed file.
        /// </summary>
        public DateTime Written; // The file's - a later one means the file is new
    }

    private static readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The file a sound found, by root, folder and name - null if none</summary>
    private static readonly Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        loaded.Clear();
        found.Clear();
    }

    /// <summary>The mod sound for a project's sound - null if none replaces it</summary>
    public static AudioClip Prj(string p_name)
    {
        // Each call hands back the shared clip itself, unlike Item and I76, which return copies.
        return string.IsNullOrEmpty(p_name) ? null : Shared(Find("MW2.PRJ", PrjFolder, p_name, PrjForms));
    }

    /// <summary>A database sound's clip - or null: no such item, no such file in the mods, or it wasn't preloaded</summary>
    /// <remarks>A copy of its own for each call</remarks>
    public static AudioClip Item(MW2Database p_database, int p_item)
    {
        if (p_database == null || p_item < 1)
            return null;

        // The mods' folder for the database's sounds, by the item's number
        (string root, string folder) = DatabaseFolder(p_database);
        return Copy(Shared(Find(root, folder, p_item.ToString(CultureInfo.InvariantCulture), NoForms)));
    }

    private static (string, string) DatabaseFolder(MW2Database p_database)
    {
        ShellMain shell = ShellMain.Instance;
        // A database other than the shell's is taken for the global database, whose sounds live
        // under their own root.
        if (shell != null && p_database != shell.Database)
            return (GblSoundRoot, string.Empty);

        if (MechWarriorGames.IsInterstate76(MechWarriorGames.Current))
            return (I76Root, I76DatabaseFolder);

        return ("DATABASE.MW2", string.Empty);
    }

    private static string I76DatabaseFolder => MechWarriorGames.IsNitro
        ? "DATABASE.TVF" : "DATABASE.MW2";

    /// <summary>Interstate '76's game sound, by its name - a copy of its own</summary>
    public static AudioClip I76(string p_name)
    {
        return string.IsNullOrEmpty(p_name) ? null : Copy(Shared(Find(I76Root, string.Empty, p_name, I76Forms)));
    }

    /// <summary>The playable file for p_name in the mods - null if none</summary>
    /// <remarks>Sought as the name itself, the name without its extension, then the name with each of the
    /// given forms - the first one a mod has a file for wins</remarks>
    private static string Find(string p_root, string p_folder, string p_name, string[] p_forms)
    {
        // Only the name after the last slash or backslash is used, so "sfx\\boom.wav" and
        // "boom.wav" share one lookup.
        string file = p_name.Substring(p_name.LastIndexOfAny(new[] { '/', '\\' }) + 1);

        // Misses are cached as null too, so a sound no mod replaces isn't sought again until
        // Preload clears the map.
        string key = p_root + '/' + p_folder + '/' + file;
        if (found.TryGetValue(key, out string hit))
            return hit;

        string basis = Path.GetFileNameWithoutExtension(file);

        // For "boom.wav" with the project forms: boom.wav, boom, boom.SFL, boom.WAV; with no
        // extension, file and basis are the same and the duplicate is skipped.
        var candidates = new List<string> { file, basis };
        foreach (string form in p_forms)
            candidates.Add(basis + form);

        // The first name a mod has a file for wins - each name asked once
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string best = null;
        foreach (string candidate in candidates)
        {
            // A name of only an extension gives an empty basis, which is skipped.
            if (candidate.Length == 0 || !seen.Add(candidate))
                continue;

            best = Mods.Replacement(p_root, Under(p_folder, candidate), Extensions);
            if (best != null)
                break;
        }

        return found[key] = best;
    }

    /// <summary>A name under a folder - p_name with the folder, or p_name alone</summary>
    private static string Under(string p_folder, string p_name)
    {
        return p_folder.Length <= 0 ? p_name : p_folder + '/' + p_name;
    }

    /// <summary>A clip of its own with a shared clip's samples - the shared one stays untouched</summary>
    private static AudioClip Copy(AudioClip p_clip)
    {
        if (p_clip == null)
            return null;

        // GetData needs room for every channel: a 1000-sample stereo clip takes 2000 floats.
        float[] samples = new float[p_clip.samples * p_clip.channels];
        p_clip.GetData(samples, 0);

        // A non-streamed clip, so its samples are set at once and changing it leaves the shared
        // clip alone.
        AudioClip copy = AudioClip.Create(p_clip.name, p_clip.samples, p_clip.channels, p_clip.frequency, false);
        copy.SetData(samples, 0);
        return copy;
    }

    /// <summary>The decoded clip for a sound file - decoded once, then shared; null if the file won't play</summary>
    private static AudioClip Shared(string p_file)
    {
        if (p_file == null)
            return null;

        if (loaded.TryGetValue(p_file, out Loaded cached))
            return cached.Clip != null ? cached.Clip : null; // Null if it's failed - failures aren't retried per play

        AudioClip clip = DecodeNow(p_file);
        loaded[p_file] = new Loaded { Clip = clip, Written = WrittenTime(p_file) };
        return clip;
    }

    private static DateTime WrittenTime(string p_file)
    {
        try { return File.GetLastWriteTimeUtc(p_file); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { return DateTime.MinValue; }
    }

    /// <summary>Keeps a clip from being unloaded as an unused asset</summary>
    private static AudioClip Keep(AudioClip p_clip)
    {
        if (p_clip != null)
            p_clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        return p_clip;
    }

    /// <summary>Decodes a .wav or .flac file at once - other kinds play only once preloaded</summary>
    private static AudioClip DecodeNow(string p_file)
    {
        string name = Path.GetFileName(p_file);

        try
        {
            if (p_file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                return Keep(RiffWave.ToClip(File.ReadAllBytes(p_file), name));

            if (RedbookAudio.IsFlac(p_file))
                return Keep(FromFlac(File.ReadAllBytes(p_file), name));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("SoundMods: " + p_file + ": " + ex.Message);
            return null;
        }

        // Ogg and mp3 wait for Preload's Unity decode (Load) - a play that comes first: the original
        Debug.LogWarning("SoundMods: " + p_file + " wasn't preloaded: the original plays");
        return null;
    }

    /// <summary>A clip of a FLAC file's bytes - null if they won't decode</summary>
    private static AudioClip FromFlac(byte[] p_data, string p_name)
    {
        float[] samples;
        int channels, rate;
        return FlacDecoder.Decode(p_data, out samples, out channels, out rate)
                   ? FromSamples(samples, channels, rate, p_name) : null;
    }

    /// <summary>A clip of decoded interleaved samples</summary>
    private static AudioClip FromSamples(float[] p_samples, int p_channels, int p_rate, string p_name)
    {
        // Fewer samples than channels would give a zero-length clip, which AudioClip.Create
        // rejects.
        if (p_samples == null || p_channels < 1 || p_rate < 1 || p_samples.Length < p_channels)
            return null;

        // The clip's length is per channel
        AudioClip clip = AudioClip.Create(p_name, p_samples.Length / p_channels, p_channels, p_rate, false);
        clip.SetData(p_samples, 0);
        return clip;
    }

    /// <summary>Decodes every mod sound ahead of play - one at a time, telling its progress</summary>
    /// <remarks>Files already decoded and unchanged since are kept</remarks>
    public static IEnumerator Preload(Action<string> p_status = null)
    {
        // The decodes are kept - which file a sound finds is sought anew
        var found = SoundMods.found;
        // The cached lookups are dropped, so mods added or removed since are seen; decoded clips
        // stay.
        found.Clear();

        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Collect("MW2.PRJ", PrjFolder, PrjForms, null, files, seen);

        // Interstate '76's own sounds
        Collect(I76Root, string.Empty, I76Forms, null, files, seen);

        if (MechWarriorGames.IsInterstate76(MechWarriorGames.Current))
            // The database's sounds, by item number
            CollectItems(I76Root, I76DatabaseFolder, I76Files.Database, files, seen);
        else
        {
            CollectItems("DATABASE.MW2", string.Empty, GameFiles.Database, files, seen);
            if (MechWarriorGames.Current == MechWarriorGame.Mw2Merc)
                // The global database's sounds as well
                CollectItems(GblSoundRoot, string.Empty, GameFiles.Locate(GblSoundRoot), files, seen);
        }

        // Files not decoded yet, failed before, or written since
        var stale = new List<string>();
        foreach (string file in files)
            if (!loaded.TryGetValue(file, out Loaded held) || held.Clip == null || held.Written != WrittenTime(file))
                stale.Add(file);

        for (int i = 0; i < stale.Count; i++)
        {
            p_status?.Invoke("Loading mod sounds " + (i + 1) + "/" + stale.Count);
            string file = stale[i];

            AudioClip decoded = null;
            yield return Load(file, result => decoded = result);

            // The file's former clip goes
            if (loaded.TryGetValue(file, out Loaded old) && old.Clip != null && old.Clip != decoded)
                UnityEngine.Object.Destroy(old.Clip);

            loaded[file] = new Loaded { Clip = Keep(decoded), Written = WrittenTime(file) };
        }
    }

    /// <summary>Every sound file the mods hold under one root and folder - the winning file for each name</summary>
    private static void Collect(string p_root, string p_folder, string[] p_forms, Func<string, bool> p_accept, List<string> r_files, HashSet<string> r_seen)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The names every mod's folder holds: a sound file's name without its extension, and a file of
        // no extension or of one of the given forms by its whole name
        foreach (string packed in Mods.LoadOrder)
        {
            string folder = Path.Combine(GameFiles.ModsFolder, packed, p_root, p_folder);

            try
            {
                if (!Directory.Exists(folder))
                    continue;

                foreach (string file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    string extension = Path.GetExtension(name);

                    // A sound file is listed by its name without the extension, since Replacement
                    // adds the extensions back.
                    if (Array.Exists(Extensions, e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)))
                    {
                        found.Add(Path.GetFileNameWithoutExtension(name));
                        continue;
                    }

                    // Files of no extension or a stock form are listed by their whole name, as
                    // Find would seek them.
                    if (extension.Length == 0 || Array.Exists(p_forms, f => string.Equals(f, extension, StringComparison.OrdinalIgnoreCase)))
                        found.Add(name);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                Debug.LogWarning("SoundMods: " + folder + ": " + ex.Message);
            }
        }

        foreach (string name in found)
        {
            if (p_accept != null && !p_accept(name))
                continue;

            // The file that wins for the name, each one listed once
            string file = Mods.Replacement(p_root, Under(p_folder, name), Extensions);
            // r_seen keeps a file named under two roots or names from being decoded twice.
            if (file != null && r_seen.Add(file))
                r_files.Add(file);
        }
    }

    /// <summary>A database's sounds in the mods - files named by an item's number</summary>
    /// <remarks>Only items the database holds as RIFF data</remarks>
    private static void CollectItems(string p_root, string p_folder, string p_path, List<string> r_files, HashSet<string> r_seen)
    {
        if (string.IsNullOrEmpty(p_path) || !GameFs.FileExists(p_path))
            return;

        MW2Database database;
        // A database that won't open means none of its item sounds are preloaded, but the other
        // roots still are.
        try { database = new MW2Database(p_path); }
        catch (Exception ex)
        {
            Debug.LogWarning("SoundMods: " + p_path + " could not be opened: " + ex.Message);
            return;
        }

        using (database)
            Collect(p_root, p_folder, NoForms,
                name =>
                {
                    // NumberStyles.None admits digits only, so names like "+5" or " 5" aren't
                    // taken for items.
                    if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int item))
                        return false;

                    byte[] data = database.GetItem(item);
                    // Only items whose data begins with the RIFF tag are sound items; shorter data
                    // is rejected before indexing.
                    return data != null && data.Length >= 4
                           && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F';
                }, r_files, r_seen);
    }

    /// <summary>Decodes a sound file into a playable clip - FLAC through the managed decoder, the rest by Unity's own loader</summary>
    private static IEnumerator Load(string p_file, Action<AudioClip> p_done)
    {
        string name = Path.GetFileName(p_file);

        if (RedbookAudio.IsFlac(p_file))
        {
            Task<(bool, float[], int, int)> decode = Task.Run(() =>
            {
                float[] samples;
                int channels, rate;
                bool ok = FlacDecoder.Decode(File.ReadAllBytes(p_file), out samples, out channels, out rate);
                return (ok, samples, channels, rate);
            });
            while (!decode.IsCompleted)
                yield return null;

            if (decode.IsFaulted || !decode.Result.Item1)
            {
                Debug.LogWarning("SoundMods: " + p_file + ": not a readable FLAC file "
                                 + decode.Exception?.GetBaseException().Message);
                p_done(null);
            }
            else
                p_done(FromSamples(decode.Result.Item2, decode.Result.Item3, decode.Result.Item4, name));
        }
        else
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                new Uri(p_file).AbsoluteUri, RedbookAudio.AudioType(p_file)))
            {
                DownloadHandlerAudioClip handler = (DownloadHandlerAudioClip)request.downloadHandler;
                handler.streamAudio = false; // Loaded whole
                // Without decompression the clip's samples couldn't be read by GetData, which Copy
                // needs.
                handler.compressed = false; // Decompressed, so its samples can be read

                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("SoundMods: " + p_file + ": " + request.error);
                    p_done(null);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // Content may still be decoding after the request completes; it's polled each
                // frame until it settles.
                while (clip != null && clip.loadState == AudioDataLoadState.Loading)
                    yield return null;

                if (clip == null || clip.loadState != AudioDataLoadState.Loaded)
                {
                    Debug.LogWarning("SoundMods: " + p_file + " couldn't be decoded");
                    p_done(null);
                    yield break;
                }

                clip.name = name;
                p_done(clip);
            }
    }
}
