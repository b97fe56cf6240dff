using System.Text;
using UnityEngine;

// Text expansion for in-game texts: \M is the unit name, \P the player
// pilot's name, \Q a quoted name, \R is dropped and other escapes are kept
// as they are. Page lays a text out on a page.

public static class MercsText
{
    public static string Expand(string text, string quote = null) {
        MercsGame game = MercsGame.Current;
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            // A backslash at the end of the text is copied as it is.
            if (c == '\\' && i + 1 < text.Length) {
                switch (text[i + 1]) {
                case 'M': case 'm': result.Append(game?.UnitName ?? ""); i++; break;
                case 'P': case 'p':
                    // Pilots is read only when a game exists; with no player pilot, nothing is
                    // added.
                    MercsPilot player = game?.Pilots.Find(p => p.IsPlayer);
                    if (player != null) result.Append(player.Name);
                    i++;
                    break;
                case 'Q': case 'q': if (quote != null) result.Append(quote); i++; break;
                case 'R': case 'r': i++; break;
                // Other escapes are kept as they are.
                case 'N': case 'O': case 'n': case 'o':
                default: result.Append('\\'); break;
                }
            } else result.Append(c);
        }
        return result.ToString();
    }

    // A laid out page, next is where the text continues when it is longer
    // than one page.

    public static ShellPage Page(ShellMain shell, string text, int font, byte[] colors,
        int left, int top, int width, int height, out int next, int start = 0) {
        ShellPage page = new ShellPage(MercsShell.Font(shell, font), colors, left, top, width, height) {
            LargeFont = MercsShell.Font(shell, 7), LargeColors = MercsShell.Colors(17) };
        // next is where the next page starts, used as start for the following call.
        next = page.Layout(text, start);
        return page;
    }

    public static ShellPage Page(ShellMain shell, string text, int font, byte[] colors,
        int left, int top, int width, int height)
        => Page(shell, text, font, colors, left, top, width, height, out _);
}
