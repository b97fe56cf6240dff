// Stand-in for Unity: UnityEngine.Time. Each frame lasts a fixed 1/60 s, so runs repeat;
// PlayerHost.RunFrame advances it.
namespace UnityEngine
{
    public partial class Time
    {
        const float FrameSeconds = 1f / 60f;

        static double s_time;
        static double s_unscaledTime;

        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime => FrameSeconds * timeScale;
        public static float unscaledDeltaTime => FrameSeconds;
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        /// <summary>
        /// Simulated like unscaledTime, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaledTime;

        internal static void Advance()
        {
            frameCount++;
            s_time += deltaTime;
            s_unscaledTime += FrameSeconds;
        }
    }
}
