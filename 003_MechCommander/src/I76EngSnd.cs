using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// One row of engsnd.dat: an engine's id, component, loop and horn waves, and
// its three starting samples with their times.
public sealed class I76EngSnd
{
    /// <summary>
    /// Read once and shared across all callers; a missing file is not cached, so it is looked for
    /// again on the next call.
    /// </summary>
    private static List<I76EngSnd> rows;

    public int Id;
    public int Component;
    public bool Revable;
    public string Loop;
    public string Horn;

    public readonly string[] Start = new string[3];
    public readonly float[] StartTime = new float[3];

    private static List<I76EngSnd> Rows(I76Resources p_resources)
    {
        if (rows != null)
        {
            return rows;
        }
        byte[] data = p_resources != null && p_resources.Exists("engsnd.dat")
            ? p_resources.Read("engsnd.dat") : null;
        if (data == null)
        {
            Debug.LogWarning("I76EngSnd: engsnd.dat not found");
            return new List<I76EngSnd>();
        }
        rows = new List<I76EngSnd>();
        foreach (string line in System.Text.Encoding.ASCII.GetString(data).Split('\n'))
        {
            string word = line.Trim();
            if (word.Length == 0 || word[0] == '#')
            {
                continue;
            }
            // A null separator splits on any whitespace, so columns can be spaced with tabs or
            // spaces.
            string[] c = word.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Eleven columns are needed: id, component, revable, loop, horn and three name and
            // time pairs.
            if (c.Length < 11)
            {
                continue;
            }
            I76EngSnd row = new I76EngSnd
            {
                Id = int.Parse(c[0], CultureInfo.InvariantCulture),
                Component = int.Parse(c[1], CultureInfo.InvariantCulture),
                Revable = int.Parse(c[2], CultureInfo.InvariantCulture) != 0,
                Loop = Name(c[3]),
                Horn = Name(c[4])
            };
            for (int k = 0; k < 3; k++)
            {
                row.Start[k] = Name(c[5 + k * 2]);
                row.StartTime[k] = float.Parse(c[6 + k * 2], CultureInfo.InvariantCulture);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A name, or null for NONE.
    /// </summary>
    private static string Name(string p_name)
    {
        return String.Equals(p_name, "NONE", StringComparison.OrdinalIgnoreCase) ? null : p_name;
    }

    public static I76EngSnd Find(I76Resources p_resources, int p_id)
    {
        // A linear search; with duplicate ids the first row wins.
        foreach (I76EngSnd one in Rows(p_resources))
        {
            if (one.Id == p_id)
            {
                return one;
            }
        }
        return null;
    }

    /// <summary>
    /// The engine's component, or -1 when the table has no such engine.
    /// </summary>
    public static int ComponentOf(I76Resources p_resources, int p_id)
    {
        I76EngSnd found = Find(p_resources, p_id);
        return found == null ? -1 : found.Component;
    }

    /// <summary>
    /// Picks a start by a fraction: above 0.66 the first, above 0.33 the
    /// second, else the third.
    /// </summary>
    public int StartIndex(float p_fraction)
    {
        // For example 0.5 gives 1 and 0.2 gives 2; exactly 0.66 falls into the second start.
        return p_fraction > 0.66f ? 0 : (p_fraction > 0.33f ? 1 : 2);
    }
}
