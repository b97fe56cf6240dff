// Stand-in for Unity: TextMesh Pro. Text components keep their text and draw nothing; with no font
// engine here, no font asset can be made from a font file.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
    }

    public class TMP_TextElement
    {
        public Glyph glyph { get; set; }
    }

    public class TMP_Character : TMP_TextElement
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            return null;
        }

        public bool TryAddCharacters(string characters, bool includeFontFeatures = false) => false;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
