using System;
using UnityEngine;

/// <summary>
/// One line of text typed in at a place on the screen, with a '_' for the caret. Enter accepts
/// it (result 1), Escape gives up (result 0) and hands back the text it began with. While it runs
/// the shell runs it instead of the screen under it.
/// </summary>
public static class ShellTextEdit
{
    public static void Begin(ShellMain shell, VfxFont font, int x, int y, string initial, byte[] colors,
        int maxChars, int maxWidthPx, Action<int, string> done)
    {
        // Keys pressed before the edit began aren't part of it.
        ShellKeyboard.Flush();
        var edit = new Edit
        {
            shell = shell, font = font, x = x, y = y, initial = initial ?? "", text = initial ?? "",
            colors = colors, maxChars = maxChars, maxWidth = maxWidthPx, done = done
        };
        edit.Draw();
        shell.RegisterMenuFunction(edit.Frame);
    }

    sealed class Edit
    {
        public ShellMain shell;
        public VfxFont font;
        public int x, y, maxChars, maxWidth;
        public string initial, text;
        public byte[] colors;
        public Action<int, string> done;
        ShellImage shown;

        /// <summary>The shell stopping (running false) gives up the edit.</summary>
        public void Frame(bool running)
        {
            if (!running) { End(0); return; }
            bool changed = false;
            for (char c = ShellKeyboard.Next(); c != '\0'; c = ShellKeyboard.Next())
            {
                if (c == ShellKeyboard.Enter) { End(1); return; }
                if (c == ShellKeyboard.Escape) { End(0); return; }
                if (c == ShellKeyboard.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                }
                // A character that would make the text too long or too wide is not taken.
                else if (text.Length < maxChars && (font == null || font.TextWidth(text + c) <= maxWidth))
                {
                    text += c;
                }
                changed = true;
            }
            if (changed) Draw();
        }

        public void Draw()
        {
            if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
            shown = ShellText.AddOverlayText(font, x, y, text + "_", colors);
        }

        void End(int result)
        {
            shell.UnregisterMenuFunction(Frame);
            if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
            shown = null;
            done?.Invoke(result, result == 1 ? text : initial);
        }
    }
}
