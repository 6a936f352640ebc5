// Stand-in for Unity's Time (not Unity): game time advanced by the stand-in player loop in fixed 1/60 s frames.
// Nothing sets timeScale, so scaled and unscaled time are the same.
namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 1f / 60f;
        static double s_Time;

        public static float time => (float)s_Time;
        public static float deltaTime => frameCount == 0 ? 0f : Step;
        public static float smoothDeltaTime => deltaTime;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static float fixedDeltaTime => Step;
        public static float fixedUnscaledDeltaTime => Step;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            s_Time += Step;
        }

        internal static void Reset()
        {
            s_Time = 0;
            frameCount = 0;
        }
    }
}
