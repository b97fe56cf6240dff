// Stand-in for Unity: UnityEngine.TextCore, a glyph's measures.
namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public struct FaceInfo
    {
        public string familyName { get; set; }
        public int pointSize { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }

    public class Glyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public int atlasIndex { get; set; }
    }
}
