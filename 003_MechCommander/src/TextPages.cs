using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Text page building shared by the text dialogs: the escape expansion, its
/// palette, and walking an HTXT node.</summary>
public static class TextPages
{
	private static byte[] PageColors()
	{
		byte[] colors = new byte[256];
		for (int i = 0; i < 256; i++) { colors[i] = 0xFF; }
		// Every palette entry is 0xFF except entry 1, which maps to itself.
		colors[1] = 1;
		return colors;
	}

	/// <summary>Expands text escapes: \q is the dialog's quote, \r<n> the pilot's rank name,
	/// \h the honour, and a backslash that escapes nothing shows itself and its char.</summary>
	public static string ExpandTextEscapes(string text, string quote)
	{
		StringBuilder sb = new StringBuilder();
		PilotRecord pilot = PilotRoster.CurrentPilot;
		int i = 0;
		while (i < text.Length)
		{
			if (text[i] != '\\') { sb.Append(text[i++]); continue; }
			i++;
			char esc = i < text.Length ? text[i] : '\0';
			switch (esc)
			{
				case 'q': case 'Q':
					i++; sb.Append(quote); continue;
				case 'r': case 'R':
				{
					i++;
					char digit = i < text.Length ? text[i] : '\0';
					// Only \r0 to \r2 add to the pilot's rank. Any other character after \r drops
					// the \r and leaves that character in place.
					if (digit < '0' || digit > '2') { continue; }
					i++;
					// The rank index is capped at 9; with no pilot the base rank is 0.
					sb.Append(PilotRoster.RankNames[Math.Min((pilot != null ? pilot.Rank : 0) + (digit - '0'), 9)]);
					continue;
				}
				case 'h': case 'H':
					i++; sb.Append(pilot != null ? pilot.Honor : 0); continue;
				default:
					sb.Append('\\');
					// A trailing backslash shows as a lone backslash.
					if (i < text.Length) { sb.Append(text[i]); }
					i++;
					continue;
			}
		}
		return sb.ToString();
	}

	/// <summary>Lays the text into pages, one box each, until the text runs out.</summary>
	public static void LayoutTextPages(string text, List<ShellPage> pages, VfxFont font,
		byte[] colors, int left, int top, int width, int height, string quote)
	{
		if (quote != null) { text = ExpandTextEscapes(text, quote); }
		int pos = 0;
		do
		{
			ShellPage page = new ShellPage(font, colors, left, top, width, height);
			pos = page.Layout(text, pos);
			pages.Add(page);
		} while (pos >= 0);
	}

	/// <summary>Looks up an HTXT node in a BWD resource of the project and lays it out.</summary>
	public static void LoadTextPages(List<ShellPage> pages, int left, int top, int width, int height,
		string name, VfxFont font, string quote)
	{
		byte[] bwd = ShellBwd.GetResource(ShellMain.Instance.Prj, name);
		int node = ShellBwd.FindNextNode(bwd, ShellBwd.TagHtxt, -1);
		if (node < 0) { return; }
		// The text is the node body after its 8-byte header. It stops at the first NUL, or one
		// byte before the end of the body.
		int size = ShellBwd.NodeSize(bwd, node) - 8;
		int at = 0;
		while (at < size - 1 && bwd[node + 8 + at] != 0) { at++; }
		LayoutTextPages(Encoding.ASCII.GetString(bwd, node + 8, at), pages, font, PageColors(),
			left, top, width, height, quote);
	}
}
