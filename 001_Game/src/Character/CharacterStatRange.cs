/*
 * Serializable pair of integer bounds. It maps a 0..1 rate onto a value between them and draws
 * random integers from a sub-slice of the range.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    [Serializable]
    public struct CharacterStatRange
    {
        [SerializeField]
        private int _min;
        [SerializeField]
        private int _max;

        public int Min => _min;
        public int Max => _max;

        public CharacterStatRange(int min, int max)
        {
            // Arguments are stored in sorted order whichever way they arrive, so (200, 100)
            // becomes 100..200.
            _min = Mathf.Min(min, max);
            _max = Mathf.Max(min, max);
        }

        public int Evaluate(float rate)
        {
            rate = Mathf.Clamp01(rate);
            return Mathf.RoundToInt(Mathf.Lerp(_min, _max, rate));
        }

        public int GetRandomValue(float minRate = 0f, float maxRate = 1f)
        {
            minRate = Mathf.Clamp01(minRate);
            maxRate = Mathf.Clamp01(maxRate);
            if (minRate > maxRate)
            {
                float swap = minRate;
                minRate = maxRate;
                maxRate = swap;
            }

            int minValue = Evaluate(minRate);
            int maxValue = Evaluate(maxRate);
            // The integer overload of Random.Range excludes its upper bound, so the +1 lets
            // maxValue be drawn. Example: range 0..10 with rates 0.2..0.5 yields 2..5 inclusive.
            return UnityEngine.Random.Range(minValue, maxValue + 1);
        }
    }
}
