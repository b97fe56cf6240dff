// Stand-in for Unity: the textures beside Texture2D, keeping their pixels. Texture2DArray keeps a
// layer each, Cubemap a face each, RenderTexture a slice each (nothing renders into one, so it
// holds what Graphics.Blit and Graphics.CopyTexture put there, else clear black).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, RHalf = 15, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Texture2DArray : Texture
    {
        private readonly Color32[][] m_layers;
        private readonly bool m_mipChain;
        private bool m_readable = true;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : this(width, height, depth, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The linear flag is dropped here; Unity uses it to keep the array's colors in linear
        /// rather than sRGB space.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            format = textureFormat;
            m_mipChain = mipChain;
            m_layers = new Color32[depth][];
            for (int i = 0; i < depth; i++)
                m_layers[i] = new Color32[width * height];
        }

        public int depth { get; }
        public TextureFormat format { get; }
        public override bool isReadable => m_readable;
        public override int mipmapCount => m_mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(m_width, m_height)))) : 1;

        public void SetPixels32(Color32[] colors, int arrayElement) => SetPixels32(colors, arrayElement, 0);

        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel)
        {
            // A write to any mip level above 0 is dropped without error here, where Unity writes
            // that level.
            if (miplevel != 0)
                return;
            if (colors.Length != m_width * m_height)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, m_layers[arrayElement], colors.Length);
        }

        public Color32[] GetPixels32(int arrayElement) => GetPixels32(arrayElement, 0);

        /// <summary>
        /// The mip level is ignored and a copy of level 0 comes back; Unity returns the pixels of
        /// the level asked for.
        /// </summary>
        public Color32[] GetPixels32(int arrayElement, int miplevel) => (Color32[])m_layers[arrayElement].Clone();

        public void SetPixels(Color[] colors, int arrayElement) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c), arrayElement, 0);

        public Color[] GetPixels(int arrayElement) => Array.ConvertAll(m_layers[arrayElement], c => (Color)c);

        /// <summary>
        /// Nothing is uploaded and no mip levels are built, and the pixels can still be read after
        /// makeNoLongerReadable, where Unity refuses reads of a texture that is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
                m_readable = false;
        }
    }

    public sealed class Cubemap : Texture
    {
        private readonly Color[][] m_faces = new Color[6][];
        private bool m_readable = true;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_width = m_height = width;
            format = textureFormat;
            for (int i = 0; i < 6; i++)
                m_faces[i] = new Color[width * width];
        }

        public TextureFormat format { get; }
        public override bool isReadable => m_readable;

        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            // A face write to any mip level above 0 is dropped without error here, where Unity
            // writes that level.
            if (miplevel != 0)
                return;
            if (colors.Length != m_width * m_width)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, m_faces[(int)face], colors.Length);
        }

        public Color[] GetPixels(CubemapFace face) => (Color[])m_faces[(int)face].Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
                m_readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        private Color[][] m_slices;
        private int m_volumeDepth = 1;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }

        public int volumeDepth
        {
            get => m_volumeDepth;
            set => m_volumeDepth = Math.Max(1, value);
        }

        public bool IsCreated() => m_slices != null;

        public bool Create()
        {
            if (m_slices == null)
            {
                int count = dimension == TextureDimension.Cube ? 6 : m_volumeDepth;
                m_slices = new Color[count][];
                for (int i = 0; i < count; i++)
                    m_slices[i] = new Color[m_width * m_height];
            }
            return true;
        }

        public void Release()
        {
            m_slices = null;
        }

        /// <summary>
        /// Every call makes a new texture here, while Unity hands back a pooled one with matching
        /// settings where it can, and its ReleaseTemporary returns the texture to that pool rather
        /// than freeing it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp?.Release();
        }

        // The pixels of one slice, made on first use as Unity creates a render texture when first used.
        internal Color[] Slice(int p_index)
        {
            Create();
            return m_slices[p_index];
        }

        internal int SliceCount
        {
            get
            {
                Create();
                return m_slices.Length;
            }
        }
    }
}
