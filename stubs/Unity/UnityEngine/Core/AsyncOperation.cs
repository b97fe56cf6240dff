// Stand-in for Unity: UnityEngine.AsyncOperation; a coroutine that yields one waits until isDone.
namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
