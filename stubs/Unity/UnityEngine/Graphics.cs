// Stand-in for Unity: Graphics and GL. Nothing is drawn; copies between textures move real pixels.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
        }

        /// <summary>The source's pixels into the destination, resampled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null source or dest just returns here, unlike Unity, which blits to the screen
            // when dest is null.
            if (source == null || dest == null)
                return;
            Color[] from = Read(source, 0);
            Color[] to = dest.Slice(0);
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                    to[y * dest.width + x] = from[sy * source.width + x * source.width / dest.width];
            }
        }

        /// <summary>One layer, face or slice of a texture into one of another of the same size.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // Here a mip level other than 0 on either side is skipped without a copy, unlike
            // Unity, which copies the given mip level.
            if (srcMip != 0 || dstMip != 0)
                return;
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes");
            Write(dst, dstElement, Read(src, srcElement));
        }

        public static void CopyTexture(Texture src, Texture dst) => CopyTexture(src, 0, 0, dst, 0, 0);

        private static Color[] Read(Texture p_texture, int p_element)
        {
            switch (p_texture)
            {
                case Texture2D texture: return texture.GetPixels();
                case Texture2DArray array: return array.GetPixels(p_element);
                case Cubemap cube: return cube.GetPixels((CubemapFace)p_element);
                case RenderTexture target: return (Color[])target.Slice(p_element).Clone();
            }
            return new Color[p_texture.width * p_texture.height];
        }

        private static void Write(Texture p_texture, int p_element, Color[] p_pixels)
        {
            switch (p_texture)
            {
                case Texture2D texture: texture.SetPixels32(Array.ConvertAll(p_pixels, c => (Color32)c)); break;
                case Texture2DArray array: array.SetPixels(p_pixels, p_element); break;
                case Cubemap cube: cube.SetPixels(p_pixels, (CubemapFace)p_element); break;
                case RenderTexture target: Array.Copy(p_pixels, target.Slice(p_element), p_pixels.Length); break;
            }
        }
    }

    public static class GL
    {
        /// <summary>The projection as the GPU takes it: depth 0..1, reversed; y flipped for a texture target.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            // Here the result is the same on every platform, unlike Unity, whose result depends on
            // the graphics API in use.
            Matrix4x4 m = proj;
            m.m20 = -0.5f * proj.m20 + 0.5f * proj.m30;
            m.m21 = -0.5f * proj.m21 + 0.5f * proj.m31;
            m.m22 = -0.5f * proj.m22 + 0.5f * proj.m32;
            m.m23 = -0.5f * proj.m23 + 0.5f * proj.m33;
            if (renderIntoTexture)
            {
                m.m10 = -m.m10;
                m.m11 = -m.m11;
                m.m12 = -m.m12;
                m.m13 = -m.m13;
            }
            return m;
        }
    }
}
