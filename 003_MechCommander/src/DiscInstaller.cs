using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MWImporter;
using UnshieldSharp;


/// <summary>
/// Copies the game files off a retail disc (or any folder holding an install) into a folder
/// on the machine, and finds and unpacks the disc's InstallShield cabinets. Every read goes
/// through GameFs.
/// </summary>
public static class DiscInstaller
{
    /// <summary>
    /// The root of whatever drive `full` (absolute) lives on: the path root on Windows, elsewhere
    /// the longest mount point that holds it.
    /// </summary>
    private static string DriveRoot(string full)
    {
        // On Windows this is already the drive, such as "C:\". Elsewhere it starts as "/", which
        // any longer mount point beats.
        string best = Path.GetPathRoot(full);
        if (Path.DirectorySeparatorChar == '\\')
        {
            return best;
        }
        foreach (string d in Directory.GetLogicalDrives())
        {
            // Trailing '/' is trimmed from mount points so the prefix test below can append
            // exactly one. "/" itself is left whole.
            string root = d.Length > 1 ? d.TrimEnd('/') : d;
            // The appended '/' keeps "/media/cd" from claiming "/media/cdrom". The longest match
            // wins: for "/media/cd/DATA" with "/", "/media" and "/media/cd" mounted, the result is
            // "/media/cd".
            if ((root == "/" || full == root || full.StartsWith(root + "/", StringComparison.Ordinal)) && root.Length > best.Length)
            {
                best = root;
            }
        }
        return best;
    }

    /// <summary>
    /// True for the ROOT of an optical drive: the inserted disc itself, never a folder on it.
    /// </summary>
    public static bool IsDiscDriveRoot(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            string root = DriveRoot(full);
            // Both sides are trimmed so "D:" and "D:\" compare equal. Any folder below the root
            // fails here.
            if (string.IsNullOrEmpty(root) || !string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return new DriveInfo(root).DriveType == DriveType.CDRom;
        }
        catch (Exception e) when (e is ArgumentException || e is IOException || e is NotSupportedException || e is UnauthorizedAccessException)
        {
            // A path or drive that can't be queried reads as not a disc.
            return false;
        }
    }

    /// <summary>True for anything living on an optical volume.</summary>
    public static bool OnDiscDrive(string path)
    {
        try
        {
            return new DriveInfo(DriveRoot(Path.GetFullPath(path))).DriveType == DriveType.CDRom;
        }
        catch (Exception e) when (e is ArgumentException || e is IOException || e is NotSupportedException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The files under `disc` the game needs for `edition`, relative to `disc` and sorted.
    /// </summary>
    public static List<string> Files(string disc, GameEdition edition)
    {
        // A full path is needed so the prefix cut at the end lines up with the walked paths.
        disc = Path.GetFullPath(disc);
        HashSet<string> chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> prjFolders = new List<string>();
        // The names and folders the game reads, from the manifest plus the ones listed below.
        HashSet<string> names = new HashSet<string>(GameFilesManifest.FilesFor(edition).SelectMany(f => f.Split('|')).Concat(FilesReadByName), StringComparer.OrdinalIgnoreCase);
        HashSet<string> subfolders = new HashSet<string>(GameFilesManifest.Folders.Concat(FoldersReadByName), StringComparer.OrdinalIgnoreCase);

        foreach (var (path, isFolder, _) in GameFs.Walk(disc, 3, 20000))
        {
            string name = Path.GetFileName(path);

            if (isFolder)
            {
                // Known folders are taken whole.
                if (subfolders.Contains(name))
                {
                    AddTree(path, chosen);
                }
                continue;
            }

            // A matching file is taken wherever it sits in the scan, at any of its depths.
            if (names.Contains(name) || ExtensionsReadByName.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
            {
                chosen.Add(path);
            }

            // Every MW2.PRJ is recorded, whether or not its own name was chosen above.
            if (name.Equals("MW2.PRJ", StringComparison.OrdinalIgnoreCase))
            {
                prjFolders.Add(Path.GetDirectoryName(path));
            }
        }

        // Type tags from every MW2.PRJ found; loose files carrying one as their extension are taken.
        HashSet<string> stageTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in prjFolders)
        {
            try
            {
                foreach (var stageType in PrjFile.Open(Path.Combine(folder, "MW2.PRJ")).Types)
                {
                    // Blank tags are dropped. Tags are trimmed and compared ignoring case.
                    if (!string.IsNullOrWhiteSpace(stageType.Tag)) stageTags.Add(stageType.Tag.Trim());
                }
            }
            catch (Exception e) when (e is IOException || e is MWArchiveLoadException || e is UnauthorizedAccessException)
            {
            }
        }

        // Loose files are looked for in the PRJ folders and in the search folders of this
        // edition and of those sharing its disc.
        HashSet<string> robotFolders = new HashSet<string>(prjFolders, StringComparer.OrdinalIgnoreCase);
        foreach (GameEdition other in new GameEdition[] { edition }.Concat(GameFolderLayout.SameDisc(edition)))
        {
            // Editions laid out by name add no search folders. Only the rest contribute.
            if (GameFolderLayout.ByName(other))
            {
                continue;
            }
            foreach (string layoutFolder in GameFolderLayout.SearchFolders(other))
            {
                // Folders are normalised to full paths so one reached both as a PRJ folder and as
                // a layout folder is scanned once.
                robotFolders.Add(Path.GetFullPath(Path.Combine(disc, layoutFolder)));
            }
        }
        foreach (string folder in robotFolders)
        {
            // Layout folders of sibling editions may be absent from this disc.
            if (!GameFs.DirectoryExists(folder))
            {
                continue;
            }
            // Only the folder and its immediate subfolders are scanned, one level and no deeper.
            AddLoose(folder, stageTags, chosen);
            try
            {
                foreach (string sub in GameFs.GetDirectories(folder, "*"))
                {
                    AddLoose(sub, stageTags, chosen);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        // This strips the disc prefix. With disc "D:\", trimmed to "D:" (2 chars), "D:\MEK\A.BWD"
        // becomes "MEK\A.BWD". The set has already collapsed duplicates.
        return chosen.Select(p => p.Substring(disc.TrimEnd('\\', '/').Length).TrimStart('\\', '/')).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Subfolders the game reads, taken whole.</summary>
    private static readonly string[] FoldersReadByName = { "KEATING", "MEK", "SMK", "GIDDI", "GIDDIWIN", "MISSIONS", "LAUNCH", "RMG" };

    /// <summary>Single files the game reads by name.</summary>
    private static readonly string[] FilesReadByName = { "SKYGND.PAR", "INPUT.MAP", "INPUTW.MAP", "GAMEKEY.MAP", "MW2DIF.CFG", "MW2REG.CFG", "MW2SND.CFG" };

    /// <summary>Extensions whose files are taken wherever they are found.</summary>
    private static readonly string[] ExtensionsReadByName = { ".BWD" };

    private static void AddTree(string folder, HashSet<string> chosen)
    {
        foreach (var (path, isFolder, _) in GameFs.Walk(folder, int.MaxValue, 20000))
        {
            if (!isFolder)
            {
                chosen.Add(path);
            }
        }
    }

    /// <summary>Only the tagged files of one folder, never its subfolders.</summary>
    private static void AddLoose(string folder, HashSet<string> tags, HashSet<string> chosen)
    {
        try
        {
            foreach (string path in GameFs.GetFiles(folder, "*"))
            {
                if (tags.Contains(Path.GetExtension(path).TrimStart('.')))
                {
                    chosen.Add(path);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    public static long Size(string disc, IEnumerable<string> files)
    {
        return files.Sum(f => GameFs.Length(Path.Combine(disc, f)));
    }

    /// <summary>
    /// Free space on the drive `folder` will be written to.
    /// Unknown reads as unbounded, so a volume that won't say never blocks an install.
    /// </summary>
    public static long FreeSpace(string folder)
    {
        try
        {
            // The free space is queried for the volume DriveRoot picks. Elsewhere than Windows
            // this is the mount point holding the folder, not "/".
            return new DriveInfo(DriveRoot(Path.GetFullPath(folder)))!.AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
        {
            // long.MaxValue makes any install size compare as fitting.
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Bytes written so far, shared with whoever shows progress. A class so it can be handed
    /// around by reference and added to from a worker thread.
    /// </summary>
    public sealed class Counter
    {
        /// <summary>
        /// This is a field, not a property, so Interlocked.Add can take it by ref.
        /// </summary>
        public long bytes;
    }

    /// <summary>
    /// Copies one file in chunks, counting the bytes and stopping when `cancel` says so.
    /// </summary>
    public static void Copy(string from, string to, Counter copied, Func<bool> cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        // A copy that stops partway is deleted rather than left looking finished.
        bool ok = false;
        try
        {
            using (Stream src = GameFs.OpenRead(from))
            using (FileStream dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                byte[] buffer = new byte[256 * 1024];
                int n;
                while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancel is checked after each read and before its write, so a cancelled chunk
                    // is neither written nor counted. Bytes counted earlier stay counted.
                    if (cancel())
                    {
                        // Returning leaves ok false, so the partial file is deleted below.
                        return;
                    }
                    dst.Write(buffer, 0, n);
                    Interlocked.Add(ref copied.bytes, n);
                }
            }
            // This is set only after both streams are disposed, so a failure while flushing still
            // deletes the copy.
            ok = true;
        }
        finally
        {
            if (!ok)
            {
                // An IOException from the delete is swallowed so it doesn't replace the exception
                // already in flight.
                try { File.Delete(to); } catch (IOException) { }
            }
        }
    }

    // ----- InstallShield cabinets ---------------------------------------------------------------

    /// <summary>
    /// The first volume of every cabinet set under `disc`, relative to it and sorted: each
    /// *1.HDR, and each *1.CAB with no header beside it.
    /// </summary>
    public static List<string> Cabinets(string disc)
    {
        disc = Path.GetFullPath(disc);
        List<string> found = new List<string>();
        foreach (var (path, isFolder, _) in GameFs.Walk(disc, int.MaxValue, 20000))
        {
            if (isFolder)
            {
                continue;
            }
            string name = Path.GetFileName(path);
            bool header = name.EndsWith("1.HDR", StringComparison.OrdinalIgnoreCase);
            bool cabinet = name.EndsWith("1.CAB", StringComparison.OrdinalIgnoreCase);
            // Headers are always taken. A cabinet is taken only when no .HDR with the same stem
            // sits beside it: DATA1.HDR with DATA1.CAB yields DATA1.HDR alone, and a lone
            // DATA1.CAB is taken.
            if ((header || cabinet) && (!cabinet || !GameFs.FileExists(Path.ChangeExtension(path, ".HDR"))))
            {
                found.Add(path.Substring(disc.TrimEnd('\\', '/').Length).TrimStart('\\', '/'));
            }
        }
        return found.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// One file inside a cabinet: UnshieldSharp's index for it, its path within the set and its
    /// expanded size.
    /// </summary>
    public sealed class CabinetFile
    {
        public int index;
        public string path;
        public long size;
    }

    /// <summary>
    /// Every volume of the set whose first is `first`: the .CAB and .HDR files beside it named
    /// by its stem less the last character, followed by digits only.
    /// </summary>
    private static IEnumerable<string> Volumes(string disc, string first)
    {
        string dir = Path.GetDirectoryName(Path.Combine(disc, first));
        string stem = Path.GetFileNameWithoutExtension(first);
        // The stem must be non-empty. Cabinets supplies stems ending in '1': "DATA1" gives "DATA",
        // matching DATA1.HDR, DATA1.CAB and DATA2.CAB but not DATA.CAB or DATAX.CAB.
        string baseName = stem.Substring(0, stem.Length - 1);
        foreach (string path in GameFs.GetFiles(dir, baseName + "*"))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            if ((ext.Equals(".CAB", StringComparison.OrdinalIgnoreCase) || ext.Equals(".HDR", StringComparison.OrdinalIgnoreCase))
                && name.Length > baseName.Length
                && name.Substring(baseName.Length).All(char.IsDigit))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Copies the cabinet set whose first volume is `first` into `staging` and opens it there,
    /// with every valid file it holds. (null, null) when it can't be opened.
    /// </summary>
    public static (InstallShieldCabinet cabinet, List<CabinetFile> files) OpenCabinet(string disc, string first, string staging)
    {
        Directory.CreateDirectory(staging);
        // All volumes are copied side by side into staging because the set is opened from there.
        // File.Create overwrites copies left by an earlier run.
        foreach (string volume in Volumes(disc, first))
        {
            using (Stream s = GameFs.OpenRead(volume))
            using (FileStream dst = File.Create(Path.Combine(staging, Path.GetFileName(volume))))
            {
                s.CopyTo(dst);
            }
        }

        InstallShieldCabinet cabinet;
        try
        {
            cabinet = InstallShieldCabinet.Open(Path.Combine(staging, Path.GetFileName(first)));
        }
        catch (Exception e) when (!(e is OutOfMemoryException))
        {
            // Any failure to open, short of running out of memory, reads as an unopenable set.
            return (null, null);
        }

        var header = cabinet?.HeaderList;
        if (header == null)
        {
            return (null, null);
        }

        List<CabinetFile> files = new List<CabinetFile>();
        for (int i = 0; i < header.FileCount; i++)
        {
            // Invalid entries are skipped, but i is kept, so Extract uses the library's own
            // numbering.
            if (!header.FileIsValid(i))
            {
                continue;
            }
            // Directory names are normalised to '\' before joining, then to the local separator.
            string dir = (header.GetDirectoryName((int)header.GetDirectoryIndexFromFile(i)) ?? string.Empty).Replace('/', '\\').Trim('\\');
            string fileName = header.GetFileName(i);
            string relative = Path.Combine(dir, fileName);
            // A directory "data/maps/" with "A.MAP" ends up as "data/maps/A.MAP" on Unix and
            // "data\maps\A.MAP" on Windows. An empty directory leaves the bare file name.
            files.Add(new CabinetFile { index = i, path = relative.Replace('\\', Path.DirectorySeparatorChar), size = (long)header.GetExpandedFileSize(i) });
        }
        return (cabinet, files);
    }

    /// <summary>
    /// Writes one file of an open cabinet out to `to` and counts its bytes.
    /// </summary>
    public static void Extract(InstallShieldCabinet cabinet, CabinetFile file, string to, Counter copied)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        if (!cabinet.FileSave(file.index, to))
        {
            throw new IOException("UnshieldSharp couldn't extract " + file.path + ".");
        }
        // The header's expanded size is counted all at once, and only after a successful save.
        Interlocked.Add(ref copied.bytes, file.size);
    }

    /// <summary>The default folder name for a fresh install of `edition`.</summary>
    public static string DefaultFolderName(GameEdition edition)
    {
        string flavour;
        switch (edition)
        {
            case GameEdition.DOSWin95: flavour = "DOS-Win95"; break;
            case GameEdition.Win3Dfx: flavour = "3Dfx"; break;
            // Both Titanium editions share one folder name. Editions not listed use their enum
            // name, so Win3Dfx gives "Mech2-3Dfx".
            case GameEdition.Titanium:
            case GameEdition.TitaniumNoAdvTac: flavour = "Titanium"; break;
            default: flavour = edition.ToString(); break;
        }
        return "Mech2-" + flavour;
    }

}
