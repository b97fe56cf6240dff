using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>NSCORE: the Roadwars score table read from NSCORE.DAT.</summary>
public sealed class NitroMeleeScores : IShellScreen
{
    private const int CombatBackground = 23;
    private const int CtfBackground = 24;
    private const int RaceBackground = 25;
    private const int ClickSound = 75;
    private const int HeaderSize = 16;
    private const int RecordSize = 84;
    private const int Top = 70, RowStep = 24;
    private const int NameAt = 0, CarAt = 32, TeamAt = 64, WreckedAt = 72, KillsAt = 76, ScoreAt = 80, TextSize = 32;
    private const int BackX0 = 249, BackX1 = 389, BackY0 = 455, BackY1 = 472;
    private const int NameX = 32, CarX = 191, WreckedX = 436, KillsX = 500, ScoreX = 553;

    private static readonly string[] Teams = { "Grey Hounds", "Puce Panthers", "Crimson Kings", "Yellow Jackets", "Aqua Marines", "Mauve Mayhem", "Mr. Brown's Clowns", "Men In Black" };
    private static readonly string[] CtfTeams = { "Red Dawn", "Gang Green", "Purple Reign", "Black Plague" };

    private readonly ShellMain shell;
    private readonly ShellSample click;
    private readonly List<Row> rows = new();
    private readonly List<ShellImage> texts = new();
    private int ctf, race;

    /// <summary>NSCORE.DAT in the save folder; Write replaces it with a single row.</summary>
    private static string Path { get { return System.IO.Path.Combine(NitroFiles.SaveFolder, "NSCORE.DAT"); } }

    private NitroMeleeScores(ShellMain shell)
    {
        this.shell = shell;
        var audio = shell.Database.GetItem(ClickSound);
        if (audio != null) click = new ShellSample(shell.gameObject, audio, "Nitro scores click", SoundMods.Item(shell.Database, ClickSound));
    }

    /// <summary>One driver or team row of the table.</summary>
    private sealed class Row { public int Wrecked, Kills, Score; public string Name = "", Car = ""; }

    /// <summary>Reads the table, then loads the race, CTF or combat background and draws the rows.</summary>
    public static NitroMeleeScores Open(ShellMain shell)
    {
        var screen = new NitroMeleeScores(shell);
        screen.Read();
        shell.View.LoadBackground(shell.Database,
            screen.race != 0 ? RaceBackground : screen.ctf != 0 ? CtfBackground : CombatBackground);
        screen.Draw();
        return screen;
    }

    /// <summary>Writes NSCORE.DAT with one row. Header: dword entry count, then the team, CTF and
    /// race flags, all zero here. Each row is a 32-byte NUL-padded name, a 32-byte car name, then
    /// ints: team index, an unused word, wrecked, kills, score.</summary>
    public static void Write(string driver, string car, bool wrecked, int kills, int score)
    {
        // Header of 16 bytes and one 84-byte record; the unused header flags stay zero.
        var file = new byte[16 + 84];
        BitConverter.GetBytes(1).CopyTo(file, 0);
        var row = new byte[84];
        NameBytes(driver).CopyTo(row, NameAt);
        NameBytes(car).CopyTo(row, CarAt);
        BitConverter.GetBytes(wrecked ? 1 : 0).CopyTo(row, WreckedAt);
        // Kills keep only the low 16 bits, so 70000 becomes 4464.
        BitConverter.GetBytes(kills & 0xffff).CopyTo(row, KillsAt);
        BitConverter.GetBytes(score).CopyTo(row, ScoreAt);
        row.CopyTo(file, 16);
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)); File.WriteAllBytes(Path, file); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { Debug.LogWarning("NitroMeleeScores: " + Path + " could not be written: " + exception.Message); }
    }

    /// <summary>At most 31 characters, leaving room for the terminator.</summary>
    private static byte[] NameBytes(string name)
    {
        var text = name ?? "";
        // Names are cut to 31 bytes so the 32-byte field always ends with a zero byte.
        if (text.Length > TextSize - 1) text = text.Substring(0, TextSize - 1);
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>Reads the header flags and rows. With the team flag set, a team row is added
    /// before each new team's drivers, whose names are indented.</summary>
    private void Read()
    {
        rows.Clear();
        byte[] data;
        try { if (!File.Exists(Path)) return; data = File.ReadAllBytes(Path); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { Debug.LogWarning("NitroMeleeScores: " + Path + " could not be read: " + exception.Message); return; }
        // A missing, unreadable or too-short file leaves the table empty; header flags are then
        // not read.
        if (data.Length < HeaderSize) return;

        var count = BitConverter.ToUInt32(data, 0);
        var isAdj = BitConverter.ToInt32(data, 4);
        ctf = BitConverter.ToInt32(data, 8);
        race = BitConverter.ToInt32(data, 12);
        var teams = ctf == 0 ? Teams : CtfTeams;
        var previousTeam = -1;
        Row group = null;
        // The count is trusted only as far as whole records fit in the file, so a large count
        // never reads past the end.
        for (uint i = 0; i < count && (ulong)(HeaderSize + RecordSize * (i + 1)) <= (ulong)data.Length; i++)
        {
            var record = HeaderSize + (int)i * RecordSize;
            var row = new Row
            {
                Name = Str(data, record),
                Car = Str(data, record + CarAt),
                Wrecked = BitConverter.ToInt32(data, record + WreckedAt),
                Kills = BitConverter.ToInt32(data, record + KillsAt),
                Score = BitConverter.ToInt32(data, record + ScoreAt)
            };
            if (isAdj != 0)
            {
                var team = BitConverter.ToInt32(data, record + TeamAt);
                if (team != previousTeam)
                {
                    previousTeam = team;
                    // A team index outside the table gives a team row with an empty name, which
                    // Draw skips.
                    group = new Row { Name = team >= 0 && team < teams.Length ? teams[team] : "" };
                    // A CTF team row takes its first driver's figures; other team rows sum their drivers.
                    if (ctf != 0) { group.Wrecked = row.Wrecked; group.Kills = row.Kills; group.Score = row.Score; }
                    rows.Add(group);
                }
                // Indented names are clipped back to 32 characters.
                row.Name = Clip("  " + row.Name);
                if (ctf == 0)
                { group.Wrecked += row.Wrecked; group.Kills += row.Kills; group.Score += row.Score; }
            }
            rows.Add(row);
        }
    }

    private static string Clip(string text) { return text.Length <= TextSize ? text : text.Substring(0, TextSize); }

    private static string Str(byte[] data, int at)
    {
        var end = at;
        while (end < at + TextSize && data[end] != 0) end += 1;
        return Encoding.ASCII.GetString(data, at, end - at);
    }

    /// <summary>Draws name, car and kills for each row; wrecked and score only outside CTF and
    /// race modes.</summary>
    private void Draw()
    {
        var font = NitroShell.Font(2);
        if (font == null) return;
        var y = Top;
        foreach (var row in rows)
        {
            Add(font, NameX, y, row.Name);
            Add(font, CarX, y, row.Car);
            // Wrecked and score show only in plain combat; CTF and race show name, car and kills.
            var adjacency = ctf == 0 && race == 0;
            if (adjacency) Add(font, WreckedX, y, row.Wrecked.ToString());
            Add(font, KillsX, y, row.Kills.ToString());
            if (adjacency) Add(font, ScoreX, y, row.Score.ToString());
            y += RowStep;
        }
    }

    private void Add(VfxFont font, int x, int y, string text)
    {
        if (!string.IsNullOrEmpty(text)) texts.Add(ShellText.AddText(font, x, y, text, ShellText.DefaultColors));
    }

    /// <summary>A click on BACK returns to the melee setup matching the current net mode.</summary>
    public void Frame(float deltaTime)
    {
        var mouse = shell.Mouse;
        // The BACK test excludes its edges, covering x 250 to 388 and y 456 to 471.
        if (!mouse.LeftPressed || mouse.X <= BackX0 || mouse.X >= BackX1 || mouse.Y <= BackY0 || mouse.Y >= BackY1) return;
        click?.Start();
        // Only net mode 0 returns to the quick melee setup; network modes and -1 return to network
        // setup.
        Leave(NitroMainMenu.NetMode == 0 ? 49185 : 49190);
    }

    public void Interrupt(ShellMessage message) { Leave((int)message); }

    private void Leave(int message)
    {
        foreach (var text in texts) if (text != null) UnityEngine.Object.Destroy(text.gameObject);
        texts.Clear();
        click?.Dispose();
        shell.Unregister(this);
        shell.PostMessage(NitroShell.Message(message), NitroShell.Message(49189));
    }
}
