// Stand-in for Unity: Unity.Collections.Allocator (memory is managed here; the kind is ignored).
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}
