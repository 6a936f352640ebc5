/*
 * Maps each potential rank to a quarter-wide slice of the 0..1 rate scale. That slice is then used
 * to roll a stat inside a CharacterStatRange, so higher ranks draw from the upper part of the
 * range.
 */
using UnityEngine;

namespace Game.Character
{
    public static class CharacterPotentialRankUtility
    {
        public static void GetRateRange(CharacterPotentialRank rank, out float minRate, out float maxRate)
        {
            switch (rank)
            {
                case CharacterPotentialRank.Bronze:
                    minRate = 0f;
                    maxRate = 0.25f;
                    break;
                case CharacterPotentialRank.Silver:
                    minRate = 0.25f;
                    maxRate = 0.50f;
                    break;
                case CharacterPotentialRank.Gold:
                    minRate = 0.50f;
                    maxRate = 0.75f;
                    break;
                case CharacterPotentialRank.Platinum:
                    minRate = 0.75f;
                    maxRate = 1f;
                    break;
                // An unrecognized rank logs a warning and falls back to the whole 0..1 range
                // instead of throwing.
                default:
                    Debug.LogWarning($"Unknown {nameof(CharacterPotentialRank)}: {rank}");
                    minRate = 0f;
                    maxRate = 1f;
                    break;
            }
        }

        public static int GetRandomValue(CharacterPotentialRank rank, CharacterStatRange range)
        {
            GetRateRange(rank, out float minRate, out float maxRate);
            // Example: Gold on range 100..200 evaluates its slice to 150..175 and returns an
            // integer from that inclusive span.
            return range.GetRandomValue(minRate, maxRate);
        }
    }
}
