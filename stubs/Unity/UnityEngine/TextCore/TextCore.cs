// Stand-in for Unity: UnityEngine.TextCore, a glyph's measures.
namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct GlyphMetrics
    {
        /// <summary>
        /// Unity's GlyphMetrics also has width and height; here only bearings and advance.
        /// </summary>
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public struct FaceInfo
    {
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }

    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public int atlasIndex { get; set; }
    }
}
