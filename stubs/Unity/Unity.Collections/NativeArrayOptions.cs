// Stand-in for Unity: Unity.Collections.NativeArrayOptions (a new buffer is always cleared here).
namespace Unity.Collections
{
    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }
}
