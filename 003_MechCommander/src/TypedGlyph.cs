using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One line of a text page, typed onto the screen a character at a time. Its escapes place the
/// characters: \t moves to the next tab stop, \gNNN to NNN pixels from the line's start, \bNNN
/// back NNN pixels; \a marks a link and draws nothing.
/// </summary>
public sealed class TypedGlyph
{
    /// <summary>Tab stops in pixels from the line's start. Nothing in the tree records the
    /// original spacing; these are even.</summary>
    public static readonly int[] TabStops = MakeTabStops();

    static int[] MakeTabStops()
    {
        var stops = new int[19];
        for (int i = 0; i < stops.Length; i++) stops[i] = (i + 1) * 40;
        return stops;
    }

    readonly VfxFont font;
    readonly byte[] colors;
    readonly int x, y;
    readonly List<(char c, int at)> placed = new List<(char, int)>();
    readonly VfxImage image;
    ShellImage shown;
    int typed, flushed = -1;

    public TypedGlyph(string text, int x, int y, byte[] colors, VfxFont font)
    {
        this.font = font;
        this.colors = colors;
        this.x = x;
        this.y = y;
        int width = 0;
        if (font != null) width = Place(text ?? "");
        image = new VfxImage(width, font != null ? font.Height : 0);
    }

    int Place(string text)
    {
        int pen = 0, width = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                char escape = char.ToLowerInvariant(text[i + 1]);
                if (escape == 't')
                {
                    // The first stop past the pen, else the last stop, as the page lays it out.
                    int stop = Array.Find(TabStops, s => s > pen);
                    pen = stop > 0 ? stop : TabStops[TabStops.Length - 1];
                    i++;
                    continue;
                }
                if (escape == 'a') { i++; continue; }
                if ((escape == 'b' || escape == 'g') && i + 4 < text.Length)
                {
                    int amount;
                    int.TryParse(text.Substring(i + 2, 3), out amount);
                    pen = escape == 'b' ? pen - amount : amount;
                    i += 4;
                    continue;
                }
            }
            placed.Add((c, pen));
            pen += font.CharacterWidth(c);
            width = Math.Max(width, pen);
        }
        return width;
    }

    public bool Done => typed >= placed.Count;

    /// <summary>The whole line at once.</summary>
    public void Draw()
    {
        typed = placed.Count;
        Flush();
    }

    /// <summary>Back to nothing typed.</summary>
    public void Rewind()
    {
        typed = 0;
        Flush();
    }

    public void TypeStep()
    {
        if (typed < placed.Count) typed++;
    }

    /// <summary>Shows what has been typed so far.</summary>
    public void Flush()
    {
        if (typed == flushed || font == null || ShellView.Current == null) return;
        flushed = typed;
        Array.Fill(image.Pixels, VfxImage.Transparent);
        for (int i = 0; i < typed; i++) font.Draw(image, placed[i].at, 0, placed[i].c, colors ?? ShellText.DefaultColors);
        if (shown == null) shown = ShellImage.Add(ShellView.Current.Glyphs, image, x, y, "Typed line");
        else shown.Recolor();
    }

    /// <summary>Takes the line off the screen.</summary>
    public void Shutdown()
    {
        if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
        shown = null;
        flushed = -1;
    }
}
