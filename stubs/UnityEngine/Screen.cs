// Stand-in for the Unity engine's Screen: a 1920x1080 display whose resolution and mode the
// scripts can set; nothing is shown.
namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow, Windowed }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            Debug.Log($"[Screen] {width}x{height} {fullscreenMode}");
        }
    }
}
