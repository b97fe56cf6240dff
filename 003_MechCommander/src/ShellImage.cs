using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One picture of the shell, drawn at a position of the 640x480 view in one of its layers. A
/// paletted picture is coloured with its own palette, or with the view's when it has none, and
/// again whenever the view's palette changes. A video frame is shown as its texture.
/// </summary>
public sealed class ShellImage : MaskableGraphic
{
    VfxImage image;
    Color32[] palette;
    Texture texture;
    bool ownsTexture;
    int width, height;

    public override Texture mainTexture => texture != null ? texture : Texture2D.whiteTexture;

    /// <summary>The picture at x, y (its top left) in the layer. A null palette means the view's.</summary>
    public static ShellImage Add(RectTransform parent, VfxImage image, int x, int y, string name, Color32[] palette = null)
    {
        var shown = Create(parent, name, x, y, image.Width, image.Height);
        shown.image = image;
        shown.palette = palette;
        shown.texture = image.CreateTexture(name);
        shown.ownsTexture = true;
        shown.Recolor();
        return shown;
    }

    /// <summary>A texture someone else owns and updates (a video's), drawn w by h at x, y.</summary>
    internal static ShellImage AddTexture(RectTransform parent, Texture texture, int x, int y, int w, int h, string name)
    {
        var shown = Create(parent, name, x, y, w, h);
        shown.texture = texture;
        return shown;
    }

    static ShellImage Create(RectTransform parent, string name, int x, int y, int w, int h)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        // Anchored at the layer's top left, so offsets are view pixels with y running down.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        var shown = go.AddComponent<ShellImage>();
        shown.raycastTarget = false;
        shown.width = w;
        shown.height = h;
        shown.MoveTo(x, y);
        return shown;
    }

    public void MoveTo(int x, int y)
    {
        var rect = (RectTransform)transform;
        rect.offsetMin = new Vector2(x, -y - height);
        rect.offsetMax = new Vector2(x + width, -y);
    }

    /// <summary>True when the picture takes its colours from the view.</summary>
    internal bool UsesViewPalette => image != null && palette == null;

    /// <summary>Colours the picture again, after it or the palette it uses changed.</summary>
    internal void Recolor()
    {
        var colors = palette ?? (ShellView.Current != null ? ShellView.Current.Palette : null);
        if (image == null || colors == null || image.Width == 0 || image.Height == 0) return;
        image.Colorize((Texture2D)texture, colors);
        SetMaterialDirty();
    }

    /// <summary>The video's texture was replaced by a new one.</summary>
    internal void Show(Texture frame)
    {
        if (texture == frame) return;
        texture = frame;
        SetMaterialDirty();
    }

    protected override void OnDestroy()
    {
        if (ownsTexture && texture != null) Destroy(texture);
        base.OnDestroy();
    }
}
