// Stand-in for Unity's Input, KeyCode and Touch (not Unity): fed by the host; a press lasts one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum TouchPhase { Began }

    public struct Touch
    {
        public Vector2 position { get; }
        public TouchPhase phase { get; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Queued = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
        internal static Vector3 s_MousePosition = new Vector3(540f, 960f, 0f);

        internal static void Queue(KeyCode k) => s_Queued.Add(k);
        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Down.UnionWith(s_Queued);
            s_Queued.Clear();
        }
        internal static void Reset() { s_Queued.Clear(); s_Down.Clear(); s_MousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_Down.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => s_Down.Count > 0;
        public static Vector3 mousePosition => s_MousePosition;
        /// <summary>
        /// Touches are never fed in this stub: touchCount is fixed at 0 and GetTouch returns a
        /// default Touch for any index, while Unity reports the device's touches and throws for an
        /// index out of range.
        /// </summary>
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => default;
    }
}
