// Stand-in for Unity: the screen, cursor, quality and system settings of a player with no window.
// The screen keeps the size it was last set to; nothing is shown or captured.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// This stays fixed at 1920×1080 whatever SetResolution was given, whereas Unity reports
        /// the display's actual mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[] { currentResolution };

        /// <summary>
        /// fullscreenMode is ignored; only width and height are kept.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false;
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }

    public class HDROutputSettings
    {
        public static HDROutputSettings main { get; } = new HDROutputSettings();

        public bool available => false;
        public bool active => false;

        public void RequestHDRModeChange(bool enabled)
        {
        }
    }
}
