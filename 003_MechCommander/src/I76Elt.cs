/*
 * Reads a plain-text layout of labelled rectangles, found through a file name stored in a .vdf,
 * into tables keyed by map name. ForVdf takes the name from the VDFC chunk with Name, reads that
 * file and hands it to Parse, which yields an empty layout when the data is missing. Parse puts
 * each label line under the most recent dst or src line, and Find then searches those tables by
 * map and label name, ignoring case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A HUD layout's dst and src tables of labelled rectangles.
///
///     dst GIZMOTIMERWINDOW
///     label time 651 420 32 16
/// </summary>
public sealed class I76Elt
{
    /// <summary>
    /// In file order; several tables may share a map name, and Find searches all of them.
    /// </summary>
    public readonly List<Table> Tables = new List<Table>();

    /// <summary>
    /// The layout file a .vdf names: 13 characters at offset 64 of its VDFC chunk.
    /// </summary>
    public static string Name(byte[] p_vdf)
    {
        if (p_vdf == null)
        {
            return null;
        }
        foreach ((string Name, int At, int Len) in I76Catalog.Chunks(p_vdf))
        {
            // The length check, Len - 8 ≥ 77, covers the 13 characters read from offset 64, which
            // end at 77.
            if (Name == "VDFC" && Len - 8 >= 77)
            {
                return I76Catalog.Text(p_vdf, At + 64, 13);
            }
        }
        return null;
    }

    public static I76Elt ForVdf(I76Resources p_resources, byte[] p_vdf)
    {
        string name = Name(p_vdf);
        byte[] data = String.IsNullOrEmpty(name) ? null : p_resources.Read(name);
        if (data == null)
        {
            Debug.LogWarning("I76Elt: the .vdf's layout file " + (name ?? "(none)") + " not found");
        }
        // A missing file still yields an empty layout, never null, and Find on it returns false.
        return Parse(data);
    }

    public static I76Elt Parse(byte[] p_data)
    {
        I76Elt made = new I76Elt();
        if (p_data == null)
        {
            return made;
        }
        Table open = null;
        foreach (string line in System.Text.Encoding.ASCII.GetString(p_data).Split('\n'))
        {
            // Splitting on CR as well handles CRLF lines; blank and one-word lines are skipped.
            string[] word = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (word.Length < 2)
            {
                continue;
            }
            if (word[0].Equals("dst", StringComparison.OrdinalIgnoreCase)
                || word[0].Equals("src", StringComparison.OrdinalIgnoreCase))
            {
                // A dst or src line with a map name opens a new table, which receives the labels
                // that follow until the next such line.
                open = new Table { Map = word[1], Dst = word[0].Equals("dst", StringComparison.OrdinalIgnoreCase) };
                made.Tables.Add(open);
                continue;
            }
            // Labels before any table, other keywords and labels short of four numbers are
            // skipped.
            if (open == null || !word[0].Equals("label", StringComparison.OrdinalIgnoreCase) || word.Length < 6)
            {
                continue;
            }
            // A label whose four numbers don't all parse is dropped: label time 651 420 32 16
            // gives X 651, Y 420, W 32, H 16.
            if (int.TryParse(word[2], out int x) && int.TryParse(word[3], out int y)
                && int.TryParse(word[4], out int w) && int.TryParse(word[5], out int h))
            {
                open.Recs.Add(new Rec { Map = open.Map, Name = word[1], X = x, Y = y, W = w, H = h });
            }
        }
        return made;
    }

    /// <summary>
    /// Finds an entry by name in the tables of a map.
    /// </summary>
    public bool Find(string p_map, string p_entry, out Rec p_rec)
    {
        // Returns the first match in file order, from dst and src tables alike.
        foreach (Table table in Tables)
        {
            if (!table.Map.Equals(p_map, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (Rec rec in table.Recs)
            {
                if (rec.Name.Equals(p_entry, StringComparison.OrdinalIgnoreCase))
                {
                    p_rec = rec;
                    return true;
                }
            }
        }
        p_rec = default;
        return false;
    }

    public sealed class Table
    {
        public string Map;
        public bool Dst;
        public readonly List<Rec> Recs = new List<Rec>();
    }

    public struct Rec
    {
        public string Map;
        public string Name;
        public int X;
        public int Y;
        public int W;
        public int H;
    }
}
