using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// What the shell and the sim hand each other: mw2prm.cfg carries the mission's command line in,
/// the mission result and the career record come back out.
/// </summary>
public static class SimHandoff
{
    public const string FileName = "mw2prm.cfg";
    /// <summary>The mission result's file, beside the career record's MW2CAR.CFG.</summary>
    public const string ResultsFileName = "MW2RES.CFG";

    /// <summary>The command line the last Parse read.</summary>
    public static string CmdLine { get; private set; }

    /// <summary>The last mission's career record (CareerRecord's bytes); null before one ends.</summary>
    public static byte[] CareerRecord { get; set; }

    /// <summary>The last mission's result block; null before one ends.</summary>
    public static byte[] MissionResults { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        CmdLine = null;
        CareerRecord = MissionResults = null;
    }

    /// <summary>
    /// Reads a handoff: the command line as text up to a NUL or the end of its first line. A new
    /// mission forgets the last one's result. False when it holds no command line.
    /// </summary>
    public static bool Parse(byte[] p_cfg)
    {
        CmdLine = null;
        if (p_cfg == null)
            return false;
        int end = Array.IndexOf(p_cfg, (byte)0);
        string text = Encoding.ASCII.GetString(p_cfg, 0, end < 0 ? p_cfg.Length : end);
        int line = text.IndexOfAny(new[] { '\r', '\n' });
        text = (line >= 0 ? text.Substring(0, line) : text).Trim();
        if (text.Length == 0)
            return false;
        CmdLine = text;
        CareerRecord = MissionResults = null;
        return true;
    }

    /// <summary>Writes the handoff a mission starts from: its command line, NUL-terminated.</summary>
    public static void Write(string p_cmdLine)
    {
        File.WriteAllBytes(GameFiles.SimFile(FileName), Encoding.ASCII.GetBytes((p_cmdLine ?? "") + "\0"));
    }

    /// <summary>Hands the mission result back and writes it out: 0 on success, -1 when the file can't be written.</summary>
    public static int WriteMissionResults(byte[] p_results)
    {
        MissionResults = p_results;
        try
        {
            File.WriteAllBytes(SimCommandLine.ResultFile(ResultsFileName), p_results);
            return 0;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("SimHandoff: " + ResultsFileName + " not written: " + e.Message);
            return -1;
        }
    }
}
