using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>Locates the game's data files and remembers where the user put the game.</summary>
public static class GameFiles
{
    static string root;
    static bool? valid;
    static bool mekFolderChecked;
    static GameEdition? edition;
    /// <summary>Every remembered install folder, by game and edition. MW2's are keyed by the
    /// edition alone.</summary>
    static Dictionary<string, string> paths;
    static GameEdition? lastEdition;
    /// <summary>The last game picked, remembered separately from the edition.</summary>
    static MechWarriorGame? lastGame;
    /// <summary>The CD music folder, remembered per game.</summary>
    static Dictionary<string, string> redbookFolders;
    /// <summary>The remembered Interstate '76 install folder, or null.</summary>
    static string i76Folder;
    /// <summary>The remembered Nitro Riders install folder, or null.</summary>
    static string nitroFolder;

    /// <summary>The smallest MW2.PRJ that is accepted as the catalog.</summary>
    const long MinPrjBytes = 1L << 20; // 1 MiB.

    /// <summary>True once an edition has been chosen this run.</summary>
    public static bool EditionChosen { get; private set; }

    /// <summary>Forgets the one-time edition choice, so the next game picker asks again.</summary>
    public static void ForgetEdition()
    {
        EditionChosen = false;
    }

    /// <summary>Clears the cached state when play starts, as statics survive between runs in
    /// the Editor.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        root = null;
        valid = null;
        mekFolderChecked = false;
        edition = null;
        paths = null;
        lastEdition = null;
        lastGame = null;
        redbookFolders = null;
        i76Folder = null;
        nitroFolder = null;
        EditionChosen = false;
        // The name cache is cleared in place because the field is readonly; the other statics are
        // reset to null so settings reload on the next access.
        nameIndexes.Clear();
    }

    /// <summary>The edition whose folder is in force — the edition last selected, read from the
    /// setting file the first time.</summary>
    public static GameEdition Edition
    {
        get
        {
            if (edition == null)
            {
                LoadSettings();
                // With no saved last edition, Classic is used.
                edition = lastEdition ?? GameEdition.Classic;
            }
            return edition.Value;
        }
    }

    /// <summary>The edition used last.</summary>
    public static GameEdition? LastEdition
    {
        get
        {
            LoadSettings();
            return lastEdition;
        }
    }

    /// <summary>The folder remembered for <paramref name="e"/> under the game in use, or blank.</summary>
    public static string SavedPath(GameEdition e)
    {
        return SavedPath(MechWarriorGames.Current, e);
    }


    /// <summary>The folder remembered for <paramref name="e"/> under <paramref name="game"/>, or
    /// blank.</summary>
    public static string SavedPath(MechWarriorGame game, GameEdition e)
    {
        LoadSettings();
        string path;
        return paths.TryGetValue(PathKey(game, e), out path) ? path : string.Empty;
    }

    /// <summary>Every game, edition and folder that has one saved, for the editions the game
    /// is on.</summary>
    public static List<(MechWarriorGame, GameEdition, string)> SavedInstalls()
    {
        var all = new List<(MechWarriorGame, GameEdition, string)>();
        foreach (MechWarriorGame game in MechWarriorGames.All)
        {
            foreach (GameEdition e in GameEditions.All)
            {
                string saved = SavedPath(game, e);
                if (saved.Length > 0 && MechWarriorGames.OnEdition(game, e))
                    all.Add((game, e, saved));
            }
        }
        return all;
    }

    /// <summary>The saved install of <paramref name="game"/> that holds its catalog and whose
    /// edition is closest to <paramref name="chosen"/>, or null when there is none.</summary>
    public static (GameEdition, string)? BestInstall(MechWarriorGame game, GameEdition chosen)
    {
        (GameEdition, string)? best = null;
        int bestDistance = int.MaxValue;
        foreach (var (g, e, folder) in SavedInstalls())
        {
            // Only installs whose catalog is present count, so a remembered but since-deleted or
            // truncated folder is never picked.
            if (g != game || LocateIn(folder, e, PrjReal) == null) continue;
            int d = GameEditions.Closeness(chosen, e);
            // A tie keeps the earlier install, so the order of GameEditions.All breaks ties.
            if (d >= bestDistance) continue;
            bestDistance = d;
            best = (e, folder);
        }
        return best;
    }

    /// <summary><paramref name="relative"/> under <paramref name="folder"/> as
    /// <paramref name="e"/> lays it out, or null when there is not one. The catalog is looked
    /// up the way a required file is.</summary>
    public static string LocateIn(string folder, GameEdition e, string relative)
    {
        if (string.IsNullOrEmpty(folder) || !GameFs.DirectoryExists(folder)) return null;
        // The catalog goes through Find so its minimum-size rule applies; other entries may be
        // directories as well as files.
        if (relative.Equals(PrjReal, StringComparison.OrdinalIgnoreCase))
            return Find(folder, relative, e);
        string path = Locate(folder, relative, e);
        return GameFs.DirectoryExists(path) || Present(path) ? path : null;
    }

    static string PathKey(MechWarriorGame game, GameEdition e)
    {
        // MW2 keeps the bare edition key so sections written before other games existed still map
        // to it; every other game is prefixed, for example "Mercs:" followed by the edition key.
        return game == MechWarriorGame.MW2 ? GameEditions.Key(e) : GameKey(game) + ":" + GameEditions.Key(e);
    }

    /// <summary>The key a game is remembered under in the setting file.</summary>
    static string GameKey(MechWarriorGame game)
    {
        return game == MechWarriorGame.GBL ? "GBL" : game.ToString();
    }

    /// <summary>Forgets the folder remembered for <paramref name="e"/> under the game in use,
    /// and for the editions on the same disc that remembered the same folder.</summary>
    public static void ClearPath(GameEdition e)
    {
        LoadSettings();
        var game = MechWarriorGames.Current;
        string before;
        if (!paths.TryGetValue(PathKey(game, e), out before)) return;

        var forgotten = new List<GameEdition> { e };
        foreach (GameEdition sameDisc in GameFolderLayout.SameDisc(e))
        {
            string held;
            // A same-disc edition is forgotten only when it remembered the identical folder,
            // compared case-insensitively; one pointed elsewhere keeps its path.
            if (paths.TryGetValue(PathKey(game, sameDisc), out held) &&
                string.Equals(held, before, StringComparison.OrdinalIgnoreCase))
                forgotten.Add(sameDisc);
        }

        foreach (GameEdition e2 in forgotten)
        {
            paths.Remove(PathKey(game, e2));
            // Clearing the edition in force sets root to empty rather than null, so Root does not
            // reload the now-forgotten path from the settings; Valid is recomputed and turns
            // false.
            if (edition == e2) { root = string.Empty; valid = null; mekFolderChecked = false; }
        }
        SaveSettings();
    }

    /// <summary>Makes <paramref name="e"/> current and points the game at its remembered folder.</summary>
    public static void SelectEdition(GameEdition e)
    {
        LoadSettings();
        edition = e;
        lastEdition = e;
        lastGame = MechWarriorGames.Current;
        EditionChosen = true;
        root = SavedPath(e);
        valid = null;
        mekFolderChecked = false;
        SaveSettings();
    }

    /// <summary>The remembered CD music folder for the game in use, or blank.</summary>
    public static string RedbookFolder
    {
        get { LoadSettings(); string folder; return redbookFolders.TryGetValue(RedbookKey(MechWarriorGames.Current), out folder) ? folder : string.Empty; }
        set { LoadSettings(); if (string.IsNullOrEmpty(value)) redbookFolders.Remove(RedbookKey(MechWarriorGames.Current)); else redbookFolders[RedbookKey(MechWarriorGames.Current)] = value; SaveSettings(); }
    }

    /// <summary>The remembered CD music folder for <paramref name="p_game"/>, read without
    /// switching to it.</summary>
    public static string RedbookFolderOf(MechWarriorGame p_game)
    {
        LoadSettings();
        string folder;
        return redbookFolders.TryGetValue(RedbookKey(p_game), out folder) ? folder : string.Empty;
    }

    /// <summary>The remembered Interstate '76 install, or blank.</summary>
    public static string I76Folder
    {
        get { LoadSettings(); return i76Folder ?? string.Empty; }
        set { LoadSettings(); i76Folder = string.IsNullOrEmpty(value) ? null : value; SaveSettings(); }
    }

    /// <summary>The remembered Nitro Riders install, or blank.</summary>
    public static string NitroFolder
    {
        get { LoadSettings(); return nitroFolder ?? string.Empty; }
        set { LoadSettings(); nitroFolder = string.IsNullOrEmpty(value) ? null : value; SaveSettings(); }
    }

    static string RedbookKey(MechWarriorGame game)
    {
        return game == MechWarriorGame.MW2 ? "redbook" : "redbook." + GameKey(game);
    }

    /// <summary>The game's folder: the one remembered for the current edition.</summary>
    public static string Root
    {
        get
        {
            if (root == null) root = SavedPath(Edition);
            return root;
        }
    }

    /// <summary>True when the game's folder holds every folder and file a complete copy needs,
    /// under the edition's actual layout. A file that is present but empty counts as missing,
    /// the same as one that is absent.</summary>
    public static bool Valid
    {
        get
        {
            // An empty Root is invalid without touching the disk; the result is cached until
            // SelectEdition, SetRoot or ClearPath resets it.
            if (valid == null) valid = Root.Length > 0 && Check(Root).Count == 0;
            return valid.Value;
        }
    }

    /// <summary>The items missing from a folder under its current edition — empty when it's a
    /// complete copy of that edition.</summary>
    public static List<string> Check(string folder)
    {
        return Check(folder, Edition);
    }

    /// <summary>The items missing from a folder under <paramref name="e"/>'s layout — empty when
    /// it's a complete copy. Takes the edition apart from the current one so the picker can
    /// label every choice before it's made.</summary>
    public static List<string> Check(string folder, GameEdition e)
    {
        var missing = new List<string>();
        if (string.IsNullOrEmpty(folder) || !GameFs.DirectoryExists(folder))
        {
            // A missing or blank folder is reported as the single missing item, which may itself
            // be null or empty.
            missing.Add(folder);
            return missing;
        }
        foreach (string f in GameFolderLayout.RequiredFolders(e))
        {
            string[] names = f.Split('|');
            // A folder entry is satisfied by any of its '|' spellings, and only the first spelling
            // is reported, for example "GIDDIWIN\" for "GIDDIWIN|GIDDI".
            if (!names.Any(name => GameFs.DirectoryExists(Locate(folder, name, e))))
                missing.Add(names[0] + "\\");
        }
        foreach (string file in GameFilesManifest.FilesFor(e))
        {
            if (Find(folder, file, e) == null) missing.Add(file.Split('|')[0].Replace('/', '\\'));
        }
        return missing;
    }

    /// <summary>Commits the user's chosen folder: the setting file, the setting, and the
    /// game's folder. The edition is whatever the setting already names.</summary>
    public static void SetRoot(string folder)
    {
        LoadSettings();
        root = folder;
        // Validity is asserted rather than checked here, since the caller is expected to have run
        // Check on the folder first.
        valid = true;
        mekFolderChecked = false;
        var game = MechWarriorGames.Current;
        paths[PathKey(game, Edition)] = folder;
        // The other edition on the same disc shares the folder when the folder is a complete
        // copy of it too.
        foreach (GameEdition sameDisc in GameFolderLayout.SameDisc(Edition))
            if (Check(folder, sameDisc).Count == 0) paths[PathKey(game, sameDisc)] = folder;
        SaveSettings();
    }

    // --- Persistent data (settings, custom mechs) ---------------------------------------------

    /// <summary>The install folder: the parent of the data folder.</summary>
    public static string AppFolder => Directory.GetParent(Application.dataPath).FullName;

    static string SettingPath => Path.Combine(AppFolder, "gamefolder.txt");

    /// <summary>The <c>Mods</c> folder, one level above the install folder.</summary>
    public static string ModsFolder => Path.GetFullPath(Path.Combine(AppFolder, "..", "Mods"));

    /// <summary>The <c>TextureDump</c> folder, one level above the install folder like
    /// <see cref="ModsFolder"/>.</summary>
    public static string TextureDumpFolder =>
        Path.GetFullPath(Path.Combine(AppFolder, "..", "TextureDump"));

    /// <summary>The <c>MeshDump</c> folder. Same shape as
    /// <see cref="TextureDumpFolder"/>.</summary>
    public static string MeshDumpFolder =>
        Path.GetFullPath(Path.Combine(AppFolder, "..", "MeshDump"));

    /// <summary>Reads the setting file once. A file with no sections and no known keys holds one
    /// bare line, the Classic folder. Otherwise the top-level keys name the last edition and
    /// game, the CD music folders and the other games' folders, and each "[..]" section holds
    /// the path of one game and edition.</summary>
    static void LoadSettings()
    {
        if (paths != null) return;
        paths = new Dictionary<string, string>();
        redbookFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] lines;
        try { lines = File.Exists(SettingPath) ? File.ReadAllLines(SettingPath) : System.Array.Empty<string>(); }
        catch (IOException) { lines = System.Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { lines = System.Array.Empty<string>(); }

        // Files written before sections existed hold one bare line: the Classic folder.
        bool newForm = false;
        foreach (string line in lines)
            if (line.Trim().StartsWith("[") || line.Trim().StartsWith("last=", StringComparison.OrdinalIgnoreCase) ||
                line.Trim().StartsWith("redbook", StringComparison.OrdinalIgnoreCase) || line.Trim().StartsWith("i76=", StringComparison.OrdinalIgnoreCase) || line.Trim().StartsWith("nitro=", StringComparison.OrdinalIgnoreCase))
                newForm = true;
        // In the bare-line form only the first non-blank line counts, and it also sets the last
        // edition to Classic so the Edition getter resolves to that folder.
        if (!newForm)
        {
            foreach (string line in lines)
                if (line.Trim().Length != 0)
                {
                    paths[GameEditions.Key(GameEdition.Classic)] = line.Trim();
                    lastEdition = GameEdition.Classic;
                    return;
                }
            return;
        }

        string section = null;
        bool inSection = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = ParseSection(line.Substring(1, line.Length - 2).Trim());
                inSection = true;
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            string name = line.Substring(0, equals).Trim();
            string value = line.Substring(equals + 1).Trim();
            // Top-level keys are honoured only before the first section header; once inSection is
            // set, a "last=" or "redbook=" line inside a section is ignored.
            if (!inSection && name.Equals("last", StringComparison.OrdinalIgnoreCase)) { lastEdition = ParseEdition(value); continue; }
            if (!inSection && name.Equals("lastgame", StringComparison.OrdinalIgnoreCase)) { lastGame = ParseGame(value); continue; }
            if (!inSection && name.Equals("i76", StringComparison.OrdinalIgnoreCase)) { if (value.Length > 0) i76Folder = value; continue; }
            if (!inSection && name.Equals("nitro", StringComparison.OrdinalIgnoreCase)) { if (value.Length > 0) nitroFolder = value; continue; }
            if (!inSection && name.StartsWith("redbook", StringComparison.OrdinalIgnoreCase)) { if (value.Length > 0) redbookFolders[name] = value; continue; }
            // A section name that ParseSection cannot read yields null, so its "path=" line is
            // dropped rather than stored under a bogus key.
            if (section != null && name.Equals("path", StringComparison.OrdinalIgnoreCase)) paths[section] = value;
        }
    }

    /// <summary>The "[..]" name as a remembered-path key: a bare edition name is MW2's,
    /// "GhostBearsLegacyDos" is Ghost Bear's Legacy's Classic folder, and "game:edition" is
    /// another game's.</summary>
    static string ParseSection(string name)
    {
        // This section name maps to Ghost Bear's Legacy's Classic key, which is written as "GBL:"
        // plus the edition key.
        if (name.Equals("GhostBearsLegacyDos", StringComparison.OrdinalIgnoreCase))
            return PathKey(MechWarriorGame.GBL, GameEdition.Classic);
        int colon = name.IndexOf(':');
        if (colon < 0)
        {
            GameEdition? e = ParseEdition(name);
            return e != null ? GameEditions.Key(e.Value) : null;
        }
        MechWarriorGame? g = ParseGame(name.Substring(0, colon));
        GameEdition? ed = ParseEdition(name.Substring(colon + 1));
        return g != null && ed != null ? PathKey(g.Value, ed.Value) : null;
    }

    /// <summary>A game by its setting-file key: "GBL" or the game's own name.</summary>
    static MechWarriorGame? ParseGame(string key)
    {
        if (key.Equals("GBL", StringComparison.OrdinalIgnoreCase)) return MechWarriorGame.GBL;
        foreach (MechWarriorGame g in MechWarriorGames.All)
            if (g.ToString().Equals(key, StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    /// <summary>An edition by its setting-file key; "Titanium" is read as the 16-bit Titanium
    /// edition.</summary>
    static GameEdition? ParseEdition(string key)
    {
        // A plain "Titanium" key is taken as the 16-bit edition, so older files naming only
        // "Titanium" keep their folder.
        if (key.Equals("Titanium", StringComparison.OrdinalIgnoreCase)) return GameEdition.Titanium16Bit;
        foreach (GameEdition e in GameEditions.All)
            if (GameEditions.Key(e).Equals(key, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }

    static void SaveSettings()
    {
        var lines = new StringBuilder();
        if (lastEdition != null) lines.Append("last=").Append(GameEditions.Key(lastEdition.Value)).Append("\r\n");
        if (lastGame != null) lines.Append("lastgame=").Append(GameKey(lastGame.Value)).Append("\r\n");
        foreach (MechWarriorGame game in MechWarriorGames.All)
        {
            string redbook;
            if (redbookFolders.TryGetValue(RedbookKey(game), out redbook)) lines.Append(RedbookKey(game)).Append('=').Append(redbook).Append("\r\n");
        }
        if (i76Folder != null) lines.Append("i76=").Append(i76Folder).Append("\r\n");
        if (nitroFolder != null) lines.Append("nitro=").Append(nitroFolder).Append("\r\n");
        foreach (MechWarriorGame game in MechWarriorGames.All)
        foreach (GameEdition e in GameEditions.All)
        {
            string key = PathKey(game, e);
            // A section is written for every remembered path, and also for every implemented game
            // and edition pair even with no path, so the file lists each folder the user may fill
            // in with an empty "path=" line.
            if (!paths.ContainsKey(key) && !(MechWarriorGames.Implemented(game) && MechWarriorGames.OnEdition(game, e)))
                continue;
            lines.Append("\r\n[").Append(key).Append("]\r\n");
            string folder;
            lines.Append("path=").Append(paths.TryGetValue(key, out folder) ? folder : string.Empty).Append("\r\n");
        }
        // Write failures are only logged; the in-memory settings stay as set, so the choice lasts
        // for this run but may be lost at the next start.
        try { File.WriteAllText(SettingPath, lines.ToString()); }
        catch (IOException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not write " + SettingPath + ": " + ex.Message); }
        catch (UnauthorizedAccessException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not write " + SettingPath + ": " + ex.Message); }
    }

    /// <summary>A game file is readable when it exists and is non-empty; the catalog must also
    /// be at least <see cref="MinPrjBytes"/> long.</summary>
    public static bool Present(string path)
    {
        long bytes = GameFs.Length(path);
        // Zero and negative lengths both count as absent, so an empty placeholder file fails the
        // same way as a missing one.
        if (bytes <= 0L) return false;
        // The catalog rule keys on the file name alone, so any file named MW2.PRJ under 1 MiB is
        // refused wherever it sits.
        if (Path.GetFileName(path).Equals(PrjReal, StringComparison.OrdinalIgnoreCase) &&
            bytes < MinPrjBytes)
            return false;
        return true;
    }

    /// <summary>The catalog's file name.</summary>
    const string PrjReal = "MW2.PRJ";

    static string Find(string folder, string entry)
    {
        return Find(folder, entry, Edition);
    }

    /// <summary>The first of <paramref name="entry"/>'s '|'-separated names that is present
    /// under <paramref name="folder"/>, searched the way <paramref name="e"/> lays it out, or
    /// null.</summary>
    static string Find(string folder, string entry, GameEdition e)
    {
        string[] names = entry.Split('|');
        foreach (string name in names)
        {
            // Under a by-name layout each spelling is searched across the whole indexed tree;
            // otherwise each spelling is tried in every search folder, in order, before the next
            // spelling.
            if (GameFolderLayout.ByName(e))
            {
                string path = ByName(folder, name);
                if (path != null && Present(path)) return path;
            }
            else
                foreach (string search in GameFolderLayout.SearchFolders(e))
                {
                    string path = Path.Combine(folder, search, name.Replace('\\', '/'));
                    if (Present(path)) return path;
                }
        }
        return null;
    }

    /// <summary>A game file's path in the game's folder under the current edition.</summary>
    public static string Locate(string relative)
    {
        return Locate(Root, relative, Edition);
    }

    /// <summary>A game file's path in <paramref name="e"/>'s own remembered install, or null
    /// when it isn't there.</summary>
    public static string LocateIn(GameEdition e, string relative)
    {
        string folder = SavedPath(e);
        if (string.IsNullOrEmpty(folder)) return null;
        string path = Locate(folder, relative, e);
        return Present(path) ? path : null;
    }

    /// <summary>Where <paramref name="relative"/> lives under <paramref name="folder"/> as
    /// <paramref name="e"/> lays it out: found by name, else directly under the folder; or the
    /// first of the edition's search folders that holds it, else the first search folder.</summary>
    static string Locate(string folder, string relative, GameEdition e)
    {
        if (GameFolderLayout.ByName(e))
            return ByName(folder, relative) ?? Path.Combine(folder, relative.Replace('\\', '/'));
        string[] folders = GameFolderLayout.SearchFolders(e);
        foreach (string search in folders)
        {
            string path = Path.Combine(folder, search, relative.Replace('\\', '/'));
            // Existence is enough here, even for an empty file; Find is the variant that applies
            // the Present rule.
            if (GameFs.Exists(path)) return path;
        }
        // When nothing exists the first search folder is returned, so callers always get a path to
        // probe or report, never null.
        return Path.Combine(folder, folders[0], relative.Replace('\\', '/'));
    }

    /// <summary>Every file name's paths under a folder, keyed by the upper-case name. Cached per
    /// folder and cleared once eight folders are held.</summary>
    static readonly Dictionary<string, Dictionary<string, List<string>>> nameIndexes =
        new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

    static Dictionary<string, List<string>> NameIndex(string folder)
    {
        Dictionary<string, List<string>> index;
        if (nameIndexes.TryGetValue(folder, out index)) return index;
        // The cache is dropped wholesale at eight folders rather than evicting one, which keeps it
        // bounded while the picker probes many folders.
        if (nameIndexes.Count >= 8) nameIndexes.Clear();
        index = new Dictionary<string, List<string>>();
        // The walk is limited to three levels and 20000 entries, so files deeper down or past that
        // count are never found by name.
        foreach (var (p, dir, _) in GameFs.Walk(folder, 3, 20000))
        {
            // Keys are upper-cased file names, so "mw2.prj" and "MW2.PRJ" share one bucket
            // whatever case the disc uses.
            string key = Path.GetFileName(p).ToUpperInvariant();
            List<string> list;
            if (!index.TryGetValue(key, out list)) index[key] = list = new List<string>();
            list.Add(p);
        }
        nameIndexes[folder] = index;
        return index;
    }

    /// <summary>The edition's own search over a tree: among the present files and directories
    /// with the relative path's file name, the one whose path ends with the relative path's
    /// folders (case-insensitively), else the first present one.</summary>
    static string ByName(string folder, string relative)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        var parts = relative.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        // A relative path with no components means the folder itself.
        if (parts.Length == 0) return folder;
        List<string> bucket;
        if (!NameIndex(folder).TryGetValue(parts[parts.Length - 1].ToUpperInvariant(), out bucket))
            return null;
        string fallback = null;
        foreach (string path in bucket)
        {
            bool present = GameFs.DirectoryExists(path) || Present(path);
            if (!present) continue;
            // A match on the trailing folders wins at once; otherwise the first present entry with
            // that name is kept as a fallback, so "SMK\INTRO.SMK" may resolve to an INTRO.SMK
            // elsewhere when no SMK copy exists.
            if (InFolders(path, parts))
                return path;
            if (fallback == null) fallback = path;
        }
        return fallback;
    }

    /// <summary>True when the path's own trailing components are the relative path's folders,
    /// case-insensitively.</summary>
    static bool InFolders(string path, string[] parts)
    {
        string[] own = path.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (own.Length < parts.Length) return false;
        // Components are compared from the end, for example parts {"SMK","A.SMK"} matches
        // ".../GAME/SMK/A.SMK" but not ".../GAME/A.SMK".
        for (int i = 1; i <= parts.Length; i++)
            if (!string.Equals(own[own.Length - i], parts[parts.Length - i], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>The folders that may hold an archive's loose files. For the installed catalog
    /// under a layout that is searched by folder, the edition's existing search folders;
    /// otherwise the archive's own folder.</summary>
    public static List<string> LooseFolders(string archivePath)
    {
        string own = Path.GetDirectoryName(Path.GetFullPath(archivePath));
        var folders = new List<string>();
        string prj = Root.Length > 0 ? Find(Root, PrjReal) : null;
        // Only the installed catalog under a Titanium layout spreads to several folders; any other
        // archive, including a catalog under a by-name layout, uses its own folder.
        if (prj != null && !GameFolderLayout.ByName(Edition) &&
            string.Equals(Path.GetFullPath(archivePath), Path.GetFullPath(prj),
                StringComparison.OrdinalIgnoreCase))
        {
            foreach (string folder in GameFolderLayout.SearchFolders(Edition))
            {
                string full = Path.GetFullPath(Path.Combine(Root, folder));
                // Paths are made full before de-duplicating, so the empty search folder and the
                // install root count once.
                if (GameFs.DirectoryExists(full) && !folders.Contains(full)) folders.Add(full);
            }
        }
        // The archive's own folder is the fallback, so the list is never empty.
        if (folders.Count == 0) folders.Add(own);
        return folders;
    }

    // --- The game's known files ---------------------------------------------------------------

    /// <summary>The game catalogue. Logs an error when no valid game folder has been chosen.</summary>
    public static string Prj
    {
        get
        {
            if (!Valid)
                UnityEngine.Debug.LogError("GameFiles: no valid game folder in " + SettingPath + "; start from the MainMenu scene to choose one.");
            // Without a present catalog this still returns a path, so later reads fail on that
            // path instead of on null.
            return Find(Root, PrjReal) ?? Locate(PrjReal.Split('|')[0]);
        }
    }

    /// <summary>The mech database.</summary>
    public static string Database
    {
        get { return Find(Root, "DATABASE.MW2") ?? Locate("DATABASE.MW2"); }
    }

    /// <summary>Pilot state, which persists between runs in the persistent folder.</summary>
    public static string PilotRoster
    {
        get { return Persistent("MW2REG.CFG"); }
    }

    /// <summary>The installed game's own pilot roster.</summary>
    public static string InstallPilotRoster => Locate("MW2REG.CFG");

    /// <summary>A sim file in the persistent folder.</summary>
    public static string SimFile(string name)
    {
        return Persistent(name);
    }

    /// <summary>The difficulty table, which persists in the persistent folder like the roster.</summary>
    public static string DifficultyConfig
    {
        get { return Persistent("MW2DIF.CFG"); }
    }

    /// <summary>The installed game's own difficulty table.</summary>
    public static string InstallDifficultyConfig => Locate("MW2DIF.CFG");

    /// <summary>A file from the persistent folder's giddi folder.</summary>
    public static string Giddi(string name)
    {
        return Persistent(Path.Combine("giddi", name));
    }

    /// <summary>A file in the persistent folder. Its folder is created, and a copy shipped
    /// under the install folder is copied in the first time.</summary>
    static string Persistent(string relative)
    {
        string path = Path.Combine(PersistentFolder, relative);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string shipped = Path.Combine(AppFolder, relative);
            // An existing persistent copy is never overwritten, so user edits survive; the shipped
            // copy only seeds a missing file.
            if (!File.Exists(path) && File.Exists(shipped))
                File.Copy(shipped, path);
        }
        catch (IOException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not prepare " + path + ": " + ex.Message); }
        catch (UnauthorizedAccessException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not prepare " + path + ": " + ex.Message); }
        return path;
    }

    /// <summary>A GIDDI file from the installed game's own folder.</summary>
    public static string InstallGiddi(string name)
    {
        return Path.Combine(Locate("GIDDI"), name);
    }

    /// <summary>A named video under the folder's SMK folder.</summary>
    public static string Video(string name)
    {
        return Locate(Path.Combine("SMK", name + ".smk"));
    }

    /// <summary>A named .SHP under the folder's SMK folder.</summary>
    public static string Shp(string name)
    {
        return Locate(Path.Combine("SMK", name + ".shp"));
    }

    /// <summary>The writable folder for persisted data, one per game and edition family.</summary>
    public static string PersistentFolder =>
        Path.Combine(Application.persistentDataPath,
            MechWarriorGames.Current == MechWarriorGame.Mercs
                ? (GameEditions.IsTitanium(Edition) ? "MercsTitanium" : "Mercs")
                : MechWarriorGames.IsGhostBearsLegacy ? "GBL" :
                  GameEditions.IsTitanium(Edition) ? "Titanium" : "Classic");

    /// <summary>The writable folder holding mech data, under the persistent folder. The first
    /// time it is created it is filled from the install folder's mek folder, or for Titanium
    /// editions (or when there is none) from the installed game's MEK folder.</summary>
    public static string MekFolder
    {
        get
        {
            string dest = Path.Combine(PersistentFolder, "mek");
            // The fill runs at most once per run and edition selection, and only when the mek
            // folder does not exist yet; a folder left empty by a failed copy is not refilled
            // later.
            if (!mekFolderChecked)
            {
                mekFolderChecked = true;
                string seed = Path.Combine(AppFolder, "mek");
                string source = Locate("MEK");
                try
                {
                    if (!Directory.Exists(dest))
                    {
                        Directory.CreateDirectory(dest);
                        // Titanium editions skip the shipped seed and always copy from the
                        // installed MEK folder.
                        if (!GameEditions.IsTitanium(Edition) && Directory.Exists(seed))
                            foreach (string f in Directory.GetFiles(seed, "*.mek"))
                                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)));
                        else if (GameFs.DirectoryExists(source))
                            // Through GameFs, not File.ReadAllBytes: the install may be a disc
                            // image.
                            foreach (string f in GameFs.GetFiles(source, "*.mek"))
                                File.WriteAllBytes(
                                    Path.Combine(dest, Path.GetFileName(f)),
                                    GameFs.ReadAllBytes(f));
                    }
                }
                catch (IOException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not fill " + dest + ": " + ex.Message); }
                catch (UnauthorizedAccessException ex) { UnityEngine.Debug.LogWarning("GameFiles: could not fill " + dest + ": " + ex.Message); }
            }
            return dest;
        }
    }
}

/// <summary>Everything a game folder is expected to hold.</summary>
public static class GameFilesManifest
{
    /// <summary>MW2.PRJ — the catalog.</summary>
    public const string Prj = "MW2.PRJ";

    /// <summary>DATABASE.MW2 — the mech database.</summary>
    public const string Database = "DATABASE.MW2";

    /// <summary>ARCHWO.MW2 — an asset archive.</summary>
    public const string WolfArchive = "ARCHWO.MW2";

    /// <summary>ARCHJF.MW2 — an asset archive.</summary>
    public const string JadeFalconArchive = "ARCHJF.MW2";

    /// <summary>DBSOUND.MW2 — Ghost Bear's Legacy's own sound database.</summary>
    public const string GblSoundDatabase = "DBSOUND.MW2";

    /// <summary>SHELLFIX.MW2.</summary>
    public const string ShellFix = "SHELLFIX.MW2";

    /// <summary>The files a complete copy of an edition holds, by the game in use.</summary>
    public static string[] FilesFor(GameEdition edition)
    {
        if (MechWarriorGames.Current == MechWarriorGame.Mercs)
            return MercsFiles;
        if (MechWarriorGames.IsGhostBearsLegacy)
            return GameEditions.IsTitanium(edition) ? GblTitaniumFiles : GblFiles;
        return Files;
    }

    /// <summary>The folders a complete MW2 copy holds.</summary>
    public static readonly string[] Folders = { "KEATING", "MEK", "SMK" };

    /// <summary>The files a complete MW2 copy holds.</summary>
    public static readonly string[] Files = { "MW2.PRJ", "DATABASE.MW2", "ARCHWO.MW2", "ARCHJF.MW2" };

    /// <summary>The folders a complete Ghost Bear's Legacy copy holds.</summary>
    public static readonly string[] GblFolders = { "MEK", "SMK", "VFX", "LAUNCH", "GIDDIWIN|GIDDI" };

    /// <summary>The folders a complete copy of Ghost Bear's Legacy's Titanium edition holds.</summary>
    public static readonly string[] GblTitaniumFolders = { "SMK", "LAUNCH", "GIDDIWIN|GIDDI" };

    /// <summary>The files a complete Ghost Bear's Legacy copy holds.</summary>
    public static readonly string[] GblFiles =
        { "MW2.PRJ", "DATABASE.MW2", "DBSOUND.MW2",
          "INPUTW.MAP|INPUT.MAP", "GAMEKEY.MAP", "MW2DIF.CFG", "MW2SND.CFG" };

    /// <summary>Plus SKYGND.PAR for the Titanium edition.</summary>
    static readonly string[] GblTitaniumFiles = GblFiles.Append("SKYGND.PAR").ToArray();

    /// <summary>The folders a complete Mercenaries copy holds.</summary>
    public static readonly string[] MercsFolders = { "MEK", "SMK", "RMG", "MISSIONS", "GIDDIWIN|GIDDI" };

    /// <summary>The files a complete Mercenaries copy holds.</summary>
    public static readonly string[] MercsFiles = { "MW2.PRJ", "DATABASE.MW2", "MW2DIF.CFG" };
}

/// <summary>Where each edition keeps its files within the folder a game is played under.</summary>
public static class GameFolderLayout
{
    /// <summary>How many levels the search by name reaches into a folder.</summary>
    public const int ByNameDepth = 3;

    /// <summary>True when the edition's files are found by name rather than under fixed
    /// folders — every edition but the Titanium ones.</summary>
    public static bool ByName(GameEdition edition)
    {
        return !GameEditions.IsTitanium(edition);
    }

    /// <summary>The edition's own folder names, or one empty name — the folder itself — for the
    /// flat layouts.</summary>
    public static string[] SearchFolders(GameEdition edition)
    {
        switch (edition)
        {
            case GameEdition.Titanium8Bit: return Titanium8Cd;
            case GameEdition.Titanium16Bit: return Titanium16Cd;
            default: return Flat;
        }
    }

    /// <summary>The other editions on the same disc as the named one: the two Titanium
    /// editions share one.</summary>
    public static GameEdition[] SameDisc(GameEdition edition)
    {
        switch (edition)
        {
            case GameEdition.Titanium8Bit: return new[] { GameEdition.Titanium16Bit };
            case GameEdition.Titanium16Bit: return new[] { GameEdition.Titanium8Bit };
            default: return System.Array.Empty<GameEdition>();
        }
    }

    /// <summary>The folders a complete copy holds under the edition's layout, one entry per
    /// folder with its '|'-separated alternative spellings.</summary>
    public static string[] RequiredFolders(GameEdition edition)
    {
        if (MechWarriorGames.Current == MechWarriorGame.Mercs)
            return GameFilesManifest.MercsFolders;
        if (edition == GameEdition.Titanium8Bit || edition == GameEdition.Titanium16Bit)
            return MechWarriorGames.IsGhostBearsLegacy ? GameFilesManifest.GblTitaniumFolders : new[] { "KEATING", "SMK" };
        return MechWarriorGames.IsGhostBearsLegacy ? GameFilesManifest.GblFolders : GameFilesManifest.Folders;
    }

    static readonly string[] Flat = { "" };

    /// <summary>
    /// Titanium search order is edition folder, then shared data, then the disc root, so an
    /// edition-specific copy wins over a shared one.
    /// </summary>
    static readonly string[] Titanium8Cd = { "Install\\8bit", "Install\\data", "" };

    static readonly string[] Titanium16Cd = { "Install\\16bit", "Install\\data", "" };
}

/// <summary>The format host the importer's probes run through, answering from this project's
/// own layout knowledge.</summary>
public sealed class GameFormatHost : MWImporter.IFormatHost
{
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Install()
    {
        MWImporter.FormatHost.Current = new GameFormatHost();
    }

    public GameEdition EditionOf(MWImporter.PrjFile p_prj)
    {
        return AssetSource.Of(p_prj).Edition;
    }

    public MechWarriorGame GameOf(MWImporter.PrjFile p_prj)
    {
        return AssetSource.Of(p_prj).Game;
    }

    public GameEdition WorldEdition
    {
        get { return AssetSource.World.Edition; }
    }

    /// <summary>The files the shell writes (a random mission and its star files) first, as
    /// SceneModel.ReadLooseBwd reads them, then the archive's own loose folders.</summary>
    public System.Collections.Generic.List<string> LooseFolders(string p_archivePath)
    {
        System.Collections.Generic.List<string> folders = GameFiles.LooseFolders(p_archivePath);
        folders.Insert(0, GameFiles.PersistentFolder);
        return folders;
    }

    public byte[] ReadPackedFile(string p_fileName)
    {
        return MwmArchive.Read(p_fileName);
    }

    /// <summary>A non-local source reads the file itself. A local Ghost Bear's Legacy archive
    /// reads from its own loose folders alone, taking the first file of at least 12 bytes;
    /// other games read through <c>MwmArchive.Read</c>.</summary>
    public byte[] ReadLooseBwd(MWImporter.PrjFile p_prj, string p_fileName)
    {
        AssetSource source = AssetSource.Of(p_prj);
        // Non-local sources read the file themselves, ahead of any game check.
        if (!source.IsLocal) return source.ReadFile(p_fileName);
        if (!MechWarriorGames.IsGhostBearsLegacy) return MwmArchive.Read(p_fileName);
        foreach (string folder in GameFiles.LooseFolders(p_prj.Path))
        {
            string path = System.IO.Path.Combine(folder, p_fileName);
            if (GameFs.FileExists(path))
            {
                byte[] bytes = GameFs.ReadAllBytes(path);
                // Files under 12 bytes are skipped and the next loose folder is tried; null means
                // no folder held a usable copy.
                if (bytes != null && bytes.Length >= 12) return bytes;
            }
        }
        return null;
    }

    public MWImporter.TextureInfo GetTexture(string p_name)
    {
        return TextureHelper.GetTexture(p_name, true);
    }
}
