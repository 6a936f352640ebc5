/*
 * Caches Unity's per-frame and fixed-step timing values in read-only properties and offers
 * interval helpers whose counters the caller owns and passes by ref. Awake fills both sets once,
 * Update refreshes the per-frame set and FixedUpdate the fixed-step set. The early execution order
 * lets these values refresh before most other scripts' Update in the same frame. The Try helpers
 * advance a counter and report when an interval has passed, Reset clears it, and Ready primes it
 * so the next Try call passes.
 */
using UnityEngine;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-9000)]
    public sealed class GameTimeSystem : MonoBehaviour
    {
        public float DeltaTime { get; private set; }
        public float UnscaledDeltaTime { get; private set; }
        public float SmoothDeltaTime { get; private set; }
        public float ElapsedTime { get; private set; }
        public float UnscaledElapsedTime { get; private set; }
        public int FrameCount { get; private set; }
        public float FixedDeltaTime { get; private set; }
        public float FixedUnscaledDeltaTime { get; private set; }

        private void Awake()
        {
            // Frame count is skipped here, so FrameCount reads 0 until the first Update.
            CacheUpdateTimeValues(cacheFrameCount: false);
            CacheFixedTimeValues();
        }

        private void Update()
        {
            CacheUpdateTimeValues(cacheFrameCount: true);
        }

        private void FixedUpdate()
        {
            CacheFixedTimeValues();
        }

        public bool TryPassFrames(ref int skippedFrameCount, int intervalFrames)
        {
            if (intervalFrames <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(intervalFrames), "The frame interval must be greater than zero.");
            }

            skippedFrameCount += 1;

            // With intervalFrames 3, a counter starting at 0 goes to 1 and 2 (false), then 3,
            // which returns true and resets, so every third call passes.
            if (skippedFrameCount < intervalFrames)
            {
                return false;
            }

            skippedFrameCount = 0;
            return true;
        }

        public bool TryPassSeconds(ref float elapsedTime, float intervalSeconds, bool useUnscaledTime = false)
        {
            if (intervalSeconds <= 0f)
            {
                throw new System.ArgumentOutOfRangeException(nameof(intervalSeconds), "The time interval must be greater than zero.");
            }

            // Adds the delta cached in the latest Update, so calling this once per Update adds one
            // frame's time per frame.
            elapsedTime += useUnscaledTime ? UnscaledDeltaTime : DeltaTime;

            if (elapsedTime < intervalSeconds)
            {
                return false;
            }

            // Keeps the overshoot instead of zeroing it: interval 1 with 0.9 plus 0.25 leaves
            // 0.15. A long frame that reaches 2.5 still returns true only once and keeps 0.5.
            elapsedTime = Mathf.Repeat(elapsedTime, intervalSeconds);
            return true;
        }

        public void ResetInterval(ref int skippedFrameCount)
        {
            skippedFrameCount = 0;
        }

        public void ResetInterval(ref float elapsedTime)
        {
            elapsedTime = 0f;
        }

        public void ReadyInterval(ref int skippedFrameCount, int intervalFrames)
        {
            if (intervalFrames <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(intervalFrames), "The frame interval must be greater than zero.");
            }

            // One below the interval, so the next TryPassFrames call reaches it and returns true.
            skippedFrameCount = intervalFrames - 1;
        }

        public void ReadyInterval(ref float elapsedTime, float intervalSeconds)
        {
            if (intervalSeconds <= 0f)
            {
                throw new System.ArgumentOutOfRangeException(nameof(intervalSeconds), "The time interval must be greater than zero.");
            }

            // Deltas are non-negative, so the next TryPassSeconds call returns true, and Repeat
            // leaves that call's delta when it is shorter than the interval.
            elapsedTime = intervalSeconds;
        }

        private void CacheUpdateTimeValues(bool cacheFrameCount)
        {
            DeltaTime = Time.deltaTime;
            UnscaledDeltaTime = Time.unscaledDeltaTime;
            SmoothDeltaTime = Time.smoothDeltaTime;
            ElapsedTime = Time.time;
            UnscaledElapsedTime = Time.unscaledTime;

            if (cacheFrameCount)
            {
                FrameCount = Time.frameCount;
            }
        }

        private void CacheFixedTimeValues()
        {
            FixedDeltaTime = Time.fixedDeltaTime;
            FixedUnscaledDeltaTime = Time.fixedUnscaledDeltaTime;
        }
    }
}
