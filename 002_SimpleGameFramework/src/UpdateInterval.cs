/*
 * Keeps per-instance interval counters (skipped frames and elapsed seconds) and hands them by
 * reference to the GameTimeSystem on GameSystem.Instance, which decides whether an interval has
 * passed and updates them. Each instance owns its own counters, so every timed behavior needs its
 * own UpdateInterval. The frame and seconds counters are independent, and Reset zeroes both. Every
 * call except Reset throws InvalidOperationException if GameSystem or its time system is not yet
 * set up.
 */
using System;

namespace SimpleGameFramework
{
    public sealed class UpdateInterval
    {
        private int _skippedFrameCount;
        private float _elapsedTime;

        public bool TryPassFrames(int intervalFrames)
        {
            // Passing the counter by ref lets the time system advance or reset this instance's
            // count in place.
            return GetTimeSystem()
                .TryPassFrames(ref _skippedFrameCount, intervalFrames);
        }

        public bool TryPassSeconds(
            float intervalSeconds,
            bool useUnscaledTime = false)
        {
            return GetTimeSystem()
                .TryPassSeconds(
                    ref _elapsedTime,
                    intervalSeconds,
                    useUnscaledTime
                );
        }

        public void Reset()
        {
            _skippedFrameCount = 0;
            _elapsedTime = 0.0f;
        }

        public void ReadyFrames(int intervalFrames)
        {
            GetTimeSystem()
                .ReadyInterval(ref _skippedFrameCount, intervalFrames);
        }

        public void ReadySeconds(float intervalSeconds)
        {
            GetTimeSystem()
                .ReadyInterval(ref _elapsedTime, intervalSeconds);
        }

        /// <summary>
        /// Resolved on every call rather than cached, so this works with whatever time system
        /// GameSystem holds at that moment.
        /// </summary>
        private static GameTimeSystem GetTimeSystem()
        {
            if (GameSystem.Instance == null)
            {
                throw new InvalidOperationException(
                    "GameSystem is not initialized."
                );
            }

            if (GameSystem.Instance.Time == null)
            {
                throw new InvalidOperationException(
                    "GameTimeSystem is not assigned to GameSystem."
                );
            }

            return GameSystem.Instance.Time;
        }
    }
}
