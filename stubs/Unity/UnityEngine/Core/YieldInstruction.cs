// Stand-in for Unity: UnityEngine.YieldInstruction, the base of what a coroutine can wait for.
namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }
}
