using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;
using UnityEngine;

// The game's files wherever they are: in plain folders, or inside a disc
// image (.iso, or a .cue sheet naming its tracks) that a path passes
// through, as in "/games/MW2.cue/SMK/INTRO.SMK".  Either slash separates
// folders, and names match whatever their case.
public static class GameFs
{
    private static readonly Dictionary<string, DiscImage> s_images = new Dictionary<string, DiscImage>(StringComparer.OrdinalIgnoreCase);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        foreach (DiscImage image in s_images.Values)
            image.Dispose();
        s_images.Clear();
    }

    /// <summary>The image, opened once; null when it isn't an image that can be read.</summary>
    public static DiscImage Mount(string p_imagePath)
    {
        string path = Resolve(p_imagePath);
        if (s_images.TryGetValue(path, out DiscImage image))
            return image;
        image = DiscImage.Open(path);
        if (image != null)
            s_images[path] = image;
        return image;
    }

    /// <summary>The image that the folder is, or lies in; null for a plain folder.</summary>
    public static DiscImage ImageOf(string p_root)
    {
        return Locate(p_root, out _);
    }

    public static bool FileExists(string p_path)
    {
        CDReader disc = Inside(p_path, out string inner);
        if (disc != null)
            return inner.Length > 0 && disc.FileExists(inner);
        return !string.IsNullOrEmpty(p_path) && File.Exists(Resolve(p_path));
    }

    public static bool DirectoryExists(string p_path)
    {
        CDReader disc = Inside(p_path, out string inner);
        if (disc != null)
            return inner.Length == 0 || disc.DirectoryExists(inner);
        return !string.IsNullOrEmpty(p_path) && Directory.Exists(Resolve(p_path));
    }

    public static bool Exists(string p_path)
    {
        return FileExists(p_path) || DirectoryExists(p_path);
    }

    /// <summary>The file's size; 0 when there is no such file.</summary>
    public static long Length(string p_path)
    {
        if (!FileExists(p_path))
            return 0;
        CDReader disc = Inside(p_path, out string inner);
        return disc != null ? disc.GetFileLength(inner) : new FileInfo(Resolve(p_path)).Length;
    }

    public static Stream OpenRead(string p_path)
    {
        CDReader disc = Inside(p_path, out string inner);
        if (disc == null)
            return File.OpenRead(Resolve(p_path));
        if (inner.Length == 0 || !disc.FileExists(inner))
            throw new FileNotFoundException("No such file on the disc image", p_path);
        return disc.OpenFile(inner, FileMode.Open, FileAccess.Read);
    }

    public static byte[] ReadAllBytes(string p_path)
    {
        using (Stream s = OpenRead(p_path))
        using (var copy = new MemoryStream())
        {
            s.CopyTo(copy);
            return copy.ToArray();
        }
    }

    public static string ReadAllText(string p_path)
    {
        using (var reader = new StreamReader(OpenRead(p_path)))
            return reader.ReadToEnd();
    }

    public static string[] ReadAllLines(string p_path)
    {
        var lines = new List<string>();
        using (var reader = new StreamReader(OpenRead(p_path)))
            for (string line; (line = reader.ReadLine()) != null;)
                lines.Add(line);
        return lines.ToArray();
    }

    /// <summary>Full paths of the folder's files that match the pattern ('*' and '?').</summary>
    public static string[] GetFiles(string p_dir, string p_pattern)
    {
        CDReader disc = Inside(p_dir, out string inner);
        if (disc != null)
            return disc.GetFiles(inner).Select(NameOf).Where(f => Matches(f, p_pattern)).Select(f => Path.Combine(p_dir, f)).ToArray();
        return Directory.GetFiles(Resolve(p_dir), p_pattern, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
    }

    public static string[] GetDirectories(string p_dir, string p_pattern)
    {
        CDReader disc = Inside(p_dir, out string inner);
        if (disc != null)
            return disc.GetDirectories(inner).Select(NameOf).Where(d => Matches(d, p_pattern)).Select(d => Path.Combine(p_dir, d)).ToArray();
        return Directory.GetDirectories(Resolve(p_dir), p_pattern, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
    }

    /// <summary>
    /// Every folder and file under the root down to the given depth (1 is the root's own
    /// entries), a folder before what it holds, and no more than the given number of entries.
    /// A folder that can't be read is passed over.
    /// </summary>
    public static IEnumerable<(string path, bool isFolder, long length)> Walk(string p_root, int p_depth, int p_maxEntries)
    {
        int count = 0;
        var pending = new Stack<(string Dir, int Level)>();
        pending.Push((p_root, 1));
        while (pending.Count > 0)
        {
            var (dir, level) = pending.Pop();
            string[] dirs, files;
            try
            {
                dirs = GetDirectories(dir, "*");
                files = GetFiles(dir, "*");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                continue;
            }
            foreach (string file in files)
            {
                if (count++ >= p_maxEntries)
                    yield break;
                yield return (file, false, Length(file));
            }
            for (int i = dirs.Length - 1; i >= 0; i--)
                if (level < p_depth)
                    pending.Push((dirs[i], level + 1));
            foreach (string sub in dirs)
            {
                if (count++ >= p_maxEntries)
                    yield break;
                yield return (sub, true, 0);
            }
        }
    }

    /// <summary>
    /// The platform's form of a plain path; where that doesn't exist, the existing path whose
    /// names differ from it only in case, if there is one.
    /// </summary>
    internal static string Resolve(string p_path)
    {
        if (Path.DirectorySeparatorChar == '\\')
            return p_path;
        string path = p_path.Replace('\\', '/');
        if (File.Exists(path) || Directory.Exists(path))
            return path;
        string parent = Path.GetDirectoryName(path);
        string name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(parent) || name.Length == 0)
            return path;
        parent = Resolve(parent);
        if (!Directory.Exists(parent))
            return path;
        foreach (string entry in Directory.EnumerateFileSystemEntries(parent))
            if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                return entry;
        return Path.Combine(parent, name);
    }

    private static CDReader Inside(string p_path, out string p_inner)
    {
        return Locate(p_path, out p_inner)?.Files;
    }

    /// <summary>The first image the path passes through, and the path within it ("" for its
    /// root, '\' between names); null when it passes through none.</summary>
    private static DiscImage Locate(string p_path, out string p_inner)
    {
        p_inner = null;
        if (string.IsNullOrEmpty(p_path))
            return null;
        string[] parts = p_path.Split('/', '\\');
        for (int i = 0; i < parts.Length; i++)
        {
            if (!parts[i].EndsWith(".iso", StringComparison.OrdinalIgnoreCase) && !parts[i].EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
                continue;
            string image = string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, i + 1);
            if (!File.Exists(Resolve(image)))
                continue;
            p_inner = string.Join("\\", parts.Skip(i + 1).Where(p => p.Length > 0 && p != "."));
            return Mount(image);
        }
        return null;
    }

    /// <summary>'*' and '?' over the whole name, whatever its case.</summary>
    private static bool Matches(string p_name, string p_pattern)
    {
        string pattern = "^" + Regex.Escape(p_pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(p_name, pattern, RegexOptions.IgnoreCase);
    }

    private static string NameOf(string p_discPath)
    {
        return p_discPath.Substring(p_discPath.LastIndexOf('\\') + 1);
    }
}
