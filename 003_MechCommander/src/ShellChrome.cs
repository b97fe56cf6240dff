using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shell's chrome: the flat grey look every shell menu is drawn in.
///
/// The palette's entries 0-15 are replaced with a grey ramp (see <see cref="Ramp"/>), and the
/// constants below pick shades from it.
/// </summary>
public static class ShellChrome
{
    /// <summary>
    /// A face.
    /// </summary>
    public const int Face = 13;

    /// <summary>
    /// Its bevel's light edges (lit from top left).
    /// </summary>
    public const int LitEdge = 7;

    /// <summary>
    /// Its dark ones.
    /// </summary>
    public const int DarkEdge = 15;

    /// <summary>
    /// A second bevel, one pixel inside the first.
    /// </summary>
    public const int InnerLit = 10;
    public const int InnerDark = 14;

    /// <summary>
    /// A label's colours.
    /// </summary>
    public const int Text = 1;
    public const int GrayText = 9;

    /// <summary>
    /// ... and what it's drawn as under the cursor.
    /// </summary>
    public const int Hot = 9;
    public const int HotGrayText = 11;

    /// <summary>
    /// A separator line in a list.
    /// </summary>
    public const int Separator = 10;

    /// <summary>
    /// A button's face.
    /// </summary>
    public const int ButtonFace = 12;

    /// <summary>
    /// A checkbox's border and face.
    /// </summary>
    public const int CheckBorder = 8;
    public const int CheckFace = 15;

    /// <summary>
    /// The shell text's default outline colour.
    /// </summary>
    public const int DefaultOutline = Text;

    /// <summary>
    /// The shell palette: the current shell view's palette with the grey ramp over its first
    /// entries. Null when there is none.
    /// </summary>
    public static Color32[]? Palette()
    {
        if (MechWarriorGames.Current != MechWarriorGame.MechWarrior2 || ShellView.Current == null)
        {
            return null;
        }
        // Cloned so that writing the ramp doesn't alter the view's own palette.
        var l_palette = (Color32[])ShellView.Current.Palette.Clone();
        for (int l_i = 0; l_i < Ramp.Length; l_i++)
        {
            l_palette[l_i] = new Color32(Ramp[l_i], Ramp[l_i], Ramp[l_i], 255);
        }
        return l_palette;
    }

    /// <summary>
    /// The grey levels of the palette's first 16 entries.
    /// </summary>
    private static readonly byte[] Ramp = { 0, 255, 238, 221, 204, 187, 170, 153, 127, 102, 85, 68, 51, 34, 17, 0 };

    /// <summary>
    /// Punches a string of pixel art (<c>'#'</c> where something is drawn at all) with its
    /// top-left at <paramref name="x"/>,<paramref name="y"/>.
    /// </summary>
    public static void Pattern(VfxImage image, string[] rows, int x, int y, int color)
    {
        for (int l_row = 0; l_row < rows.Length; l_row++)
        {
            for (int l_column = 0; l_column < rows[l_row].Length; l_column++)
            {
                if (rows[l_row][l_column] == '#')
                {
                    Fill(image, x + l_column, y + l_row, 1, 1, color);
                }
            }
        }
    }

    /// <summary>
    /// Check mark.
    /// </summary>
    public static readonly string[] CheckRows =
    {
        "......#",
        ".....##",
        "#...###",
        "##.###.",
        "#####..",
        ".###...",
        "..#....",
    };

    /// <summary>
    /// And the dropdown list's arrow.
    /// </summary>
    public static readonly string[] ArrowRows =
    {
        "#...",
        "##..",
        "###.",
        "####",
        "###.",
        "##..",
        "#...",
    };

    /// <summary>
    /// Fills a rectangle with one of the palette's colours - clipped to the image, so that
    /// <see cref="Bevel"/>ing something partly offscreen is safe.
    /// </summary>
    public static void Fill(VfxImage image, int x, int y, int w, int h, int color)
    {
        // A negative w or h gives an empty range, so nothing is drawn.
        for (int l_y = Math.Max(y, 0); l_y < Math.Min(y + h, image.Height); l_y++)
        {
            for (int l_x = Math.Max(x, 0); l_x < Math.Min(x + w, image.Width); l_x++)
            {
                image.Pixels[l_y * image.Width + l_x] = color;
            }
        }
    }

    /// <summary>
    /// A two-pixel bevel around a rectangle - <paramref name="sunken"/> swaps which is light
    /// and which is shadow, for things that are pressed in rather than raised.
    /// </summary>
    public static void Bevel(VfxImage image, int x, int y, int w, int h, bool sunken = false)
    {
        int l_lit = sunken ? DarkEdge : LitEdge;
        int l_dark = sunken ? LitEdge : DarkEdge;
        int l_innerLit = sunken ? InnerDark : InnerLit;
        int l_innerDark = sunken ? InnerLit : InnerDark;

        Frame(image, x, y, w, h, l_lit, l_dark);
        // The inner frame is inset by one pixel on each side, so w and h shrink by two.
        Frame(image, x + 1, y + 1, w - 2, h - 2, l_innerLit, l_innerDark);
    }

    /// <summary>
    /// A one-pixel frame.
    /// </summary>
    public static void Frame(
        VfxImage image, int x, int y, int w, int h, int lit, int dark)
    {
        Fill(image, x, y, w, 1, lit);
        Fill(image, x, y, 1, h, lit);
        // The dark edges are drawn last, so they take the corners where lit and dark meet.
        Fill(image, x, y + h - 1, w, 1, dark);
        Fill(image, x + w - 1, y, 1, h, dark);
    }

    /// <summary>
    /// A string's width as drawn - without the ampersands <see cref="Label"/> doesn't draw.
    /// </summary>
    public static int Width(VfxFont font, string text)
    {
        return font.TextWidth(Plain(text));
    }

    /// <summary>
    /// A label's text as drawn: single ampersands dropped, <c>&amp;&amp;</c> turned into one.
    /// </summary>
    public static string Plain(string text)
    {
        // "&&" is swapped for a control character first, so that removing single ampersands
        // doesn't also eat the escaped ones. "&&File" becomes "&File".
        return text.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&");
    }

    /// <summary>
    /// A label as drawn: <c>&amp;</c> underlines what follows it, <c>&amp;&amp;</c> is a literal
    /// ampersand, drawn in <paramref name="color"/> - and, when <paramref name="solid"/>, every
    /// other colour of the glyphs too. Returns the width drawn.
    /// </summary>
    public static int Label(VfxImage image, VfxFont font, string text,
        int x, int y, int color, bool solid = false)
    {
        // Palette index 1 is the glyph's main colour and becomes the label's colour. With solid
        // set, indices 2 to 254 follow it; 0 and 255 are left alone.
        byte[] l_table = ShellText.IdentityExcept(0, 255);
        l_table[1] = (byte)color;
        if (solid)
        {
            for (int l_i = 2; l_i < 255; l_i++)
            {
                l_table[l_i] = (byte)color;
            }
        }
        int l_start = x;

        for (int l_i = 0; l_i < text.Length; l_i++)
        {
            bool l_underline = false;
            // A trailing '&' has nothing after it and is drawn as itself.
            if (text[l_i] == '&' && l_i + 1 < text.Length)
            {
                l_i++;
                // After "&&" the second '&' is drawn, not underlined.
                l_underline = text[l_i] != '&';
            }
            int l_advance = font.Draw(image, x, y, text[l_i], l_table);

            if (l_underline)
            {
                //  Just below the glyph, at least one pixel wide.
                Fill(image, x, y + font.Height, Math.Max(l_advance - 1, 1), 1, color);
            }
            x += l_advance;
        }
        return x - l_start;
    }

    /// <summary>
    /// A label's mnemonic - the lower-cased character after its first <c>&amp;</c>, or '\0'.
    /// </summary>
    public static char MnemonicKey(string text)
    {
        // Only the first '&' is checked, so "&&x" gives '&' here even though Label draws it as a
        // literal.
        int l_i = text.IndexOf('&');
        if (l_i < 0 || l_i + 1 >= text.Length)
        {
            return '\0';
        }
        return char.ToLowerInvariant(text[l_i + 1]);
    }

    /// <summary>
    /// Breaks text into lines that fit the width - on its newlines, and between words where a
    /// line would get too wide.
    /// </summary>
    public static List<string> Wrap(VfxFont font, string text, int width)
    {
        var l_lines = new List<string>();
        foreach (string l_paragraph in text.Split('\n'))
        {
            string l_line = "";
            foreach (string l_word in l_paragraph.Split(' '))
            {
                // Runs of spaces collapse to one, and leading spaces are dropped.
                if (l_word.Length == 0)
                {
                    continue;
                }
                string l_try = l_line.Length == 0 ? l_word : l_line + " " + l_word;
                // A word wider than the width on its own still goes on its own line, since an
                // empty line always takes the first word.
                if (l_line.Length > 0 && font.TextWidth(l_try) > width)
                {
                    l_lines.Add(l_line);
                    l_line = l_word;
                }
                else
                {
                    l_line = l_try;
                }
            }
            // An empty paragraph still adds an empty line, so blank lines in the text are kept.
            l_lines.Add(l_line);
        }
        return l_lines;
    }
}
