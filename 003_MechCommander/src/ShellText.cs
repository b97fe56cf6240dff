using UnityEngine;

/// <summary>
/// Text of the shell's bitmap fonts, drawn into a picture of its own in one of the view's layers.
/// A leading '~' centres the text on x instead of starting it there. The colours are a map from
/// the glyphs' bytes to palette entries, 255 being see-through.
/// </summary>
public static class ShellText
{
    /// <summary>Glyph bytes as they are, except 0 (the glyphs' ground), which is see-through.</summary>
    public static readonly byte[] DefaultColors = IdentityExcept(0, 255);

    /// <summary>A fresh colour map: every entry to itself, except <paramref name="index"/>, which
    /// maps to <paramref name="color"/>.</summary>
    public static byte[] IdentityExcept(int index, int color)
    {
        var map = new byte[256];
        for (int i = 0; i < map.Length; i++) map[i] = (byte)i;
        map[index] = (byte)color;
        return map;
    }

    public static ShellImage AddTo(RectTransform layer, VfxFont font, int x, int y, string text, byte[] colors)
    {
        text = text ?? "";
        if (text.StartsWith("~"))
        {
            text = text.Substring(1);
            if (font != null) x -= font.TextWidth(text) / 2;
        }
        var image = new VfxImage(font != null ? font.TextWidth(text) : 0, font != null ? font.Height : 0);
        int at = 0;
        if (font != null)
            foreach (char c in text)
                at += font.Draw(image, at, 0, c, colors ?? DefaultColors);
        var shown = ShellImage.Add(layer, image, x, y, text);
        if (font == null) ShellGuiLabel.Add(shown.gameObject, x, y, text);
        return shown;
    }

    /// <summary>Text among the screen's art.</summary>
    public static ShellImage AddText(VfxFont font, int x, int y, string text, byte[] colors)
    {
        return AddTo(ShellView.Current.Glyphs, font, x, y, text, colors);
    }

    /// <summary>Text over the screen's art and pads.</summary>
    public static ShellImage AddOverlayText(VfxFont font, int x, int y, string text, byte[] colors)
    {
        return AddTo(ShellView.Current.Overlay, font, x, y, text, colors);
    }
}
