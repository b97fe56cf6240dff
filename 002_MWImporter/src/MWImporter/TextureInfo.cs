/*
 * Groups a texture, its transparent and normal variants, raw pixel bytes, size, name, and the
 * replaced and alpha flags.
 */
using UnityEngine;

namespace MWImporter
{
    public struct TextureInfo
    {
        public Texture2D texture;
        public Texture2D transparentTexture;
        public Texture2D normal;
        public Texture2D transparentNormal;
        public byte[] xelPixels;
        public int width;
        public int height;
        public string name;
        public bool replaced;
        public bool hasAlpha;
    }
}
