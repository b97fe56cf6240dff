/*
 * Builds and runs the debrief shown after a campaign or combat-simulator battle. Prepare must run
 * first. It copies the battle's results and career blocks from SimHandoff, lays out the objectives
 * table and the honor settlement as markup text, and updates the pilot's honor, rank, kills and
 * accuracy counts. It then advances or fails the mission and saves, leaving the outcome, mission
 * and texts in statics. Draw builds the screen from those statics: record pages, results page,
 * background, videos and sounds. Frame runs each tick, typing the pages, handling the four buttons
 * or the open ArchiveReader, and ending through Done or Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The debrief between two campaign missions.  It shows the mission's record text
/// and its objectives with their completion times, settles honor, kills and the
/// star's underweight bonus, promotes the pilot after a trial and decides which
/// movies follow.  The ArchiveReader drawn over its own background pages through
/// the whole record.
/// </summary>
public sealed class GblDebriefScreen : IShellScreen
{
    /// <summary>
    /// Layout of the results block: its size, the size of one objective entry, where the entries
    /// start, the most entries read, the career block's size and the offset of the outcome status.
    /// </summary>
    const int ResultsSize = 2516;
    const int ObjectiveSize = 52;
    const int ObjectivesAt = 20;
    const int MaxObjectives = 48;
    const int CareerSize = 80;
    const int StatusAt = 16;

    // Background images.
    const int ImageDebrief = 21;
    const int ImageReader = 17;     // the record viewer's plate

    // Movie slots.
    const int SlotRight = 0, SlotExit = 1, SlotVoicePlain = 2, SlotVoiceLit = 3, SlotMovie = 4;
    // Buttons.
    const int ButtonExit = 0, ButtonReader = 1, ButtonReplay = 2, ButtonVoice = 3;
    /// <summary>
    /// Reader and Replay share one rectangle; DrawScreen enables Replay after a failure, disables
    /// it after a win, and disables Reader unless the mission was won with pages to read.
    /// </summary>
    static readonly MenuButton[] Buttons =
    {
        new MenuButton(2, 248, 90, 476, 0, 0, ""),      //Exit
        new MenuButton(552, 248, 640, 476, 0, 0, ""),   //Reader
        new MenuButton(552, 248, 640, 476, 0, 0, ""),   //Replay
        new MenuButton(14, 86, 34, 154, 0, 0, ""),      //Voice
    };
    static readonly MenuButton[] ReaderButtons =
    {
        new MenuButton(278, 437, 361, 465, 0, 0, ""),
        new MenuButton(116, 437, 204, 465, 0, 0, ""),
        new MenuButton(436, 437, 524, 465, 0, 0, ""),
        new MenuButton(510, 550, 609, 574, 560, 555, ""),
    };
    // The rank movies, indexed by the pilot's rank.
    static readonly string[] RankMovies = { "rankia", "rankia", "rankib", "rankic", "rankid", "rankie" };

    /// <summary>Set by Prepare, consumed by Draw.</summary>
    static int campaign, outcome;
    /// <summary>
    /// Stays -1 until Prepare runs; the range checks in Draw, DrawScreen, Exit and the Replay
    /// button treat that as no mission.
    /// </summary>
    static int mission = -1;
    /// <summary>
    /// resultsText is the markup laid out into the results page; rankText goes to the record pages
    /// and stays empty unless a trial promotion message applies.
    /// </summary>
    static string resultsText = "";
    static string rankText = "";

    readonly ShellMain shell;
    ShellPage page;                 // the scrolling mission debrief
    ShellPage results;              // the honor settlement
    ButtonMenu menu;
    ArchiveReader reader;
    ShellSample ambience;
    ShellSample voice;
    bool done;
    /// <summary>
    /// Draw takes the first record page as page, and the rest stay here to make the Reader button
    /// usable; readerPages feeds the ArchiveReader.
    /// </summary>
    readonly List<ShellPage> pages = new List<ShellPage>();
    readonly List<ShellPage> readerPages = new List<ShellPage>();

    // Whether a button is lit, and whether this is the first frame.
    bool hovered = true, firstFrame = true;

    GblDebriefScreen(ShellMain shell) { this.shell = shell; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        campaign = outcome = 0;
        mission = -1;
        resultsText = rankText = "";
    }

    /// <summary>
    /// Little-endian 16-bit read: bytes 0x34 then 0x12 give 0x1234.
    /// </summary>
    static int U16(byte[] data, int at) { return data[at] | data[at + 1] << 8; }
    static string D(int value) { return value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Pads to three digits, so 350 gives "350" and 7 gives "007", matching the three-digit
    /// arguments used with \g in the table header.
    /// </summary>
    static string D3(int value) { return value.ToString("000", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Returns null for a missing file or an I/O or permission error, so callers can fall back to
    /// another file with ??.
    /// </summary>
    static byte[] ReadFile(string path)
    {
        try
        {
            return GameFs.FileExists(path) ? GameFs.ReadAllBytes(path) : null;
        }
        catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the post-battle record, settles honor, rank and kills, and decides which
    /// movies follow.  A trial the player won with kills, or one that counts as won
    /// without them, is recorded as won.
    /// </summary>
    public static void Prepare(ShellMain shell, bool combatSimulator, out string[] movies)
    {
        // Stays null unless a counted win on a known mission supplies its Win list or a failure
        // qualifies for the death movie.
        movies = null;
        // Without a chosen pilot a fresh one is used; it is not in GblPilots.All, so
        // GblPilots.Save does not write its changes.
        GblPilot pilot = GblPilots.Current ?? new GblPilot();
        // A clan's pilot of the roster is settled through a copy of his record, on his clan's trek.
        PilotRecord clanPilot = PilotRoster.CurrentPilot;
        if (clanPilot != null)
        {
            // Only these six fields are copied, and only they are written back at the end; Stage,
            // Fails and FailedMissions start at zero on the copy.
            pilot = new GblPilot { Mission = clanPilot.Mission, Rank = clanPilot.Rank, Honor = clanPilot.Honor,
                Kills = clanPilot.Kills, Hits = clanPilot.Hits, ShotsFired = clanPilot.ShotsFired };
        }
        PilotRoster.Mission[] trek = clanPilot != null ? PilotRoster.CampaignMissions[clanPilot.Clan] : null;
        campaign = combatSimulator ? 2 : 0;
        mission = pilot.Mission;
        // known is true for an in-range GblShell mission when no clan trek applies; it gates the
        // Win movies, the Stage update and the death movie.
        bool known = trek == null && mission >= 0 && mission < GblShell.Missions.Length;
        // In the combat simulator nothing counts as a trial; a roster pilot checks his trek's
        // entry, and any other pilot asks GblShell.
        bool trial = campaign != 2 && (trek != null ? mission >= 0 && mission < trek.Length && trek[mission].Trial
            : known && GblShell.IsTrial(mission));

        // Both blocks are zero-filled at full size before the handed-off data is copied in, so
        // missing or short data reads as zeros rather than running out of range.
        byte[] blank = new byte[ResultsSize];
        if (SimHandoff.MissionResults != null)
        {
            Array.Copy(SimHandoff.MissionResults, blank, Math.Min(SimHandoff.MissionResults.Length, ResultsSize));
        }
        byte[] record = new byte[CareerSize];
        if (SimHandoff.CareerRecord != null)
        {
            Array.Copy(SimHandoff.CareerRecord, record, Math.Min(SimHandoff.CareerRecord.Length, CareerSize));
        }

        // Career counters are little-endian 16-bit values at fixed offsets; flags is a single
        // byte.
        int directKills        = U16(record, 7);
        int shotsFired         = U16(record, 19);
        int hits               = U16(record, 21);
        int flags              = record[29];
        int mechKills          = U16(record, 30);
        int friendlyDeaths     = U16(record, 52);
        int directVehicleKills = U16(record, 68);
        int vehicleKills       = U16(record, 74);
        if (trial)
        {
            // A trial with any kill, or one that GblShell says is won without kills, gets status 2
            // and its first objective set to 1, whatever the battle reported.
            if (directKills + mechKills != 0 || GblShell.TrialWonWithoutKills(mission))
            {
                BitConverter.GetBytes(2).CopyTo(blank, StatusAt);
                BitConverter.GetBytes(1).CopyTo(blank, ObjectivesAt);    // the first objective succeeded
            }
        }
        // Outcome 2 is treated as a win and 3 as a failure; any other value adds no honor and
        // neither advances nor fails the mission.
        outcome = BitConverter.ToInt32(blank, StatusAt);

        // The count at offset 4 is clamped to 0..48, so at most 48 entries of 52 bytes each are
        // read, starting at offset 20.
        int objectives = Math.Max(0, Math.Min(BitConverter.ToInt32(blank, 4), MaxObjectives));
        // Defaults for when neither difficulty file exists; a shorter file overwrites only its
        // leading bytes.
        byte[] config = {0, 0, 1, 1, 1, 1};
        byte[] file = ReadFile(GameFiles.DifficultyConfig) ?? ReadFile(GameFiles.InstallDifficultyConfig);
        if (file != null)
        {
            Array.Copy(file, config, Math.Min(file.Length, config.Length));
        }
        // If any of these three tests holds, career advancement is blocked: honor gained is
        // zeroed, no rank is gained and the mission does not advance.
        bool disabled = config[0] == 1 || config[1] == 1 || config[3] == 0;
        VfxFont font = shell.BodyFont;

        StringBuilder text = new StringBuilder();
        // Without a body font every width is 0.
        int Width(string line) { return font == null ? 0 : font.TextWidth(line); }
        int Time(int k) { return BitConverter.ToInt32(blank, ObjectivesAt + k * ObjectiveSize + 12); }

        // Replaces {G} with a \g350 stop and a \b code carrying the number's width, then the
        // number; for 5000 drawn 28 wide this gives \g350\b0285000.
        void Line(string format, int value)
        {
            string number = D(value);
            text.Append(format.Replace("{G}", "\\g" + D3(350) + "\\b" + D3(Width(number)) + number));
        }

        // They are sorted by completion time and the unfinished objectives last.
        List<int> order = new List<int>();
        for (int k = 0; k < objectives; k++) { order.Add(k); }
        // An objective with a negative time sorts after finished ones, and finished ones sort by
        // time; times 90, -1 and 30 come out as 30, 90, then DNF.
        int Compare(int a, int b)
        {
            if (Time(a) < 0) return 1;
            if (Time(b) < 0) return -1;
            return Time(a).CompareTo(Time(b));
        }
        // Insertion sort that moves an entry only past strictly greater ones, so equal times keep
        // their order in the record.
        for (int i = 1; i < order.Count; i++)
        {
            int picked = order[i];
            int j = i - 1;
            while (j >= 0 && Compare(order[j], picked) > 0) { order[j + 1] = order[j]; j--; }
            order[j + 1] = picked;
        }

        // The header and every row use the same \g stops at 40, 110 and 400, so the columns line
        // up.
        text.Append("Time\\g040Type\\g110Objective\\g400Status\\n");
        foreach (int k in order)
        {
            int entry = ObjectivesAt + k * ObjectiveSize;
            int status = BitConverter.ToInt32(blank, entry);
            int type = BitConverter.ToInt32(blank, entry + 4);
            int finished = Time(k);

            string typeName;
            switch (type)
            {
                case 0: typeName = "Default"; break;
                case 1: typeName = "Primary"; break;
                case 2: typeName = "Secondary"; break;
                case 4: typeName = "Tertiary"; break;
                case 8: typeName = "Return"; break;
                default: typeName = "Unknown"; break;
            }

            string statusName;
            switch (status)
            {
                case 1: statusName = "Successful"; break;
                case 0: statusName = "Failed"; break;
                default: statusName = "Unknown"; break;
            }

            StringBuilder name = new StringBuilder();
            bool skipped = false;
            // The name is read from 20 bytes into the entry up to a zero byte or the end of the
            // buffer, one byte per character.
            for (int at = entry + ObjectivesAt; at < blank.Length && blank[at] != 0; at++)
            {
                if (blank[at] < 33)
                {
                    // One space stands for each run of control codes.
                    if (!skipped) { name.Append(' '); skipped = true; }
                }
                else
                {
                    skipped = false;
                    name.Append((char)blank[at]);
                }
            }

            // Seconds are shown as mm:ss with the minutes wrapped at 60, so 3725 gives 02:05; a
            // negative time shows DNF.
            string minutes = finished < 0
                ? "DNF"
                : ((finished / 60) % 60).ToString("00", CultureInfo.InvariantCulture)
                    + ":" + (finished % 60).ToString("00", CultureInfo.InvariantCulture);
            text.Append(String.Format("{0}\\g040{1}\\g110{2}\\g400{3}\\n",
                minutes, typeName, name, statusName));
        }

        // Completion starts at 5000 and drops to 0 if any primary objective (type 1) failed; each
        // completed secondary adds 1500 and each completed tertiary adds 500.
        int score = 0, completion = 5000;
        int secondary = 0, tertiary = 0;
        for (int k = 0; k < objectives; k++)
        {
            int entry = ObjectivesAt + k * ObjectiveSize;
            int status = BitConverter.ToInt32(blank, entry);
            int type = BitConverter.ToInt32(blank, entry + 4);
            if (type == 1 && status == 0) { completion = 0; }      // the mission was lost
            if (type == 2 && status == 1) { secondary++; }
            if (type == 4 && status == 1) { tertiary++; }
        }

        Line("Mission Completion:{G}\\n", completion);
        score += completion;
        if (secondary > 0)
        {
            score += secondary * 1500;
            Line("Secondary Objective Completed:\\t\\t1500\\t(x" + D(secondary) + "){G}\\n", secondary * 1500);
        }
        if (tertiary > 0)
        {
            score += tertiary * 500;
            Line("Tertiary Objective Completed:\\t\\t500\\t(x" + D(tertiary) + "){G}\\n", tertiary * 500);
        }
        // Friendly losses cost 4000 each, and they are charged only on a win.
        if (friendlyDeaths != 0 && outcome == 2)
        {
            score += friendlyDeaths * -4000;
            Line("Friendly Unit Deaths:\\t\\t\\t\\t-4000\\t(x" + D(friendlyDeaths) + "){G}\\n", friendlyDeaths * -4000);
        }

        text.Append("\\t\\t\\t\\t\\t\\tdirect\\ttotal\\n");
        // Mech kills score 250 each and add the total count to Kills; vehicle kills score 125 each
        // on the total, but only direct vehicle kills are added to Kills.
        score += mechKills * 250;
        pilot.Kills += mechKills;
        Line("Enemy Mechs Destroyed:\\t\\t\\t" + D(directKills) + "\\t" + D(mechKills) + "{G}\\n", mechKills * 250);
        score += vehicleKills * 125;
        pilot.Kills += directVehicleKills;
        Line("Enemy Vehicles Destroyed:\\t\\t\\t" + D(directVehicleKills) + "\\t" + D(vehicleKills) + "{G}\\n", vehicleKills * 125);

        // Underweight is Size times Tonnage minus each fielded mech's chassis tonnage, skipping
        // out-of-range chassis; Size 3 and Tonnage 100 with mechs of 75, 70 and 65 tons leave 90,
        // worth 2250.
        CustomStar star = StarState.GetStar(0);
        int underweight = star.Size * star.Tonnage;
        for (int k = 0; k < star.Count; k++)
        {
            int type = star.Mechs[k].Chassis;
            if (type >= 0 && type < StarState.MechChassis.Length) { underweight -= StarState.MechChassis[type].Tonnage; }
        }
        if (underweight > 0)
        {
            score += underweight * 25;
            Line("Star Underweight Bonus:\\t\\t\\t25\\t(x" + D(underweight) + " tons){G}\\n", underweight * 25);
        }
        // No shots fired counts as no hits.
        double accuracy = shotsFired == 0 ? 0 : (double)hits / shotsFired;
        // 70% or better earns 750; when hits exceed shots the ratio is above 1, and both the line
        // and the bonus are left out.
        int accuracyBonus = accuracy >= 0.7 ? 750 : 0;
        if (accuracy <= 1)
        {
            string number = (accuracy * 100).ToString("0.0", CultureInfo.InvariantCulture).PadLeft(3);
            Line("Hit Percentage:\\t\\t\\t\\t" + number + "{G}\\n", accuracyBonus);
            score += accuracyBonus;
        }
        pilot.Hits += hits;
        pilot.ShotsFired += shotsFired;
        // A difficulty byte other than 0, 1 or 2 leaves the multiplier at 0, so a win's honor
        // becomes 0.
        double multiplier = 0;
        string difficulty = "";
        switch (config[5])
        {
            case 0: multiplier = 0.8; difficulty = "EASY"; break;
            case 1: multiplier = 1.0; difficulty = "MEDIUM"; break;
            case 2: multiplier = 1.3; difficulty = "HARD"; break;
        }

        // When config[4] is 0, honor is zeroed and no multiplier applies. Otherwise a win shows
        // the raw honor and then the multiplied, truncated value: 5125 on HARD gives 6662.
        if (config[4] == 0)
        {
            text.Append("\\cThe Keshik deems it Dishonorable to Alter Heat Tracking\\n");
            score = 0;
        }
        else if (outcome == 2)
        {
            Line("Mission Honor:{G}\\n", score);
            score = (int)(score * multiplier);
            Line("Difficulty Multiplier:\\t(" + difficulty + " = "
                + multiplier.ToString("0.0", CultureInfo.InvariantCulture) + "){G}\\n", score);
        }
        // These zeroings come after the multiplier, so they override it.
        if (disabled)
        {
            text.Append("\\cNo Career Advancement with Altered Reality Enabled\\n");
            score = 0;
        }
        if (outcome == 3)
        {
            text.Append("\\n\\cMission Failed:  NO HONOR ACQUIRED\\n");
            score = 0;
        }
        // Only a win changes career honor, but the line shows the running total either way.
        if (outcome == 2) { pilot.Honor += score; }
        Line("Career Honor:{G}\\n", pilot.Honor);

        resultsText = text.ToString();
        rankText = "";

        // The combat simulator commits nothing.
        if (campaign != 2)
        {
            int promotions = 0;
            // A won trial with advancement allowed gains one rank for each objective whose status
            // is 1.
            if (trial && !disabled && outcome == 2 && config[4] == 1)
            {
                for (int k = 0; k < objectives; k++)
                {
                    if (BitConverter.ToInt32(blank, ObjectivesAt + k * ObjectiveSize) == 1) { promotions++; }
                }
            }
            pilot.Rank += promotions;
            // The message is built only while the new rank is below GblShell.RankShown, for a
            // trial won with kills or counted won without them; the name is indexed by the new
            // rank, floored at 0.
            if (pilot.Rank < GblShell.RankShown)
            {
                if (trial)
                {
                    if (directKills + mechKills != 0 || GblShell.TrialWonWithoutKills(mission))
                    {
                        rankText = "\\nYou have earned the rank of " + GblShell.RankNames[Math.Max(0, pilot.Rank)] + ".\\n\\n";
                    }
                }
            }
            // The cap to 8 is applied after the message has been chosen.
            if (pilot.Rank > 8) { pilot.Rank = 8; }

            // A counted win resets Fails, moves to the next mission and takes the finished
            // mission's Stage; after any failed mission, passing 16 sets the mission to 22.
            if (outcome == 2 && !disabled)
            {
                if (known)
                {
                    movies = GblShell.Missions[mission].Win;
                }

                pilot.Fails = 0;
                pilot.Mission++;
                if (known) { pilot.Stage = GblShell.Missions[mission].Stage; }
                if (pilot.FailedMissions != 0 && pilot.Mission > 16) { pilot.Mission = 22; }
            }
            else if (outcome == 3)
            {
                pilot.Fails++;
                // The death movie needs a failed, known, non-trial mission below 17 other than 3,
                // with flag value 4 set and 2 clear; Fails is at least 1 by this point.
                if (known && pilot.Fails > 0 && !trial && mission < 17 && mission != 3
                    && (flags & 2) == 0 && (flags & 4) != 0)
                {
                    movies = new[] { "deathmov" };
                }
                pilot.FailedMissions++;
            }
            // The GblPilots list is saved even when a roster copy was settled; in that case the
            // copy's six fields are then written back and the roster is saved.
            GblPilots.Save();
            if (clanPilot != null)
            {
                clanPilot.Mission = pilot.Mission;
                clanPilot.Rank = pilot.Rank;
                clanPilot.Honor = pilot.Honor;
                clanPilot.Kills = pilot.Kills;
                clanPilot.Hits = pilot.Hits;
                clanPilot.ShotsFired = pilot.ShotsFired;
                PilotRoster.Save();
            }
        }
    }

    public static GblDebriefScreen Draw(ShellMain shell)
    {
        GblDebriefScreen screen = new GblDebriefScreen(shell);
        // Reading Current makes GblPilots load before the screen uses it.
        _ = GblPilots.Current;
        string scenario = shell.Scenario ?? "";
        if (campaign != 2)
        {
            string mission = "";
            // The id is the scenario name up to its first '.' or four characters, padded with '_';
            // "ab.cd" gives "AB__DBFS" on a win and "AB__DBFF" otherwise.
            for (int k = 0; k < 4 && k < scenario.Length && scenario[k] != '.'; k++) { mission += scenario[k].ToString(); }

            // The record keys off the mission id and whether the player won.
            string key = (mission.PadRight(4, '_') + (outcome == 2 ? "DBFS" : "DBFF")).ToUpperInvariant();
            // The same record is paged twice, once for the debrief's small box and once at the
            // reader's size, with rankText passed to both.
            TextPages.LoadTextPages(screen.pages, 367, 29, 230, 158, key, shell.BodyFont, rankText);
            TextPages.LoadTextPages(screen.readerPages, 88, 30, 454, 370, key, shell.BodyFont, rankText);
        }
        if (screen.pages.Count > 0) { screen.page = screen.pages[0]; screen.pages.RemoveAt(0); }
        // The reader's first page is disposed and removed.
        if (screen.readerPages.Count > 0) { screen.readerPages[0].Dispose(); screen.readerPages.RemoveAt(0); }

        List<ShellPage> results = new List<ShellPage>();
        // Only the first results page is kept and the others are disposed, so text that does not
        // fit on it is not shown.
        TextPages.LayoutTextPages(resultsText, results, shell.BodyFont, ShellText.IdentityExcept(0, 255), 85, 268, 469, 196, null);
        screen.results = results.Count > 0 ? results[0] : null;
        for (int i = 1; i < results.Count; i++) { results[i].Dispose(); }

        screen.DrawScreen();

        // Ambience loop at 50, and the debrief voice at 75.
        screen.ambience = Sample(shell, shell.Database, 122, 50);
        screen.ambience?.EnableLoop();
        screen.ambience?.Start();
        // The voice needs a win and a mission with a DebriefVoice of 0 or more; otherwise voice
        // stays null and the Voice button plays no sound.
        if (outcome == 2 && mission >= 0 && mission < GblShell.Missions.Length && GblShell.Missions[mission].DebriefVoice >= 0)
        {
            screen.voice = Sample(shell, GblShell.SoundDatabase, GblShell.Missions[mission].DebriefVoice, 75);
        }
        // The scroll and the results start typing.
        screen.page?.Restart();
        screen.results?.Restart();
        return screen;
    }

    static ShellSample Sample(ShellMain shell, MW2Database database, int item, int volume)
    {
        // An item of 0 or below, a null database or a missing item gives no sample, which callers
        // handle with ?..
        byte[] sound = item > 0 ? database?.GetItem(item) : null;
        if (sound == null) { return null; }
        ShellSample made = new ShellSample(shell.gameObject, sound,
            String.Format("GBL debrief {0:x}", item), SoundMods.Item(database, item));
        made.SetVolume(volume);
        return made;
    }

    // The background, the buttons and their movies.
    void DrawScreen()
    {
        shell.View.LoadBackground(shell.Database, ImageDebrief);
        menu = new ButtonMenu(shell.ButtonFont, Buttons, Buttons.Length);
        if (outcome == 3) { menu.EnableButton(ButtonReplay); }
        else if (outcome == 2) { menu.DisableButton(ButtonReplay); }

        // Reader stays disabled after anything but a win, or when the record has no pages beyond
        // the first, and Voice after anything but a win.
        if (pages.Count == 0 || outcome != 2) { menu.DisableButton(ButtonReader); }
        if (outcome != 2) { menu.DisableButton(ButtonVoice); }

        if (outcome == 2)
        {
            // On a win the plain and lit voice videos and the win panel play. The movie slot gets
            // a rank movie after a trial or the mission's prefix plus "dbfs" otherwise, and
            // nothing in the simulator.
            ShellVideo.Play(SlotVoicePlain, "wgbmc004", 14, 86, 68, 0);
            ShellVideo.Play(SlotVoiceLit, "wgbmcg04", 14, 86, 68, 0);
            ShellVideo.Play(SlotRight, "wgbdb001", 552, 248, 65, 0);
            GblPilot current = GblPilots.Current;
            string moviePrefix = null;
            if (campaign != 2 && mission >= 0 && mission < GblShell.Missions.Length)
            {
                moviePrefix = GblShell.IsTrial(mission) ? RankMovies[Mathf.Clamp(current != null ? current.Rank : 0, 0, 5)]
                    : GblShell.Missions[mission].Prefix + "dbfs";
            }
            if (moviePrefix != null) { ShellVideo.Play(SlotMovie, moviePrefix, 41, 28, 576, 0); }
        }
        else
        {
            ShellVideo.Play(SlotRight, "wgbdb004", 552, 248, 65, 0);
        }
        ShellVideo.Play(SlotExit, "wgbdb002", 2, 248, 65, 0);

        // Rewinds the right panel, the exit and the plain voice slots (0 to 2) to frame 0.
        for (int at = 0; at <= 2; at++) { ShellVideo.SetFrame(at, 0); }
        ShellVideo.Show(SlotRight);
        ShellVideo.Show(SlotExit);
        Show(SlotVoicePlain);
        Hide(SlotVoiceLit);
        ShellVideo.Show(SlotMovie);
        // Show clears flag 1 and Hide sets flag 32. The movie slot is given flag 1 here and again
        // on the first frame, and the Voice button clears it to play the movie.
        ShellVideo.SetFlags(SlotMovie, 1, 1);
        firstFrame = true;
        hovered = true;
    }

    static void Hide(int slot) { ShellVideo.SetFlags(slot, 32, 32); }
    static void Show(int slot) { ShellVideo.Show(slot); ShellVideo.SetFlags(slot, 1, 0); }

    public void Frame(float deltaTime)
    {
        if (done) { return; }
        // While the reader is open it takes all input: Quit ends the screen, Archive keeps the
        // reader open, and any other result closes it and redraws the debrief.
        if (reader != null)
        {
            ShellMessage readerCommand = reader.Run();
            if (readerCommand == ShellMessage.Quit) { Done(ShellMessage.Quit); }
            else if (readerCommand != ShellMessage.Archive) { CloseReader(); }
            return;
        }

        // Each pass types one more step of both pages; shell.Passes sets how many passes run per
        // frame.
        for (int step = 0; step < shell.Passes; step++)
        {
            if (page != null) { page.TypeStep(); }
            if (results != null) { results.TypeStep(); }
        }
        if (page != null) { page.Flush(); }
        if (results != null) { results.Flush(); }

        ShellMouse mouse = shell.Mouse;
        // Hover effects run once on entering a button, tracked by hovered; leaving every button
        // resets the frames once.
        int slot = menu.HitTest(mouse.X, mouse.Y);
        bool pressed = mouse.LeftPressed;
        int changeTo = -1;
        Action openOnConclusion = null;
        switch (slot)
        {
            case ButtonExit:
                if (!hovered)
                {
                    ShellVideo.SetFrame(SlotExit, 2);
                    ShellVideo.Show(SlotExit);
                    hovered = true;
                }
                if (pressed) { changeTo = Exit(out openOnConclusion); }
                break;
            case ButtonReader:
                if (!hovered)
                {
                    ShellVideo.SetFrame(SlotRight, 2);
                    ShellVideo.Show(SlotRight);
                    hovered = true;
                }
                if (pressed) { OpenReader(); }
                break;
            case ButtonReplay:
                if (!hovered)
                {
                    ShellVideo.SetFrame(SlotRight, 2);
                    ShellVideo.Show(SlotRight);
                    hovered = true;
                }
                if (pressed)
                {
                    if (mission >= 0 && mission < GblShell.Missions.Length) { shell.Scenario = GblShell.Missions[mission].Scenario; }
                    changeTo = 5;
                }
                break;
            case ButtonVoice:
                // The voice button is ignored while the movie is still playing.
                if (!ShellVideo.IsPlaying(SlotMovie))
                {
                    if (!hovered)
                    {
                        ShellVideo.Show(SlotVoiceLit);
                        Hide(SlotVoicePlain);
                        hovered = true;
                    }
                    if (pressed)
                    {
                        // The voice plays and the movie with it.
                        voice?.Stop();
                        voice?.Start();
                        ShellVideo.SetFrame(SlotMovie, 0);
                        ShellVideo.Show(SlotMovie);
                        ShellVideo.SetFlags(SlotMovie, 1, 0);
                    }
                }
                break;
            default:
                if (hovered)
                {
                    hovered = false;
                    ShellVideo.SetFrame(SlotExit, 0);
                    ShellVideo.SetFrame(SlotRight, 0);
                    ShellVideo.Show(SlotExit);
                    ShellVideo.Show(SlotRight);
                    ShellVideo.Show(SlotVoicePlain);
                    Hide(SlotVoiceLit);
                }
                break;
        }

        if (firstFrame) { ShellVideo.SetFlags(SlotMovie, 1, 1); firstFrame = false; }

        if (changeTo >= 0)
        {
            // When leave movies were chosen, the screen closes without posting a message and the
            // stored movie call runs instead.
            if (openOnConclusion != null) { Close(); openOnConclusion(); }
            else { Done(GblShell.Message(changeTo)); }
        }
    }

    /// <summary>The exit button: the next mission, or the mission's leave movies.</summary>
    int Exit(out Action instead)
    {
        // Returns message 1 for the simulator, anything but a win, or no pilot, and 16 for a pilot
        // past mission 21 with no failed missions. Otherwise, below 22 it points the scenario at
        // the pilot's next mission and, if the finished mission has Leave movies, hands back a
        // call that plays them. One edition tests the finished mission here instead of the
        // pilot's.
        instead = null;
        GblPilot pilot = GblPilots.Current;
        if (campaign == 2 || outcome != 2 || pilot == null) { return 1; }
        if (pilot.FailedMissions == 0 && pilot.Mission > 21) { return 16; }

        int next = GameEditions.IsTitanium(GameFiles.Edition) ? mission : pilot.Mission;
        if (next < 22)
        {
            if (pilot.Mission < GblShell.Missions.Length)
            {
                shell.Scenario = GblShell.Missions[pilot.Mission].Scenario;
            }

            if (mission >= 0 && mission < GblShell.Missions.Length && GblShell.Missions[mission].Leave.Length != 0)
            {
                string[] ending = GblShell.Missions[mission].Leave;
                instead = () => GblShell.PlayMovies(shell, ending, GblShell.Message(1), GblShell.Message(3));
            }
        }
        return 1;
    }

    void OpenReader()
    {
        // Hides every video slot and both pages and disposes the menu, but keeps the pages alive
        // for CloseReader.
        for (int slot = SlotRight; slot <= SlotMovie; slot++) { Hide(slot); }
        page?.Hide();
        results?.Hide();
        menu.Dispose();
        menu = null;
        shell.View.LoadBackground(shell.Database, ImageReader);
        reader = new ArchiveReader("", shell.BodyFont, -1, false, null, readerPages, ReaderButtons, ReaderButtons.Length);
    }

    void CloseReader()
    {
        // DrawScreen rebuilds the menu and the videos from the start, so every video is closed
        // before it runs.
        reader.Dispose();
        reader = null;

        // The debrief is drawn again and its scroll and results type on anew.
        ShellVideo.CloseAll();
        DrawScreen();
        page?.Restart();
        results?.Restart();
    }

    public void Interrupt(ShellMessage message) { Done(message); }

    void Done(ShellMessage message)
    {
        // The done check makes a second call post nothing.
        if (done) { return; }
        Close();
        shell.PostMessage(message, GblShell.Message(3));
    }

    void Close()
    {
        // Set first, so Frame and Done do nothing afterwards; every page, sound, video and the
        // menu are released before the screen unregisters from the shell.
        done = true;
        reader?.Dispose();
        reader = null;
        ShellVideo.CloseAll();
        menu?.Dispose();
        menu = null;
        page?.Dispose();
        results?.Dispose();
        foreach (ShellPage extra in pages) { extra.Dispose(); }
        foreach (ShellPage extra in readerPages) { extra.Dispose(); }
        ambience?.Dispose();
        voice?.Dispose();
        ambience = voice = null;
        shell.View.ClearGlyphs();
        shell.Unregister(this);
    }
}
