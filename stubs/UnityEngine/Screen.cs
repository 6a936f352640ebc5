// Stand-in for Unity's Screen (not Unity): a 1080x1920 portrait display; the game window starts full screen on it.
namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1080;
        public static int height { get; private set; } = 1920;
        public static bool fullScreen { get; set; } = true;
        internal static Rect? s_SafeArea;
        public static Rect safeArea => s_SafeArea ?? new Rect(0f, 0f, width, height);
        // The display's resolution: in a window it is the desktop's, not the window's size.
        public static Resolution currentResolution => new Resolution { width = 1080, height = 1920 };

        internal static void Reset() { SetResolution(1080, 1920, true); s_SafeArea = null; }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) => SetResolution(w, h, mode != FullScreenMode.Windowed);
    }
}
