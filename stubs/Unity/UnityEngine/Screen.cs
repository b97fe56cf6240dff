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
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        private static Resolution s_current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static Resolution currentResolution => s_current;
        public static Resolution[] resolutions => new[] { s_current };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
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
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static string graphicsDeviceName => "None";
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static int processorCount => System.Environment.ProcessorCount;
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }

        public static void CaptureScreenshot(string filename, int superSize)
        {
        }
    }

    public class HDROutputSettings
    {
        public static HDROutputSettings main { get; } = new HDROutputSettings();

        public bool available => false;
        public bool active { get; private set; }

        public void RequestHDRModeChange(bool enabled)
        {
        }
    }
}
