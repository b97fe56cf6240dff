/*
 * Shows the melee score table read from a file in persistent storage, and writes that file as a
 * single record through Write. Open loads the background, Read parses the file into rows, and Draw
 * turns each row into text images kept in texts. When the file's team flag is set, each team gets
 * a summary row with its members' totals, placed before its members. Frame waits for a click
 * inside BACK, and Leave then destroys the images, unregisters the screen and posts its messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// The melee score screen: the records in NSCR.DAT drawn a row each, with team
// summaries when the file says the match was played in teams, left by clicking
// BACK.
public sealed class I76MeleeScores : IShellScreen
{
    private const int Background = 28;
    private const int ClickSound = 82;

    /// <summary>
    /// Y of the first row; each later row is RowStep pixels lower.
    /// </summary>
    private const int Top = 70;
    private const int RowStep = 24;
    /// <summary>
    /// An 84-byte record: two 32-byte texts, then 4-byte ints for team at 64, wrecked at 72, kills
    /// at 76 and score at 80.
    /// </summary>
    private const int RecordSize = 84;
    private const int NameAt = 0;
    private const int CarAt = 32;
    private const int TeamAt = 64;
    private const int WreckedAt = 72;
    private const int KillsAt = 76;
    private const int ScoreAt = 80;
    /// <summary>
    /// The longest text read back; Write keeps names one byte shorter so a zero byte always ends
    /// them.
    /// </summary>
    private const int TextSize = 32;

    // The BACK button.
    private const int BackX0 = 249;
    private const int BackX1 = 389;
    private const int BackY0 = 455;
    private const int BackY1 = 472;

    // The columns.
    private const int NameX = 32;
    private const int CarX = 191;
    private const int WreckedX = 436;
    private const int KillsX = 500;
    private const int ScoreX = 553;

    private readonly ShellMain shell;
    private readonly ShellSample click;
    private readonly List<Row> rows = new List<Row>();
    private readonly List<ShellImage> texts = new List<ShellImage>();

    private I76MeleeScores(ShellMain shell)
    {
        this.shell = shell;
        byte[] sound = shell.Database.GetItem(ClickSound);
        if (sound != null)
            click = new ShellSample(shell.gameObject, sound, "I76 scores click", SoundMods.Item(shell.Database, ClickSound));
    }

    public static I76MeleeScores Open(ShellMain shell)
    {
        I76MeleeScores screen = new I76MeleeScores(shell);
        shell.View.LoadBackground(shell.Database, Background);
        screen.Read();
        screen.Draw();
        return screen;
    }

    // Bytes [0..3] are the record count, [4..7] the team flag, then one record:
    // name, car, wrecked, kills and score.
    public static void Write(string driver, string car, bool wrecked, int kills, int score)
    {
        // An 8-byte header plus exactly one record, so the count is 1 and the team flag and team
        // field stay zero.
        byte[] bytes = new byte[8 + RecordSize];
        System.BitConverter.GetBytes(1).CopyTo(bytes, 0);

        byte[] record = new byte[RecordSize];
        Text(driver).CopyTo(record, NameAt);
        Text(car).CopyTo(record, CarAt);
        System.BitConverter.GetBytes(wrecked ? 1 : 0).CopyTo(record, WreckedAt);
        // Only the low 16 bits of kills are kept; 70000 kills, for example, is stored as 4464.
        System.BitConverter.GetBytes(kills & 0xffff).CopyTo(record, KillsAt);
        System.BitConverter.GetBytes(score).CopyTo(record, ScoreAt);
        record.CopyTo(bytes, 8);

        try
        {
            // The folder may not exist yet on the first write.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllBytes(Path, bytes);
        }
        catch (System.Exception exception) when (exception is IOException || exception is System.UnauthorizedAccessException)
        {
            Debug.LogWarning("I76MeleeScores: " + Path + " could not be written: " + exception.Message);
        }
    }

    private static byte[] Text(string text)
    {
        // Null becomes empty; a 40-character name keeps its first 31 characters, leaving the
        // record's 32nd byte zero.
        string value = text ?? "";
        if (value.Length > TextSize - 1)
            value = value.Substring(0, TextSize - 1);
        return Encoding.ASCII.GetBytes(value);
    }

    private static string Path => System.IO.Path.Combine(Application.persistentDataPath, "I76", "NSCR.DAT");

    private void Read()
    {
        // A missing, unreadable or short file leaves the table empty.
        rows.Clear();
        byte[] bytes;
        try
        {
            if (!File.Exists(Path))
                return;
            bytes = File.ReadAllBytes(Path);
        }
        catch (System.Exception exception) when (exception is IOException || exception is System.UnauthorizedAccessException)
        {
            Debug.LogWarning("I76MeleeScores: " + Path + " could not be read: " + exception.Message);
            return;
        }
        if (bytes.Length < 8)
            return;
        uint count = System.BitConverter.ToUInt32(bytes, 0);
        int team = System.BitConverter.ToInt32(bytes, 4);
        int holder = -1;
        Row summary = null;
        // Stops at count or at the last whole record in the file, whichever comes first, so a
        // count larger than the file holds is cut short.
        for (uint index = 0; index < count && (long)8 + (index + 1) * RecordSize <= bytes.Length; index++)
        {
            int start = 8 + (int)index * RecordSize;
            Row row = new Row
            {
                Name = Text(bytes, start),
                Car = Text(bytes, start + CarAt),
                Wrecked = System.BitConverter.ToInt32(bytes, start + WreckedAt),
                Kills = System.BitConverter.ToInt32(bytes, start + KillsAt),
                Score = System.BitConverter.ToInt32(bytes, start + ScoreAt)
            };
            // A team's summary row comes once, before its first member.
            if (team != 0)
            {
                int holding = System.BitConverter.ToInt32(bytes, start + TeamAt);
                // A change of team index starts a new summary row; records in teams 2, 2, 5 give a
                // summary for team 2 and then one for team 5.
                if (holding != holder)
                {
                    holder = holding;
                    // A team index outside the names gives a summary row with an empty name.
                    summary = new Row { Name = holder >= 0 && holder < Teams.Length ? Teams[holder] : "" };
                    rows.Add(summary);
                }
                // Team members are indented under their summary.
                row.Name = Clip("  " + row.Name);
                // The summary's totals are the sums of its members' values.
                summary.Wrecked += row.Wrecked;
                summary.Kills += row.Kills;
                summary.Score += row.Score;
            }
            rows.Add(row);
        }
    }

    private static string Clip(string text) => text.Length <= TextSize ? text : text.Substring(0, TextSize);

    /// <summary>
    /// Reads until a zero byte or 32 bytes, whichever comes first.
    /// </summary>
    private static string Text(byte[] data, int offset)
    {
        int end = offset;
        while (end < offset + TextSize && data[end] != 0)
            end++;
        return Encoding.ASCII.GetString(data, offset, end - offset);
    }

    private void Draw()
    {
        // Without font 2 no text is drawn, leaving only the background.
        VfxFont font = I76Shell.Font(2);
        if (font == null)
            return;
        int y = Top;
        foreach (Row row in rows)
        {
            Add(font, NameX, y, row.Name);
            Add(font, CarX, y, row.Car);
            Add(font, WreckedX, y, row.Wrecked.ToString());
            Add(font, KillsX, y, row.Kills.ToString());
            Add(font, ScoreX, y, row.Score.ToString());
            y += RowStep;
        }
    }

    private void Add(VfxFont font, int x, int y, string text)
    {
        // Empty strings get no image, so summary rows show no car.
        if (!string.IsNullOrEmpty(text))
            texts.Add(ShellText.AddText(font, x, y, text, ShellText.DefaultColors));
    }

    public void Frame(float deltaTime)
    {
        // BACK responds only strictly inside its bounds, x from 250 to 388 and y from 456 to 471.
        ShellMouse mouse = shell.Mouse;
        // Only a click inside the BACK rect leaves; a click anywhere else just
        // leaves the screen up.
        if (!mouse.LeftPressed || mouse.X <= BackX0 || mouse.X >= BackX1 || mouse.Y <= BackY0 || mouse.Y >= BackY1)
            return;
        click?.Start();
        Leave(49190);
    }

    public void Interrupt(ShellMessage message) => Leave((int)message);

    /// <summary>
    /// The text images are destroyed and the click sound disposed before the screen unregisters and
    /// posts its message followed by 49189.
    /// </summary>
    private void Leave(int message)
    {
        foreach (ShellImage text in texts)
            if (text != null)
                Object.Destroy(text.gameObject);
        texts.Clear();
        click?.Dispose();
        shell.Unregister(this);
        shell.PostMessage(I76Shell.Message(message), I76Shell.Message(49189));
    }

    private sealed class Row
    {
        public string Name = "";
        public string Car = "";
        public int Wrecked;
        public int Kills;
        public int Score;
    }

    // The names a team summary row can take.
    private static readonly string[] Teams =
    {
        "Grey Hounds", "Puce Panthers", "Crimson Kings", "Yellow Jackets", "Aqua Marines",
        "Mauve Mayhem", "Mr. Brown's Clowns", "Men In Black"
    };
}
