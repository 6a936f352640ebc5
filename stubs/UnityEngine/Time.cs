// Stand-in for Unity's Time (not Unity): game time advanced by the stand-in player loop in fixed 1/60 s frames.
namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 1f / 60f;
        static double s_Time, s_Unscaled;
        static float s_Delta;

        public static float time => (float)s_Time;
        public static float deltaTime => s_Delta;
        public static float smoothDeltaTime => s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => frameCount == 0 ? 0f : Step;
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static float fixedDeltaTime { get; set; } = Step;
        public static float fixedUnscaledDeltaTime => Step;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            s_Delta = Step * timeScale;
            s_Time += s_Delta;
            s_Unscaled += Step;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = 0;
            s_Delta = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = Step;
        }
    }
}
