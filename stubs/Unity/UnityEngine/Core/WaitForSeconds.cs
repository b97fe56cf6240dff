// Stand-in for Unity: UnityEngine.WaitForSeconds, a coroutine wait in scaled (simulated) time.
namespace UnityEngine
{
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
