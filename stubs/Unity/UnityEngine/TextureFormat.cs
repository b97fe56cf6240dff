// Stand-in for Unity: UnityEngine.TextureFormat (the formats the code makes; Unity's values).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        RGBAHalf = 17,
    }
}
