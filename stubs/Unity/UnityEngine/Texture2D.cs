// Stand-in for Unity: UnityEngine.Texture2D, keeping its pixels (rows bottom-up, as Unity's).
// 8-bit formats keep Color32s, half formats Colors. Nothing is drawn, so ReadPixels reads nothing.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        static Texture2D s_white;
        static Texture2D s_black;

        readonly TextureFormat m_format;
        readonly bool m_mipChain;
        Color32[] m_pixels32;
        Color[] m_pixels;
        bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            m_mipChain = mipChain;
            if (textureFormat == TextureFormat.RGBAHalf) m_pixels = new Color[width * height];
            else m_pixels32 = new Color32[width * height];
        }

        public static Texture2D whiteTexture => s_white ??= Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => s_black ??= Filled("UnityBlack", new Color32(0, 0, 0, 0));

        static Texture2D Filled(string p_name, Color32 p_color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = p_name };
            Array.Fill(texture.m_pixels32, p_color);
            return texture;
        }

        public TextureFormat format => m_format;

        public override int mipmapCount => m_mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(m_width, m_height)))) : 1;

        public override bool isReadable => m_readable;

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only clears isReadable, and the pixels can still be read and written afterwards,
            // whereas Unity uploads the pixels to the GPU and then refuses CPU reads of a texture
            // made no longer readable.
            if (makeNoLongerReadable) m_readable = false;
        }

        public void SetPixels32(Color32[] colors)
        {
            int count = m_width * m_height;
            if (colors.Length != count) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            if (m_pixels32 != null)
            {
                Array.Copy(colors, m_pixels32, count);
                return;
            }
            for (int i = 0; i < count; i++) m_pixels[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            if (m_pixels32 != null) return (Color32[])m_pixels32.Clone();
            return Array.ConvertAll(m_pixels, c => (Color32)c);
        }

        public Color[] GetPixels()
        {
            if (m_pixels != null) return (Color[])m_pixels.Clone();
            return Array.ConvertAll(m_pixels32, c => (Color)c);
        }

        public void SetPixel(int x, int y, Color color)
        {
            int i = Index(x, y);
            if (m_pixels32 != null) m_pixels32[i] = color;
            else m_pixels[i] = color;
        }

        public Color GetPixel(int x, int y)
        {
            int i = Index(x, y);
            return m_pixels32 != null ? m_pixels32[i] : m_pixels[i];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * m_width - 0.5f, y = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        // The pixel index of (x, y), wrapped or clamped by wrapMode.
        int Index(int x, int y)
        {
            return Wrap(y, m_height) * m_width + Wrap(x, m_width);
        }

        int Wrap(int p_value, int p_size)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((p_value % p_size) + p_size) % p_size;
            return Math.Clamp(p_value, 0, p_size - 1);
        }

        // A view of the pixels; writes to it change the texture.
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            // mipLevel is ignored and T must be exactly Color32 or Color to match the stored
            // array, whereas Unity returns the asked mip level and takes any struct whose size
            // fits the texture data.
            if (typeof(T) == typeof(Color32) && m_pixels32 != null) return new NativeArray<T>((T[])(object)m_pixels32);
            if (typeof(T) == typeof(Color) && m_pixels != null) return new NativeArray<T>((T[])(object)m_pixels);
            throw new ArgumentException("GetPixelData: " + typeof(T).Name + " doesn't match the texture format " + m_format);
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }
    }
}
