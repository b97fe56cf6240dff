// Stand-in for Unity: UnityEngine.TextureWrapMode, how texture reads outside 0..1 wrap.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }
}
