using System;
using System.Collections.Generic;
using UnityEngine;

// The end-of-match results: each slot's kill tally, read from CombatSession.Career, and the winner.
public sealed class NetResults
{
    /// <summary>
    /// The id of the text line that names the winner or announces the draw; it sits under the two
    /// columns.
    /// </summary>
    private const int WinnerId = 2007;

    // Slots 0-3 down the left, 4-7 down the right — eight names plus a score each, and the winner's
    // line under them.
    private static readonly int[] s_nameIds = { 1017, 1020, 1021, 1037, 1023, 1025, 1027, 1038 };
    /// <summary>
    /// Both tables hold eight ids: slot n's name and score go to entry n, so slots 0-3 fill the
    /// left column and 4-7 the right.
    /// </summary>
    private static readonly int[] s_scoreIds = { 1018, 1022, 1024, 1039, 1026, 1028, 1029, 1040 };

    /// <summary>
    /// One results row: a slot's name and its net kill score.
    /// </summary>
    public struct Line
    {
        public string Name;
        /// <summary>
        /// Unsigned, so the self-kill subtraction wraps below zero. Show casts it back to short, so
        /// 65535 appears as -1.
        /// </summary>
        public ushort Score;
    }

    public readonly List<Line> Lines = new List<Line>();

    // Empty when there is no winner to name.
    public string Winner = "";

    // Reads CombatSession.Career, the record the session ended with.  null when there is nothing to
    // read, so the caller does nothing.
    public static NetResults Capture(IList<NetLobby.MatchSlot> p_slots, bool p_teams)
    {
        // Nothing is captured unless the match driver reports that the match started.
        if (p_slots == null || p_slots.Count == 0 || !NetMatchDriver.Started) return null;

        CareerRecord career = CombatSession.Career;
        // Capped at eight because the id tables and the Kills grid only cover eight slots.
        int total = Math.Min(p_slots.Count, 8);
        var result = new NetResults();

        for (int slot = 0; slot < total; slot++)
        {
            Line line = new Line { Name = p_slots[slot].Name };

            // Slot order and player number can differ, so each slot is mapped to its player before
            // the tally is read.
            int player = NetMatchDriver.SlotPlayer(slot);
            for (int other = 0; other < total; other++)
            {
                // Kills of the other riders add to the score, kills of oneself take from it.
                ushort got = (ushort)KillsOf(career, player, NetMatchDriver.SlotPlayer(other));
                // Example: 3 kills of others and 1 of oneself gives 3 - 1 = 2. With 0 and 1 it
                // wraps to 65535, which shows as -1.
                if (other == slot) line.Score -= got; else line.Score += got;
            }
            result.Lines.Add(line);
        }

        // The career's winner code: zero or more is a player, -1 names "Nobody", and -2 leaves
        // Winner empty, which reads as a draw.
        int winner = career.Winner;
        if (winner >= 0)
        {
            // The winner's slot is found rather than assumed.
            winner = -1;
            for (int slot = 0; slot < total; slot++)
                if (NetMatchDriver.SlotPlayer(slot) == career.Winner) winner = slot;
            if (winner < 0)
                Debug.LogWarning($"NetResults: winner {career.Winner} is no match slot's player");
        }
        // Lines are still in slot order here, so the winner's slot indexes Lines directly. Sorting
        // has to come after this lookup.
        if (winner == -1)
            result.Winner = "Nobody";
        else if (winner == -2)
            result.Winner = "";
        else if (p_teams)
            result.Winner = $"\"{result.Lines[winner].Name}\" ({(p_slots[winner].Team == 1 ? "Clan Jade Falcon" : "Clan Wolf")})";
        else
            result.Winner = $"\"{result.Lines[winner].Name}\"";

        // Highest score first.
        Sort(result.Lines);

        return result;
    }

    // The tally's cell, or zero for a player outside the record.  Bounds before indexing.
    private static int KillsOf(CareerRecord p_career, int p_killer, int p_victim)
    {
        // The Kills grid is read only for players 0-7 on both axes.
        if (p_killer < 0 || p_killer >= 8
            || p_victim < 0 || p_victim >= 8) return 0;
        return p_career.Kills[p_killer, p_victim];
    }

    /// <summary>
    /// Selection sort on the unsigned score, largest first. A wrapped negative score counts as a
    /// large number here.
    /// </summary>
    private static void Sort(List<Line> p_records)
    {
        for (int deck = 0; deck < p_records.Count; deck++)
        {
            int best = deck;
            for (int rest = deck + 1; rest < p_records.Count; rest++)
                if (p_records[best].Score < p_records[rest].Score) best = rest;
            Line swap = p_records[deck];
            p_records[deck] = p_records[best];
            p_records[best] = swap;
        }
    }

    public ShellDialog Show(Action p_done = null)
    {
        // The two columns of names and scores.
        ShellDialog.Template template = new ShellDialog.Template
        {
            caption = "MISSION RESULTS", x = 36f, y = 34f, width = 350f, height = 196f
        }
        .Button(1, "OK", 149f, 170f, 50f, 14f, true)
        .Text(-1, "Callsign", 29f, 46f, 61f, 9f).Text(-1, "Kills", 97f, 46f, 61f, 9f)
        .Text(-1, "Callsign", 189f, 46f, 61f, 9f).Text(-1, "Kills", 257f, 46f, 61f, 9f);

        // The two columns use slightly different row heights, so each has its own list.
        float[] leftY = { 57f, 76f, 93f, 109f };
        float[] rightY = { 59f, 77f, 93f, 109f };
        // Each pass places row index of the left column (slot index) and of the right column (slot
        // index + 4).
        for (int index = 0; index < 4; index++)
        {
            template.Text(s_nameIds[index], "", 29f, leftY[index], 61f, 12f)
                .Text(s_scoreIds[index], "", 96f, leftY[index], 61f, 12f);
            template.Text(s_nameIds[index + 4], "", 190f, rightY[index], 61f, 12f)
                .Text(s_scoreIds[index + 4], "", 257f, rightY[index], 61f, 12f);
        }

        // The winner's line, below the two columns.
        template.Text(WinnerId, "", 29f, 138f, 289f, 19f);

        return ShellDialog.Open(template, dialog =>
        {
            // Filled in sorted order, so the top scorer takes the first left cell and the columns
            // read down in rank.
            for (int index = 0; index < Lines.Count && index < 8; index++)
            {
                dialog.SetText(s_nameIds[index], Lines[index].Name);
                dialog.SetText(s_scoreIds[index], ((short)Lines[index].Score).ToString());
            }
            // Cells past the last line are blanked so that no template text stays visible.
            for (int index = Lines.Count; index < 8; index++)
            {
                dialog.SetText(s_nameIds[index], "");
                dialog.SetText(s_scoreIds[index], "");
            }
            // An empty Winner means a draw; otherwise the winner's text is followed by the
            // completion sentence.
            dialog.SetText(WinnerId, Winner != "" ? $"{Winner} completed the mission." : "The Keshik has declared a draw.");
        }, (dialog, id) =>
        {
            // Only the OK button, id 1, ends the dialog. Returning true handles every other id as
            // well.
            if (id == 1) dialog.End(0);
            return true;
        }, _ => p_done?.Invoke());
    }
}
