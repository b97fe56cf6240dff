using Demech2;
using UnityEngine;

/// <summary>
/// The page a Demech2 SupAnim draws the loading screen on: a 640x480 picture (a PCX, its
/// palette the fade's target) with a dropship shape cycling over it, realized into
/// <see cref="Page"/> through a 6-bit VGA palette.
/// </summary>
public sealed class DropshipAnimation : ISupAnimHost
{
    private readonly VfxImage picture;
    private readonly byte[] pictureFile;
    private readonly byte[] dropship;
    private readonly int[] pixels = new int[SupAnim.c_width * SupAnim.c_height];
    private readonly Color32[] colors = new Color32[SupAnim.c_width * SupAnim.c_height];
    private byte[] palette = new byte[768];

    /// <summary>The realized page, its first row at the top.</summary>
    public Texture2D Page { get; } = new Texture2D(SupAnim.c_width, SupAnim.c_height, TextureFormat.RGBA32, false) { name = "Dropship" };

    /// <param name="p_picture">The backdrop, a PCX; null for a black one.</param>
    /// <param name="p_dropship">The dropship's shape; null for none.</param>
    public DropshipAnimation(byte[] p_picture, byte[] p_dropship)
    {
        pictureFile = p_picture;
        picture = p_picture != null ? VfxPcx.Decode(p_picture) : null;
        dropship = p_dropship;
    }

    public bool HasShape => VfxShape.FrameCount(dropship) > 0;

    public int ShapeFrameCount() => VfxShape.FrameCount(dropship);

    public void DrawShape(bool p_dropship, int p_frame, int p_x, int p_y)
    {
        if (!p_dropship)
        {
            if (picture != null)
                Blit(picture, 0, 0);
            return;
        }
        if (!HasShape || p_frame < 0 || p_frame >= ShapeFrameCount())
            return;
        VfxImage frame = VfxShape.Decode(dropship, p_frame, out int left, out int top);
        Blit(frame, p_x + left, p_y + top);
    }

    /// <summary>The picture's palette, brought to 6 bits; black without a picture.</summary>
    public void ShapePalette(byte[] p_palette)
    {
        int at = pictureFile != null ? pictureFile.Length - 768 : -1;
        for (int i = 0; i < 768 && i < p_palette.Length; i++)
            p_palette[i] = at >= 0 ? (byte)(pictureFile[at + i] >> 2) : (byte)0;
    }

    public void ClearPage()
    {
        System.Array.Clear(pixels, 0, pixels.Length);
    }

    /// <summary>Shows the page through the palette; null keeps the last one.</summary>
    public void Realize(byte[] p_palette)
    {
        if (p_palette != null)
            palette = (byte[])p_palette.Clone();
        for (int y = 0; y < SupAnim.c_height; y++)
            for (int x = 0; x < SupAnim.c_width; x++)
            {
                int index = pixels[y * SupAnim.c_width + x] & 0xff;
                // Texture rows run bottom up.
                colors[(SupAnim.c_height - 1 - y) * SupAnim.c_width + x] =
                    VfxImage.Vga(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2]);
            }
        Page.SetPixels32(colors);
        Page.Apply();
    }

    public float RealTime => Time.unscaledTime;

    public bool OwnsFirstColors => false;

    private void Blit(VfxImage p_image, int p_x, int p_y)
    {
        for (int y = 0; y < p_image.Height; y++)
        {
            int row = p_y + y;
            if (row < 0 || row >= SupAnim.c_height)
                continue;
            for (int x = 0; x < p_image.Width; x++)
            {
                int column = p_x + x;
                int pixel = p_image.Pixels[y * p_image.Width + x];
                if (column >= 0 && column < SupAnim.c_width && pixel != VfxImage.Transparent)
                    pixels[row * SupAnim.c_width + column] = pixel;
            }
        }
    }
}
