using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using UnityEngine;

/// <summary>
/// The mods folder: one folder per mod, holding replacements for the game's files---under
/// <c>DATABASE.MW2</c> for the database items by id, under <c>MW2.PRJ</c> for files and folders by
/// name. The enabled mods are listed in <c>loadorder.txt</c> in load order, each taking precedence
/// over the ones listed before it; a mod's <c>mod.txt</c> gives, on its first line, the name to list
/// it by, and after that its message.
/// </summary>
public static class Mods
{
    public const string DatabaseRoot = "DATABASE.MW2";
    public const string PrjRoot = "MW2.PRJ";

    const string LoadOrderFile = "loadorder.txt";
    const string InfoFile = "mod.txt";

    public sealed class Mod
    {
        public string Folder;
        public string Path;
        public string Title;
        public string Message;
    }

    static List<Mod> installed;
    static List<string> loadOrder;

    // Domain reload resets domains; reload-off editor sessions keep statics.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        installed = null;
        loadOrder = null;
    }

    /// <summary>
    /// Every mod folder with its message, whether or not it is enabled; <see cref="LoadOrder"/> is
    /// where it stands.
    /// </summary>
    public static IReadOnlyList<Mod> Installed
    {
        get
        {
            if (installed == null)
            {
                Scan();
            }
            return installed;
        }
    }

    /// <summary>
    /// Listed mods, first loaded first (<c>loadorder.txt</c>), every folder present named once and
    /// anything else left out.
    /// </summary>
    public static IReadOnlyList<string> LoadOrder
    {
        get
        {
            if (installed == null)
            {
                Scan();
            }
            return loadOrder;
        }
    }

    public static bool IsEnabled(Mod mod)
    {
        return IndexOf(mod.Folder) >= 0;
    }

    public static void Scan()
    {
        installed = new List<Mod>();
        loadOrder = new List<string>();
        string folder = GameFiles.ModsFolder;
        try
        {
            if (Directory.Exists(folder))
            {
                // Alphabetical, so that the list reads the same whatever order the file system
                // gives the folders in.
                var names = new List<string>(Directory.GetDirectories(folder));
                // Ordinal case-insensitive sorting matches the comparison Find and IndexOf use for
                // folder names.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string path in names)
                {
                    installed.Add(ReadMod(path));
                }
            }
            string listed = Path.Combine(folder, LoadOrderFile);
            if (File.Exists(listed))
            {
                foreach (string line in File.ReadAllLines(listed))
                {
                    string name = line.Trim();
                    // Names with no installed folder, and repeats, are dropped, so the list holds
                    // each present folder once.
                    if (name.Length > 0 && Find(name) != null && IndexOf(name) < 0)
                    {
                        // The folder's own spelling is kept, not the line's, so case differences
                        // in the file do not carry over.
                        loadOrder.Add(Find(name).Folder);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Debug.LogWarning("Mods: " + folder + ": " + ex.Message);
        }
    }

    static Mod ReadMod(string folder)
    {
        var mod = new Mod { Folder = Path.GetFileName(folder), Path = folder, Message = string.Empty };
        mod.Title = mod.Folder;
        string info = Path.Combine(folder, InfoFile);
        try
        {
            if (File.Exists(info))
            {
                // Line endings are normalized first so the title split works for Windows, Unix and
                // old Mac files alike.
                string text = File.ReadAllText(info).Replace("\r\n", "\n").Replace('\r', '\n');
                int end = text.IndexOf('\n');
                string title = (end < 0 ? text : text.Substring(0, end)).Trim();
                if (title.Length > 0)
                {
                    mod.Title = title;
                }
                if (end >= 0)
                {
                    mod.Message = text.Substring(end + 1).Trim('\n');
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
        return mod;
    }

    static Mod Find(string folder)
    {
        foreach (Mod mod in installed)
        {
            if (string.Equals(mod.Folder, folder, StringComparison.OrdinalIgnoreCase))
            {
                return mod;
            }
        }
        return null;
    }

    static int IndexOf(string folder)
    {
        return loadOrder.FindIndex(name => string.Equals(name, folder, StringComparison.OrdinalIgnoreCase));
    }

    public static void SetEnabled(Mod mod, bool enabled)
    {
        int index = IndexOf(mod.Folder);
        if (enabled == (index >= 0))
        {
            return;
        }
        if (enabled)
        {
            // A newly enabled mod goes last, taking precedence over every other.
            loadOrder.Add(mod.Folder);
        }
        else
        {
            loadOrder.RemoveAt(index);
        }
        Save();
    }

    public static void Move(Mod mod, int by)
    {
        int index = IndexOf(mod.Folder);
        int to = index + by;
        // A move past either end is ignored rather than clamped.
        if (index < 0 || to < 0 || to >= loadOrder.Count)
        {
            return;
        }
        loadOrder.RemoveAt(index);
        loadOrder.Insert(to, mod.Folder);
        Save();
    }

    static void Save()
    {
        string folder = GameFiles.ModsFolder;
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, LoadOrderFile), loadOrder);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Debug.LogWarning("Mods: " + LoadOrderFile + " not saved: " + ex.Message);
        }
    }

    /// <summary>
    /// The mods' replacement for an item of <c>DATABASE.MW2</c> (<c>DATABASE.MW2/&lt;id&gt;</c>),
    /// with <paramref name="extensions"/> the file kinds that can take the place of it; null when
    /// no mod puts one down.
    /// </summary>
    public static string DatabaseItem(int id, IReadOnlyList<string> extensions)
    {
        return DatabaseItem(id, extensions, string.Empty, out string ignored);
    }

    /// <summary>
    /// <see cref="DatabaseItem(int, IReadOnlyList{string})"/>, also giving the file named by the
    /// item's id plus <paramref name="companion"/> in the mod that replaces the item, when that mod
    /// holds one.
    /// </summary>
    public static string DatabaseItem(int id, IReadOnlyList<string> extensions, string companion, out string r_companion)
    {
        return Replacement(DatabaseRoot, id.ToString(CultureInfo.InvariantCulture), extensions, companion, out r_companion);
    }

    /// <summary>
    /// The mods' replacement for <paramref name="name"/> (a path under <paramref name="archive"/>
    /// within a folder tree kept by name, like <c>MW2.PRJ</c>): a file with that name and one of
    /// <paramref name="extensions"/>, or a pointer file holding the path of one inside the mod
    /// folder. A file with an extension not in the list never matches.
    /// </summary>
    public static string Replacement(string archive, string name, IReadOnlyList<string> extensions)
    {
        return Replacement(archive, name, extensions, string.Empty, out string ignored);
    }

    static string Replacement(string archive, string name, IReadOnlyList<string> extensions, string companion, out string r_companion)
    {
        r_companion = null;
        IReadOnlyList<string> order = LoadOrder;
        // Walked from last to first, because a later mod takes precedence over the earlier ones.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            Mod mod = Find(order[i]);
            string found = mod == null ? null : Replacement(mod, archive, name, extensions);
            if (found != null)
            {
                if (companion.Length > 0)
                {
                    // The companion is only looked for in the mod that supplied the replacement,
                    // never in another.
                    string probe = Path.Combine(mod.Path, archive, name + companion);
                    if (File.Exists(probe))
                    {
                        r_companion = probe;
                    }
                }
                return found;
            }
        }
        return null;
    }

    static string Replacement(Mod mod, string archive, string name, IReadOnlyList<string> extensions)
    {
        string path = Path.Combine(mod.Path, archive, name);
        string folder = Path.GetDirectoryName(path);
        string stem = Path.GetFileName(path);
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            // The wildcard also matches longer names such as "12.png" for stem "1", hence the
            // exact checks below.
            foreach (string found in Directory.GetFiles(folder, stem + "*"))
            {
                string fileName = Path.GetFileName(found);
                // A file with no extension is a pointer; a broken one is skipped so a real file
                // beside it can still match.
                if (string.Equals(fileName, stem, StringComparison.OrdinalIgnoreCase))
                {
                    string pointed = FollowPointer(mod, found, extensions);
                    if (pointed == null)
                    {
                        continue;
                    }
                    return pointed;
                }
                // Exactly one dot after the stem: for stem "12", "12.png" matches while "123.png"
                // and "12.old.png" do not.
                if (fileName.Length > stem.Length && fileName[stem.Length] == '.' && fileName.IndexOf('.', stem.Length + 1) < 0)
                {
                    if (Allowed(found, extensions))
                    {
                        return found;
                    }
                    Debug.LogWarning("Mods: " + found + ": not a format that can replace " + archive + "/" + name);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            Debug.LogWarning("Mods: " + folder + ": " + ex.Message);
        }
        return null;
    }

    static string FollowPointer(Mod mod, string pointer, IReadOnlyList<string> extensions)
    {
        string target = File.ReadAllText(pointer).Trim('\uFEFF', ' ', '\t', '\r', '\n', '\0', '"');
        // The trailing separator keeps a sibling folder like "ModA2" from passing as inside
        // "ModA".
        string root = Path.GetFullPath(mod.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path;
        try
        {
            path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pointer), target));
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            Debug.LogWarning("Mods: " + pointer + ": not a path (" + ex.Message + ")");
            return null;
        }
        // The check runs on the full path, so ".." in the pointer cannot lead outside the mod
        // folder.
        if (target.Length == 0 || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning("Mods: " + pointer + ": must point to a file inside " + mod.Folder);
            return null;
        }
        if (!File.Exists(path))
        {
            Debug.LogWarning("Mods: " + pointer + ": " + path + " is missing");
            return null;
        }
        if (!Allowed(path, extensions))
        {
            Debug.LogWarning("Mods: " + pointer + ": " + path + " is not a format that can replace it");
            return null;
        }
        return path;
    }

    static bool Allowed(string file, IReadOnlyList<string> extensions)
    {
        string extension = Path.GetExtension(file);
        foreach (string kind in extensions)
        {
            if (string.Equals(extension, kind, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
