using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The unit's funds in the box at the top right of the dealer's screen, and how money is
/// written.
/// </summary>
public static class MercsFunds
{
    /// <summary>The box's label and right-aligned figure columns.</summary>
    public const int Left = 472;
    public const int Right = 600;

    /// <summary>With thousands separated: 1,250,000.</summary>
    public static string Format(int amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Destroys the texts (they are scene objects) and empties the list.</summary>
    public static void Clear(List<ShellImage> texts)
    {
        foreach (ShellImage text in texts)
            if (text != null) Object.Destroy(text.gameObject);
        texts.Clear();
    }

    /// <summary>Adds the "Funds:" line at top to texts, in the font and colour of the lines below it.</summary>
    public static void Show(MercsScreen screen, ShellMain shell, int top, List<ShellImage> texts)
    {
        MercsGame game = MercsGame.Current;
        VfxFont font = MercsShell.Font(shell, 7);
        if (game == null || font == null) return;
        byte[] colors = MercsShell.Colors(17);
        string funds = Format(game.Funds);
        texts.Add(ShellText.AddOverlayText(font, Left, top, "Funds:", colors));
        texts.Add(ShellText.AddOverlayText(font, Right - font.TextWidth(funds), top, funds, colors));
    }
}
