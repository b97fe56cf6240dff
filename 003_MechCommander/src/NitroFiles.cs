using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// The Nitro edition's install: its folder must hold the edition's archive and database files and
/// the 'miss16' and 'smk' folders. The configured folder is used when it holds them all, otherwise
/// the install path GOG's installer recorded in the registry.
/// </summary>
public static class NitroFiles
{
    static string install;
    static bool resolved;

    // Domain reload resets domains; reload-off editor sessions keep statics.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        install = null;
        resolved = false;
    }

    public static string Install
    {
        get
        {
            // The result, null included, is kept until SetInstall or a statics reset, so the check
            // runs once.
            if (resolved)
            {
                return install;
            }
            resolved = true;
            string configured = GameFiles.NitroFolder;
            // The configured folder wins whenever it is complete; the registry is only read when
            // it is not.
            if (Check(configured).Count == 0)
            {
                install = configured;
            }
            else if (Check(GogFolder()).Count == 0)
            {
                install = GogFolder();
            }
            else
            {
                install = null;
            }
            return install;
        }
    }

    public static bool Valid
    {
        get { return Install != null; }
    }

    static readonly string[] Required = { NitroFiles.ZfsName, NitroFiles.DatabaseName, "miss16", "smk" };

    /// <summary>The install path GOG's installer recorded in the registry, or null.</summary>
    static string GogFolder()
    {
        // This handle is HKEY_LOCAL_MACHINE.
        var hive = new UIntPtr(0x80000002);
        uint size = 0;
        // The first call passes no buffer, only to learn the size in bytes.
        if (RegGetValueW(hive, @"SOFTWARE\WOW6432Node\GOG.com\Games\1207661023", "path", RrfRtRegSz, IntPtr.Zero, null, ref size) != 0 || size == 0)
        {
            return null;
        }
        // The size is in bytes and the characters are two bytes each.
        var buffer = new char[size / 2];
        if (RegGetValueW(hive, @"SOFTWARE\WOW6432Node\GOG.com\Games\1207661023", "path", RrfRtRegSz, IntPtr.Zero, buffer, ref size) != 0)
        {
            return null;
        }
        // The stored string ends in a null character, which is trimmed off.
        return new string(buffer).TrimEnd('\0');
    }

    const uint RrfRtRegSz = 0x00000002;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegGetValueW(UIntPtr hkey, string subKey, string value, uint flags, IntPtr type, char[] data, ref uint size);

    public static string Addon
    {
        // Throws when Install is null; check Valid first.
        get { return Path.Combine(Install, "addon"); }
    }

    public static string ScenarioDat
    {
        get { return Path.Combine(Addon, "SCENARIO.DAT"); }
    }

    public const string ZfsName = "nitro.zfs";
    public const string DatabaseName = "database.tvf";

    public static string SaveFolder
    {
        get { return Path.Combine(Application.persistentDataPath, "Nitro"); }
    }

    /// <summary>The required files and folders that <paramref name="folder"/> does not hold.</summary>
    public static System.Collections.Generic.List<string> Check(string folder)
    {
        var missing = new System.Collections.Generic.List<string>();
        foreach (string name in Required)
        {
            // A required name counts as present whether it is a file or a folder.
            if (string.IsNullOrEmpty(folder) || (!File.Exists(Path.Combine(folder, name)) && !Directory.Exists(Path.Combine(folder, name))))
            {
                missing.Add(name);
            }
        }
        return missing;
    }

    public static void SetInstall(string folder)
    {
        GameFiles.NitroFolder = folder;
        // The folder is taken as given, without Check, and becomes the install until the next
        // reset.
        install = folder;
        resolved = true;
    }
}
