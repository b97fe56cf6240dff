/*
 * Shared frame-loop timing constants plus two mutable global clock counters.
 */
namespace Demech2
{
    /// <summary>Frame-loop counters.</summary>
    public static class Clock
    {
        public const int TicksPerSecond = 181;
        public const int StepTicks = 18;
        public static int g_currentClock;
        public static int g_deltaTime;
    }
}
