using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public static class I76Files
{
    static string install;
    static bool resolved;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegGetValueW(UIntPtr hkey, string subKey, string value, uint flags, IntPtr type,
                                   [Out] char[] data, ref uint size);

    const uint RrfRtRegSz = 2;

    // Statics survive between play sessions in the Editor when domain reload is off,
    // so the install folder is recomputed from scratch at the start of every session.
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
            // Nitro returns its own folder without touching the cached lookup, while Valid still
            // reports only on the gold folder.
            if (MechWarriorGames.IsNitro)
                return NitroFiles.Install;
            return GoldInstall;
        }
    }

    public static bool Valid => GoldInstall != null;
    static string GoldInstall
    {
        get
        {
            if (resolved)
                return install;      // a verdict already reached - cached, cheap, stable
            // The flag is set before the lookups, so a failed search caches null and is not
            // retried until SetInstall runs or a new session starts.
            resolved = true;
            string given = GameFiles.I76Folder;
            // The saved folder takes priority over the registry entry, which is read a second time
            // when it passes the check.
            if (Check(given).Count == 0) install = given;
            else if (Check(GogFolder()).Count == 0) install = GogFolder();
            else install = null;
            return install;
        }
    }

    // WHICH REQUIRED ENTRIES ARE MISSING - nothing at all if the folder is right.
    /// <summary>
    /// The required entries the game reads from the install folder.
    /// </summary>
    static readonly string[] Required =
        { "I76.ZFS", "DATABASE.MW2", "miss16", "smk" }; // directories count too

    public static System.Collections.Generic.List<string> Check(string folder)
    {
        var missing = new System.Collections.Generic.List<string>();
        // A null or empty folder reports every required entry as missing.
        foreach (string f in Required)
            if (string.IsNullOrEmpty(folder)
                || !System.IO.File.Exists(System.IO.Path.Combine(folder, f))
                && !System.IO.Directory.Exists(System.IO.Path.Combine(folder, f)))
                missing.Add(f);
        return missing;
    }

    // Sets the install folder explicitly and remembers it as the game folder.
    public static void SetInstall(string folder)
    {
        GameFiles.I76Folder = folder;
        // The cache is overwritten without running Check, so an incomplete folder is accepted as
        // given.
        install = folder;
        resolved = true;
    }

    // The GOG install path from the registry; null when the key is missing.
    static string GogFolder()
    {
        var hkey = new UIntPtr(0x80000002u);                       // HKEY_LOCAL_MACHINE
        const string sub = @"SOFTWARE\WOW6432Node\GOG.com\Games\1207661003";
        uint size = 0;
        // This first call passes no buffer and only asks how many bytes the value needs; a zero
        // size is treated as not found.
        if (RegGetValueW(hkey, sub, "path", RrfRtRegSz, IntPtr.Zero, null, ref size) != 0
            || size == 0)
            return null;
        // The size is reported in bytes and each UTF-16 char takes two, so 520 bytes gives a
        // 260-char buffer.
        var data = new char[size / 2];
        if (RegGetValueW(hkey, sub, "path", RrfRtRegSz, IntPtr.Zero, data, ref size) != 0)
            return null;
        // The reported size counts the terminating null, which lands in the buffer and is trimmed
        // here.
        return new string(data).TrimEnd('\0');
    }

    // The audio folder - tracks are found here by number.
    public static string Audio => Path.Combine(Install, "music");

    public static string Database =>
        Path.Combine(Install, MechWarriorGames.IsNitro ? "database.tvf" : "DATABASE.MW2");

    public static string Zfs => Path.Combine(Install,
        MechWarriorGames.IsNitro ? "nitro.zfs" : "I76.ZFS");

    public static string Addon => Path.Combine(Install, "ADDON");

    public static string LoadScreen => Path.Combine(Addon, "loadscr.pcx");

    // The loadscreen's own 256-colour palette, stored in the last 768 bytes of the PCX.
    // Null when the file is absent or its header does not look like a PCX.
    public static byte[] LoadScreenPalette()
    {
        if (!File.Exists(LoadScreen)) return null;
        var b = File.ReadAllBytes(LoadScreen);
        if (b.Length < 896 || b[0] != 10 && b[1] != 5 && b[3] != 8) return null;
        var pal = new byte[768];
        // The palette is the tail of the file, so a 1000-byte file is copied from offset 232.
        System.Array.Copy(b, b.Length - 768, pal, 0, 768);
        return pal;
    }

    public static string Root(string name) => Path.Combine(Install, name);

    // Missions are looked up in miss16 first, then in ADDON; when neither has the
    // file the miss16 path is returned.
    public static string Mission(string name)
    {
        string shipped = Path.Combine(Install, "miss16", name);
        // A file in miss16 shadows an ADDON mission of the same name.
        if (File.Exists(shipped)) return shipped;                    // the floor: SHIPPED FIRST
        string addon = Path.Combine(Addon, name);
        return File.Exists(addon) ? addon : shipped;
    }
    public static string Missions => Path.Combine(Install, "miss16");
    /// <summary>
    /// Null when no track with that number was found.
    /// </summary>
    public static string Track(int number) =>
        RedbookAudio.Tracks(Audio).TryGetValue(number, out var p) ? p : null;

    // Where the story movies (SMK) live, filed by name.
    public static string Video(string name) => Path.Combine(Install, "smk", name + ".smk");
}
public static class InvariantCultureSetup
{
    // Numbers written into text that is parsed back later must not use a locale's
    // decimal comma, so the invariant culture is set once at launch.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Apply()
    {
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture =
            System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture =
            System.Globalization.CultureInfo.InvariantCulture;
        // The default cultures only reach threads created later, so the thread already running is
        // set directly.
        System.Threading.Thread.CurrentThread.CurrentCulture =
            System.Globalization.CultureInfo.InvariantCulture;
        System.Threading.Thread.CurrentThread.CurrentUICulture =
            System.Globalization.CultureInfo.InvariantCulture;
    }
}
