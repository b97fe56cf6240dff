/*
 * Lays text carrying backslash escapes into one page box and then animates it as if typed. Layout
 * reads tokens, wraps words by pixel width into lines, and turns each finished line into a
 * TypedGlyph; it also records link rectangles and returns where the next page starts. After
 * Layout, Restart rewinds the glyphs and starts the looping typing sample, and repeated TypeStep
 * calls reveal the glyphs one at a time, stopping the sample once all are done. Hide and Dispose
 * stop the sample and shut the glyphs down. PopupPicture is an optional banner that saves the
 * screen under itself and draws that region back when hidden.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>The box text is typed into: page layout, escape handling, and the glyph
/// list.</summary>
public sealed class ShellPage : IDisposable
{
	/// <summary>The typing click sample played while glyphs appear; its item differs per game.</summary>
	private const int TypingSoundItem = 77;
	private const int GblTypingSoundItem = 79;
	private const int MercsTypingSoundItem = 49;
	/// <summary>
	/// Mercenaries is checked first, then Ghost Bear's Legacy; any other game uses TypingSoundItem.
	/// </summary>
	public static int TypingItem
		=> MechWarriorGames.Current == MechWarriorGame.Mercenaries
			? MercsTypingSoundItem
			: MechWarriorGames.IsGhostBearsLegacy ? GblTypingSoundItem : TypingSoundItem;

	/// <summary>
	/// A clickable rectangle recorded by AddLink; Id is the two-digit number read from the \a
	/// escape.
	/// </summary>
	public readonly struct Link
	{
		public readonly int Left, Top, Right, Bottom;
		public readonly int Id;
		public Link(int left, int top, int right, int bottom, int id)
		{
			Left = left; Top = top; Right = right; Bottom = bottom; Id = id;
		}
	}

	/// <summary>
	/// Both are optional and are assigned from outside, before Layout. They are used only for a
	/// line marked with \l; with LargeFont null, that line falls back to the normal font.
	/// </summary>
	public VfxFont LargeFont;
	public byte[] LargeColors;
	/// <summary>
	/// Static, so they outlive a single ReadToken call. A \b or \g escape sets one, and the very
	/// next ReadToken call returns a synthetic word such as \b030 instead of reading text.
	/// </summary>
	private static bool backUpPending;
	private static bool goToPending;
	/// <summary>
	/// Set by a \l token and cleared by the next FlushLine, so it marks only one line.
	/// </summary>
	private bool large;

	private readonly byte[] colors;
	private readonly VfxFont font;
	/// <summary>
	/// bottom stays 0 when the constructor gets a negative height, and Layout treats 0 as no page
	/// limit.
	/// </summary>
	private readonly int left, width, bottom, lineHeight;
	/// <summary>
	/// Holds the y of the last flushed line. It starts one lineHeight above the box because
	/// FlushLine advances it before placing each line.
	/// </summary>
	private int top;
	private PopupPicture banner;
	private readonly ShellSample sample;

	/// <summary>
	/// Unity calls this on subsystem registration, so a pending escape cannot carry into the next
	/// play session when domain reload is skipped.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() { backUpPending = goToPending = false; }

	private readonly List<TypedGlyph> glyphs = new List<TypedGlyph>();
	public readonly List<Link> Links = new List<Link>();

	public ShellPage(VfxFont font, byte[] colors, int left, int top, int width, int height)
	{
		ShellMain main = ShellMain.Instance;
		this.font = font;
		this.left = left;
		this.top = top;
		this.width = width;
		// Requires ShellMain.Instance to exist. The sample loops until TypeStep, Hide or Dispose
		// stops it.
		this.sample = new ShellSample(main.gameObject, main.Database, TypingItem, "Typing");
		this.sample.EnableLoop();
		if (height >= 0) { bottom = top + height; }
		this.colors = colors;
		lineHeight = font.Height + 2;
		// The first FlushLine adds lineHeight back, so the first line lands at the top passed in.
		this.top -= lineHeight;
	}

	/// <summary>
	/// Advances pos past spaces and returns how many there were, so a word can carry its trailing
	/// spaces into its measured width.
	/// </summary>
	private static int SkipSpaces(string text, ref int pos, int end)
	{
		int n = 0;
		while (pos < end && text[pos] == ' ') { pos++; n++; }
		return n;
	}

	private enum Token { End, NewLine, Center, PageBreak, Word, Tab, Link, BackUp, GoTo, Large }

	/// <summary>
	/// The only text reader, and it delivers one token per call. A word comes back with its
	/// trailing spaces, and an escape comes back as its token. An escape's argument leaves through
	/// the link and offset refs, and the cursor leaves through pos. The last word arrives together
	/// with End.
	/// </summary>
	private static Token ReadToken(string text, ref string word, ref int pos, int end, ref int link, ref int offset)
	{
		if (pos >= end) { return Token.End; }
		if (backUpPending)
		{
			backUpPending = false;
			// The number is always written with three digits: an offset of 5 becomes \b005.
			word = "\\b" + offset.ToString("000");
			return Token.Word;
		}
		if (goToPending)
		{
			goToPending = false;
			word = "\\g" + offset.ToString("000");
			return Token.Word;
		}

		StringBuilder sb = new StringBuilder();
		int p = pos;
		while (p < end && text[p] != ' ' && text[p] != '\\')
		{
			// Masking to seven bits folds high characters down, so 0xE9 becomes 0x69.
			sb.Append((char)(text[p++] & 0x7F));
		}
		// When the run reaches the end of the text, the word is returned together with End, and
		// Layout places it after its loop.
		if (p >= end)
		{
			word = sb.ToString();
			pos = p;
			return Token.End;
		}

		if (sb.Length > 0)
		{
			pos = p;
			int spaces = SkipSpaces(text, ref pos, end);
			word = sb.ToString() + new string(' ', spaces);
			return Token.Word;
		}

		// Here pos sits on a space with no word before it, so the spaces are skipped and an empty
		// word is returned.
		if (text[p] != '\\')
		{
			SkipSpaces(text, ref pos, end);
			word = "";
			return Token.Word;
		}

		switch (p + 1 < end ? text[p + 1] : '\0')
		{
			case 's' or 'S' : pos = p += 2; SkipSpaces(text, ref pos, end); word = ""; return Token.PageBreak;
			case 'n' or 'N' : pos = p += 2; SkipSpaces(text, ref pos, end); word = ""; return Token.NewLine;
			case 'c' or 'C' : pos = p += 2; SkipSpaces(text, ref pos, end); word = ""; return Token.Center;
			case 't' or 'T' : pos = p += 2; SkipSpaces(text, ref pos, end); word = ""; return Token.Tab;
			// Two characters form the number, so \a07 gives link 7 and skips four characters.
			case 'a' or 'A' : link = Atoi(text, p + 2, 2); p += 4; pos = p; SkipSpaces(text, ref pos, end); word = ""; return Token.Link;
			// Three characters form the number, so \b120 gives offset 120 and skips five
			// characters. The pending flag makes the next call emit \b120 as a word.
			case 'b' or 'B' : offset = Atoi(text, p + 2, 3); p += 5; backUpPending = true;	pos = p; SkipSpaces(text, ref pos, end); word = ""; return Token.BackUp;
			case 'g' or 'G' : offset = Atoi(text, p + 2, 3); p += 5; goToPending = true;	pos = p; SkipSpaces(text, ref pos, end); word = ""; return Token.GoTo;
			// Outside Mercenaries, \l falls through and is read like any unknown escape.
			case 'l' or 'L': if (MechWarriorGames.Current == MechWarriorGame.Mercenaries) { pos = p += 2; SkipSpaces(text, ref pos, end); word = ""; return Token.Large; } break;
		}

		// This handles an unknown escape. The backslash is kept and the run after the escape
		// letter is read into the same word.
		p += 2;
		sb.Append('\\');
		while (p < end && text[p] != ' ' && text[p] != '\\')
		{
			sb.Append((char)(text[p++] & 0x7F));
		}
		if (p >= end)
		{
			word = sb.ToString();
			pos = p;
			return Token.End;
		}
		if (sb.Length > 0)
		{
			pos = p;
			int spaces = SkipSpaces(text, ref pos, end);
			word = sb.ToString() + new string(' ', spaces);
			return Token.Word;
		}
		word = "";
		return Token.Word;
	}

	/// <summary>
	/// Reads at most length characters: leading spaces, an optional sign, then digits up to the
	/// first non-digit. For example, "7x" gives 7, and no digits at all gives 0.
	/// </summary>
	private static int Atoi(string text, int at, int length)
	{
		int n = 0;
		int max = Math.Min(at + length, text.Length);
		while (at < max && text[at] == ' ') { at++; }
		bool neg = at < max && text[at] == '-';
		if (at < max && (text[at] == '-' || text[at] == '+')) { at++; }
		while (at < max && char.IsDigit(text[at])) { n = n * 10 + (text[at++] - '0'); }
		return neg ? -n : n;
	}

	/// <summary>
	/// Advances top and consumes the large flag even when the line is empty, so an empty line still
	/// leaves a blank row. It returns the width of the word that now opens the next line, or 0 when
	/// there is none.
	/// </summary>
	private int FlushLine(ref string line, string word)
	{
		top += lineHeight;
		bool wide = large;
		large = false;
		if (line.Length == 0) { line = word ?? ""; return word == null ? 0 : font.TextWidth(word); }
		if (wide && LargeFont != null)
		{
			// The large line uses LargeColors when set and otherwise the page colours.
			glyphs.Add(new TypedGlyph(line, left, top, LargeColors ?? colors, LargeFont));
		}
		else
		{
			AddGlyph(line, left, top);
		}
		line = "";
		if (word == null) { return 0; }
		line = word;
		return font.TextWidth(word);
	}

	private int AppendWord(ref string line, string word, int wordWidth)
	{
		line += word;
		// A wordWidth of -1 means the width has not been measured yet, so it is measured here.
		return wordWidth == -1 ? font.TextWidth(word) : wordWidth;
	}

	/// <summary>Lays out one page from text starting at start (character offset). Returns the
	/// next page's offset, or -1 when this was the last page.</summary>
	public int Layout(string text, int start)
	{
		int end = text.Length;
		int pos = start;
		int lineWidth = 0;
		int spaces = 0;
		int link = -1;
		int offset = -1;
		string line = "";
		string word = "";
		bool center = false;
		large = false;
		Token token = Token.Word;
		while (token != Token.End)
		{
			// The start of this token. If the word read here overflows the page, it sits only in
			// the unflushed line, and returning at lets the next page read it again.
			int at = pos;
			token = ReadToken(text, ref word, ref pos, end, ref link, ref offset);
			int wordWidth;
			bool wrapped = false;
			switch (token)
			{
				case Token.Word:
					wordWidth = font.TextWidth(word);
					wrapped = PlaceWord(ref line, ref word, ref lineWidth, ref spaces, link, ref offset, wordWidth);
					AddLink(ref link, wrapped, lineWidth, font.TextWidth(word));
					// top was advanced by any wrap inside PlaceWord, so this checks whether one
					// more line still fits below it.
					if (bottom > 0 && lineHeight + top > bottom) { return at; }
					break;
				case Token.Center:
					center = true;
					break;
				case Token.Large:
					large = true;
					break;
				case Token.NewLine:
					wordWidth = font.TextWidth(word);
					if (center)
					{
						center = false;
						bool wideLine = large && LargeFont != null;
						int advance = Math.Max(1, (wideLine ? LargeFont : font).TextWidth(" "));
						// Centring pads with spaces of the line's own font. For example, width
						// 300, line width 100 and a space 5 wide give (300 - 100) / 2 / 5 = 20
						// spaces.
						int pad = (width - (wideLine ? LargeFont.TextWidth(line) : lineWidth)) / 2 / advance;
						line = new string(' ', Math.Max(0, pad)) + line;
					}
					if (bottom > 0 && lineHeight + top > bottom) { return pos; }
					// Flushing with a null word returns 0, which resets the pen to the left edge.
					lineWidth = FlushLine(ref line, null);
					AddLink(ref link, wrapped, lineWidth, wordWidth);
					break;
				case Token.PageBreak:
					return pos;
				case Token.Tab:
					// Counts a tab mark that PlaceWord will prefix to the next word. The loop then
					// moves the pen to the first tab stop past it, or to the last stop; if stops
					// began at 32 and 64, a pen at 40 would move to 64.
					spaces++;
					for (int i = 0; i < 19; i++)
					{
						if (i == 18) { lineWidth = TypedGlyph.TabStops[18]; break; }
						if (TypedGlyph.TabStops[i] > lineWidth) { lineWidth = TypedGlyph.TabStops[i]; break; }
					}
					break;
				// These have already stored their number through the refs, and it is consumed when
				// the next word is placed.
				case Token.Link:
				case Token.BackUp:
				case Token.GoTo:
				// The last word comes with End and is appended after the loop.
				case Token.End:
					break;
				default:
					word = "";
					spaces = 0;
					break;
			}
		}
		// The final word comes in with End and is placed here, then the last line is flushed. The
		// method returns -1 because the text ran out on this page.
		int finalWidth = font.TextWidth(word);
		bool finalWrapped = false;
		if (word.Length > 0)
		{
			finalWrapped = PlaceWord(ref line, ref word, ref lineWidth, ref spaces, link, ref offset, finalWidth);
			finalWidth = font.TextWidth(word);
		}
		FlushLine(ref line, null);
		AddLink(ref link, finalWrapped, lineWidth, finalWidth);
		return -1;
	}

	/// <summary>
	/// Puts the pending tabs and link mark before the word, then adds it to the line, or starts
	/// the next line with it when it doesn't fit; it returns whether the word wrapped.
	/// </summary>
	private bool PlaceWord(ref string line, ref string word, ref int lineWidth, ref int spaces, int link, ref int offset, int wordWidth)
	{
		string moved = word;
		word = "";
		// One \t is written per pending tab, and then a \a if a link is waiting.
		for (int i = 0; i < spaces; i++) { word += "\\t"; }
		spaces = 0;
		if (link != -1) { word += "\\a"; }
		word += moved;
		// The \bNNN or \gNNN word that follows a \b or \g escape is placed while offset is still
		// set, so the pen steps back: 120 with \b030 becomes 90 before the word is added.
		if (offset != -1) { lineWidth -= offset; offset = -1; }
		// The fit test measures the word with its prefixes. If it does not fit, the word opens the
		// next line and lineWidth becomes its width.
		if (lineWidth + font.TextWidth(word) > width)
		{
			lineWidth = FlushLine(ref line, word);
			return true;
		}
		// lineWidth grows by the width Layout measured for the bare word, not by the width of the
		// prefixed text tested above.
		lineWidth += AppendWord(ref line, word, wordWidth);
		return false;
	}

	private void AddLink(ref int link, bool wrapped, int lineWidth, int wordWidth)
	{
		if (link == -1) { return; }
		// A wrapped word sits at the left edge of the new line. Otherwise the region ends at the
		// pen: left 10, lineWidth 150 and wordWidth 40 give x from 120 to 160.
		Link region = wrapped
			? new Link(left, top, left + wordWidth, top + lineHeight, link)
			: new Link(left + lineWidth - wordWidth, font.Height + top,
				left + lineWidth, font.Height + top + lineHeight, link);
		Links.Add(region);
		// Clearing link gives each \a exactly one region.
		link = -1;
	}

	private void AddGlyph(string text, int x, int y)
	{
		glyphs.Add(new TypedGlyph(text, x, y, colors, font));
	}

	public void Show()
	{
		// Draws the banner and every glyph as they stand, without typing.
		banner?.Show();
		foreach (TypedGlyph glyph in glyphs) { glyph.Draw(); }
	}

	public void Restart()
	{
		banner?.Show();
		if (!sample.IsPlaying) { sample.Start(); }
		// The banner is drawn first, then the loop sound restarts if needed and every glyph is
		// rewound so the page can type again.
		foreach (TypedGlyph glyph in glyphs) { glyph.Rewind(); }
	}

	public void TypeStep()
	{
		// Only the first unfinished glyph advances, so lines appear in order.
		foreach (TypedGlyph glyph in glyphs)
		{
			if (glyph.Done) { continue; }
			glyph.TypeStep();
			return;
		}
		sample.Stop();										// the page has finished appearing
	}

	public bool Typed
	{
		get
		{
			// A page with no glyphs counts as typed.
			foreach (TypedGlyph glyph in glyphs) { if (!glyph.Done) { return false; } }
			return true;
		}
	}

	public void Flush()
	{
		foreach (TypedGlyph glyph in glyphs) { glyph.Flush(); }
	}

	public void Hide()
	{
		banner?.Hide();
		sample.Stop();
		foreach (TypedGlyph glyph in glyphs) { glyph.Shutdown(); }
	}

	/// <summary>
	/// The banner shares this page's sample, so showing it also starts the typing loop.
	/// </summary>
	public void SetBanner(byte[] data) { banner = new PopupPicture(data, sample); }

	public void Dispose()
	{
		// Disposing the banner draws the saved region back before the sample is released.
		banner?.Dispose();
		sample.Stop();
		sample.Dispose();
		foreach (TypedGlyph glyph in glyphs) { glyph.Shutdown(); }
	}
}

/// <summary>One picture shown centred over the shell view; the region under it is
/// saved first, and hiding the popup draws the saved region back.</summary>
public sealed class PopupPicture : IDisposable
{
	/// <summary>
	/// The decoded picture, the screen region saved under it, the decoder's origin offsets, and the
	/// top-left corner of the saved region.
	/// </summary>
	private readonly VfxImage picture;
	private readonly VfxImage saved;
	private readonly int originX, originY;
	private readonly int left, top;

	public PopupPicture(byte[] data, ShellSample sample)
	{
		this.sample = sample;
		// The int at offset 8 gives the position of a packed size word: high 16 bits are width
		// minus 2, low 16 bits height minus 2. For example, 0x00640032 gives 102 by 52, centred on
		// 640 by 480 at (269, 214).
		int declared = BitConverter.ToInt32(data, 8);
		int size = BitConverter.ToInt32(data, declared);
		int width = (size >> 16) + 2, height = (size & 0xFFFF) + 2;
		left = (640 - width) / 2;
		top = (480 - height) / 2;
		picture = VfxShape.Decode(data, 0, out originX, out originY);
		// The region is saved at construction, so the screen must already show what Hide should
		// restore.
		saved = ShellView.Current.SaveRegion(left, top, width, height);
	}

	private readonly ShellSample sample;

	public void Show()
	{
		// Showing restarts the shared sample if it has stopped.
		if (sample != null && !sample.IsPlaying) { sample.Start(); }
		ShellView.Current.DrawImage(picture, 319 + originX, 239 + originY);
	}

	public void Hide()
	{
		// Unlike Show, this tolerates ShellView.Current being null.
		ShellView.Current?.DrawImage(saved, left, top);
	}

	public void Dispose()
	{
		Hide();
		// Stops the page's sample as well, since the two share it.
		sample?.Stop();
	}
}
