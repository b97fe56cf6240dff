using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Credits: centred lines rolling up and out the top one pixel every 30 milliseconds, to the
/// credits track. From the options pad they end back at it; at the end of a trip they end at
/// the main menu.
/// </summary>
public sealed class I76Credits : I76Pad
{
    // Nitro Riders' pad picture and credits text, moved on past the items Interstate '76 has
    // before them (inferred from the items both games name; no file in the tree names these).
    private const int Picture = 14;
    private const int Text = 83;
    private const int StepMilliseconds = 30;

    private readonly bool endOfTrip;
    private readonly List<Line> lines = new List<Line>();
    private int step;
    private float clock;

    public I76Credits(ShellMain shell, bool endOfTrip) : base(shell, Picture)
    {
        this.endOfTrip = endOfTrip;
    }

    protected override void Build()
    {
        byte[] blob = Shell.Database.GetItem(Text);
        VfxFont red = I76Shell.Font(3);
        VfxFont dashboard = I76Shell.Font(1);
        if (blob == null || dashboard == null || red == null)
            return;
        step = dashboard.Height + 2;
        // The lines start below the stage.
        int y = 480;
        foreach (string wrote in Encoding.ASCII.GetString(blob).Split('\n'))
        {
            string text = wrote.TrimEnd('\r');
            lines.Add(new Line { X = 320 - red.TextWidth(text) / 2, Y = y, Text = text });
            y += step;
        }
    }

    protected override void Opened()
    {
        I76Music.Play(I76Music.CreditsTrack, false);
    }

    protected override void Closed()
    {
        foreach (Line line in lines)
            if (line.Glyph != null)
                Object.Destroy(line.Glyph.gameObject);
        I76Music.Play(I76Music.ShellTrack, true);
    }

    protected override void Run()
    {
        if (!Shell.Mouse.LeftPressed && !Escape && !Scroll())
            return;
        if (endOfTrip)
        {
            Close(false);
            I76Trip.CreditsEnded(Shell);
        }
        else
            Go(I76Options.OptionsMenu);
    }

    /// <returns>True once every line is off the stage.</returns>
    private bool Scroll()
    {
        clock += Time.unscaledDeltaTime * 1000f;
        if (clock < StepMilliseconds)
            return false;
        // At most a pixel a frame, however long the frame took.
        clock = 0;
        if (lines.Count == 0)
            return true;
        VfxFont font = I76Shell.Font(1);
        for (int at = 0; at < lines.Count; at++)
        {
            Line line = lines[at];
            line.Y--;
            // A line a full step above the top has left the stage.
            if (line.Y < -step)
            {
                if (line.Glyph != null)
                    Object.Destroy(line.Glyph.gameObject);
                lines.RemoveAt(at--);
                continue;
            }
            if (line.Y > 480 || line.Text.Length == 0)
                continue;
            if (line.Glyph == null)
                line.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, line.X, line.Y, line.Text, ShellText.DefaultColors);
            else
                line.Glyph.MoveTo(line.X, line.Y);
        }
        return false;
    }

    private sealed class Line
    {
        public int X;
        public int Y;
        public string Text;
        public ShellImage Glyph;
    }
}
