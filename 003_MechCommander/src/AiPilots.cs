/*
 * Keeps the list of campaign pilots in a text file in the persistent folder, one '|'-separated row
 * per pilot, with the star packed into one column using ';' and ','. Loading is lazy: the Current
 * getter and setter and Save each call Load first, which reads the file at most once per run and
 * then picks the chosen pilot by the name remembered in PlayerPrefs. Setting Current writes that
 * name to PlayerPrefs at once. Pilot data reaches disk only through Save, which rewrites the whole
 * file from All. FormatStar and ParseStar turn a star into its column and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The pilot a campaign runs under: the mission and stage reached, the star and
/// the career record.
/// </summary>
public sealed class GblPilot
{
    public int Mission;
    public int Stage;
    public int Starmates;
    /// <summary>
    /// Rank through FailedMissions are read back only from rows with at least twelve columns;
    /// shorter rows leave them at zero.
    /// </summary>
    public int Rank;
    public int Honor;
    public int Kills;
    public int Hits;
    public int ShotsFired;
    public int Fails;
    public int FailedMissions;
    /// <summary>
    /// Null when the row has no star column or the star column does not parse.
    /// </summary>
    public CustomStar Star;

    /// <summary>
    /// Matched against the name remembered in PlayerPrefs to find the chosen pilot; Save writes it
    /// with any '|' replaced by a space.
    /// </summary>
    public string Name = "";

}
public static class GblPilots
{
    /// <summary>
    /// Filled by the private Load, which runs from Current or Save, so code that reads All before
    /// either of those sees it empty.
    /// </summary>
    public static readonly List<GblPilot> All = new List<GblPilot>();
    static GblPilot current;
    /// <summary>
    /// Set before the file is read, so a failed read is not retried later in the same run.
    /// </summary>
    static bool loaded;
    const string CurrentKey = "GBL.CurrentPilot";

    static string FilePath { get { return Path.Combine(GameFiles.PersistentFolder, "gblpilots.txt"); } }

    /// <summary>
    /// Runs when Unity registers subsystems, so the cached pilots are cleared again when play mode
    /// starts without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { All.Clear(); current = null; loaded = false; }

    // The chosen pilot.
    public static GblPilot Current
    {
        get { Load(); return current; }
        // A null value stores an empty name; Load skips rows with an empty name, so no loaded
        // pilot matches it and the choice stays cleared.
        set
        {
            // Load runs before the assignment so that a first Load cannot later replace the chosen
            // object with the one looked up by name.
            Load();
            current = value;
            PlayerPrefs.SetString(CurrentKey, value != null ? value.Name : "");
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Reads the saved pilots, one '|'-separated row each: name, mission, stage,
    /// starmates, star and the career record.  The chosen pilot is the one whose
    /// name was remembered, or none.
    /// </summary>
    static void Load()
    {
        if (loaded) { return; }
        loaded = true;
        try
        {
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] row = line.Split('|');
                    // Rows with fewer than three columns or an empty name are skipped; a number
                    // that fails to parse reads as 0 because TryParse writes 0 on failure.
                    if (row.Length < 3 || row[0].Length == 0) { continue; }
                    int mission, stage;
                    int.TryParse(row[1], out mission);
                    int.TryParse(row[2], out stage);
                    GblPilot pilot = new GblPilot { Name = row[0], Mission = mission, Stage = stage };
                    if (row.Length > 3) { int.TryParse(row[3], out pilot.Starmates); }
                    if (row.Length > 4) { pilot.Star = ParseStar(row[4]); }
                    // The seven career columns are read together only when all are present; Save
                    // writes twelve columns, so its rows pass this test.
                    if (row.Length > 11)
                    {
                        int.TryParse(row[5], out pilot.Rank);
                        int.TryParse(row[6], out pilot.Honor);
                        int.TryParse(row[7], out pilot.Kills);
                        int.TryParse(row[8], out pilot.Hits);
                        int.TryParse(row[9], out pilot.ShotsFired);
                        int.TryParse(row[10], out pilot.Fails);
                        int.TryParse(row[11], out pilot.FailedMissions);
                    }
                    All.Add(pilot);
                }
            }
        }
        catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
        {
            Debug.LogWarning("GblPilots: could not read " + FilePath + ": " + problem.Message);
        }
        string name = PlayerPrefs.GetString(CurrentKey, "");
        // Find returns the first pilot with that name, so with duplicate names the earlier row
        // wins; with no match current is null.
        current = All.Find(pilot => pilot.Name == name);
    }

    /// <summary>
    /// Writes the five star numbers joined by ',', then one ';'-prefixed chassis,variant,pilot
    /// group per mech; ParseStar reads back the first three groups and needs all three.
    /// </summary>
    static string FormatStar(CustomStar star)
    {
        if (star == null) { return ""; }
        StringBuilder line = new StringBuilder();
        line.Append(star.Formation).Append(',').Append(star.Selected).Append(',')
            .Append(star.Size).Append(',').Append(star.Count).Append(',').Append(star.Tonnage);
        foreach (StarMech mech in star.Mechs)
        {
            line.Append(';').Append(mech.Chassis).Append(',').Append(Clean(mech.Variant))
                .Append(',').Append(Clean(mech.Pilot));
        }
        return line.ToString();
    }

    // The separators may not appear inside a field.
    static string Clean(string text) { return (text ?? "").Replace('|', ' ').Replace(';', ' ').Replace(',', ' '); }

    /// <summary>
    /// Expects the shape FormatStar writes. With fewer than four ';' parts or fewer than five
    /// header numbers it returns null, and extra parts are ignored. A number that does not parse
    /// reads as 0, and an empty mech group gives chassis 0 with an empty variant and pilot.
    /// </summary>
    static CustomStar ParseStar(string text)
    {
        int Int(string value) { int result; return int.TryParse(value, out result) ? result : 0; }
        string[] mechs = text.Split(';');
        if (mechs.Length < 4) { return null; }
        string[] global = mechs[0].Split(',');
        if (global.Length < 5) { return null; }
        CustomStar star = new CustomStar
        {
            Formation = Int(global[0]), Selected = Int(global[1]), Size = Int(global[2]),
            Count = Int(global[3]), Tonnage = Int(global[4]), Mechs = new StarMech[3]
        };
        for (int k = 0; k < 3; k++)
        {
            string[] fields = mechs[k + 1].Split(',');
            star.Mechs[k] = new StarMech(fields.Length > 0 ? Int(fields[0]) : -1,
                fields.Length > 1 ? fields[1] : "", fields.Length > 2 ? fields[2] : "");
        }
        return star;
    }

    public static void Save()
    {
        // Load runs first so a save made before any read keeps the stored pilots instead of
        // writing an empty list over them.
        Load();
        StringBuilder text = new StringBuilder();
        foreach (GblPilot pilot in All)
        {
            text.Append(pilot.Name.Replace('|', ' ')).Append('|')
                .Append(pilot.Mission).Append('|').Append(pilot.Stage).Append('|')
                .Append(pilot.Starmates).Append('|').Append(FormatStar(pilot.Star)).Append('|')
                .Append(pilot.Rank).Append('|')
                .Append(pilot.Honor).Append('|').Append(pilot.Kills).Append('|')
                .Append(pilot.Hits).Append('|').Append(pilot.ShotsFired).Append('|')
                .Append(pilot.Fails).Append('|').Append(pilot.FailedMissions).Append("\r\n");
        }
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories; on failure the warning is logged and All is left as it was.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.ToString());
        }
        catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
        {
            Debug.LogWarning("GblPilots: could not write " + FilePath + ": " + problem.Message);
        }
    }
}
