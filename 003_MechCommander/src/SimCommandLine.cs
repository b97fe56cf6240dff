using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The game's command line: free arguments, and one .bwd file that replaces
/// the user star file when the game asks for it.
/// </summary>
public static class SimCommandLine
{
    /// <summary>
    /// These Unity player switches take the next argument as their value, so that value is skipped
    /// and not read as a free argument.
    /// </summary>
    static readonly HashSet<string> s_unityValueSwitches = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "-screen-width", "-screen-height", "-screen-fullscreen", "-screen-quality",
        "-monitor", "-logFile", "-window-mode", "-force-device-index", "-adapter",
    };

    static bool s_parsed;
    static string s_cmdLine;
    static string s_starFile;

    /// <summary>
    /// The free arguments and any switches holding '=', joined by spaces; null
    /// when no plain free argument was given.
    /// </summary>
    public static string CmdLine { get { Parse(); return s_cmdLine; } }
    public static bool Active { get { return CmdLine != null; } }

    /// <summary>
    /// The full path of the last .bwd argument, or null.
    /// </summary>
    public static string StarFile { get { Parse(); return s_starFile; } }

    static void Parse()
    {
        // Parsed once; later calls return the cached results even if the process's arguments
        // differ.
        if (s_parsed) return;
        s_parsed = true;

        string[] args = Environment.GetCommandLineArgs();
        List<string> free = new List<string>();
        bool any = false;
        // Index 0 is the executable path.
        for (int i = 1; i < args.Length; i++)
        {
            string f_arg = args[i];
            if (f_arg.Length == 0) continue;

            if (s_unityValueSwitches.Contains(f_arg)) { i++; continue; }
            if (f_arg[0] == '-' || f_arg[0] == '/')
            {
                // A switch written as name=value is passed on in CmdLine, but on its own does not
                // make Active true.
                if (f_arg.IndexOf('=') >= 0) free.Add(f_arg);
                continue;
            }
            // Several .bwd arguments are allowed; the last one wins and none of them goes into
            // CmdLine.
            if (f_arg.EndsWith(".bwd", StringComparison.OrdinalIgnoreCase)) s_starFile = Path.GetFullPath(f_arg);
            else { free.Add(f_arg); any = true; }
        }

        // Null, not empty, when no plain free argument was given, which is what Active tests.
        s_cmdLine = any ? string.Join(" ", free) : null;
    }

    /// <summary>
    /// The on-disk name for a result the game writes out itself: the working
    /// directory when a command line is active, the game's own place otherwise.
    /// </summary>
    public static string ResultFile(string p_name)
    {
        return Active ? Path.Combine(Environment.CurrentDirectory, p_name) : GameFiles.SimFile(p_name);
    }

    /// <summary>
    /// The bytes of the .bwd given on the command line when the game asks for
    /// the user star file; null otherwise or when it cannot be read.
    /// </summary>
    internal static byte[] ReadStar(string p_file)
    {
        // Only a request for userstar.bwd, compared without case, is served from the command line.
        if (StarFile == null || !string.Equals(p_file, "userstar.bwd", StringComparison.OrdinalIgnoreCase))
            return null;

        // A missing or unreadable file gives null, the same answer as having no override; other
        // exceptions still propagate.
        try { return File.Exists(StarFile) ? File.ReadAllBytes(StarFile) : null; }
        catch (Exception e)
        when (e is IOException || e is UnauthorizedAccessException) { return null; }
    }
}
