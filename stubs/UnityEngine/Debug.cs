// Stand-in for Unity's Debug (not Unity): messages are kept for the host (StandInPlayer.TakeLog).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly List<string> s_Log = new List<string>();

        static void Add(string kind, object message)
        {
            string line = kind + message;
            lock (s_Log) s_Log.Add(line);
        }
        internal static string[] Take() { lock (s_Log) { string[] a = s_Log.ToArray(); s_Log.Clear(); return a; } }

        public static void Log(object message) => Add("", message);
        /// <summary>
        /// The context object is dropped; Unity uses it to select the object from the Console.
        /// </summary>
        public static void Log(object message, Object context) => Add("", message);
        public static void LogWarning(object message) => Add("Warning: ", message);
        public static void LogWarning(object message, Object context) => Add("Warning: ", message);
        public static void LogError(object message) => Add("Error: ", message);
        public static void LogError(object message, Object context) => Add("Error: ", message);
        public static void LogException(Exception exception) => Add("Exception: ", exception);
    }
}
