// Stand-in for Unity's Application (not Unity): save folder from GAME_DATA_DIR, Quit recorded for the host.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                dir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "savedata" : dir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => StandInPlayer.QuitRequested = true;
    }
}
