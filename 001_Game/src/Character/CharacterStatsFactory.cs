/*
 * Builds character save stats from the ranges in CharacterData. The potential rank is rolled from
 * percentage tables, by battle difficulty for acquired characters and from a separate table for
 * fusion. Each stat and reel capacity is then rolled inside the quarter of its range that the rank
 * selects, through CharacterPotentialRankUtility. The result is wrapped with the character ID and
 * skill IDs into OwnedCharacterSaveData. CreateEvolutionStats instead carries a character's
 * relative standing in each range from its current data over to its next form's data, keeping
 * level, exp and rank.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Character
{
    public static class CharacterStatsFactory
    {
        public static CharacterPotentialRank RollAcquiredPotentialRank(BattleDifficulty difficulty)
        {
            // roll is 0..99 and the thresholds are cumulative, so each "roll < n" covers n
            // percent. Take gives Gold 15%, Silver 35% and Bronze 50%, and never Platinum.
            int roll = UnityEngine.Random.Range(0, 100);
            switch (difficulty)
            {
                case BattleDifficulty.Take:
                    if (roll < 15) return CharacterPotentialRank.Gold;
                    if (roll < 50) return CharacterPotentialRank.Silver;
                    return CharacterPotentialRank.Bronze;
                // Matsu gives Platinum 5%, Gold 25%, Silver 40% and Bronze 30%.
                case BattleDifficulty.Matsu:
                    if (roll < 5) return CharacterPotentialRank.Platinum;
                    if (roll < 30) return CharacterPotentialRank.Gold;
                    if (roll < 70) return CharacterPotentialRank.Silver;
                    return CharacterPotentialRank.Bronze;
                // Any other difficulty gives Gold 5%, Silver 25% and Bronze 70%, and never
                // Platinum.
                default:
                    if (roll < 5) return CharacterPotentialRank.Gold;
                    if (roll < 30) return CharacterPotentialRank.Silver;
                    return CharacterPotentialRank.Bronze;
            }
        }

        public static CharacterPotentialRank RollFusionPotentialRank()
        {
            // The fusion table ignores difficulty: Platinum 10%, Gold 30%, Silver 40% and Bronze
            // 20%.
            int roll = UnityEngine.Random.Range(0, 100);
            if (roll < 10) return CharacterPotentialRank.Platinum;
            if (roll < 40) return CharacterPotentialRank.Gold;
            if (roll < 80) return CharacterPotentialRank.Silver;
            return CharacterPotentialRank.Bronze;
        }

        /// <summary>
        /// Each of the eight values is an independent roll within the rank's slice. Example: an HP
        /// range of 100..200 at Bronze yields 100..125. The values are then clamped by
        /// CharacterSaveStats, and the potential rates stay unfixed until EnsurePotentialRates
        /// runs.
        /// </summary>
        public static CharacterSaveStats CreateSaveStats(CharacterData data, CharacterPotentialRank potentialRank, int level = 1, int exp = 0)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Each reel's bounds are separate min and max fields, wrapped in a CharacterStatRange,
            // which also sorts them if they are reversed.
            return new CharacterSaveStats(
                level,
                exp,
                potentialRank,
                data.CharacterRarity,
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, data.Hp),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, data.PhysicalAttack),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, data.MagicAttack),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, data.Speed),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, new CharacterStatRange(data.Reel1SlotCapacityMin, data.Reel1SlotCapacityMax)),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, new CharacterStatRange(data.Reel2SlotCapacityMin, data.Reel2SlotCapacityMax)),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, new CharacterStatRange(data.Reel3SlotCapacityMin, data.Reel3SlotCapacityMax)),
                CharacterPotentialRankUtility.GetRandomValue(potentialRank, new CharacterStatRange(data.Reel4SlotCapacityMin, data.Reel4SlotCapacityMax)));
        }

        public static OwnedCharacterSaveData CreateOwnedCharacter(CharacterData data, CharacterPotentialRank potentialRank, IEnumerable<string> initialSkillIDs = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            CharacterSaveStats stats = CreateSaveStats(data, potentialRank);
            // A null initialSkillIDs falls back to the character's default skill list; an empty
            // collection is passed through unchanged.
            return new OwnedCharacterSaveData(data.ID, stats, initialSkillIDs ?? data.InitialSkillIDs);
        }

        public static OwnedCharacterSaveData CreateFullyRandomOwnedCharacter(CharacterData data, IEnumerable<string> initialSkillIDs = null)
        {
            // Silver is recorded as the rank, but each value is drawn from its full range
            // regardless of that rank.
            int RollValue(CharacterStatRange range) => range.GetRandomValue(0f, 1f);
            if (data == null) throw new ArgumentNullException(nameof(data));
            CharacterSaveStats stats = new CharacterSaveStats(
                1, 0, CharacterPotentialRank.Silver, data.CharacterRarity,
                RollValue(data.Hp), RollValue(data.PhysicalAttack), RollValue(data.MagicAttack), RollValue(data.Speed),
                RollValue(new CharacterStatRange(data.Reel1SlotCapacityMin, data.Reel1SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel2SlotCapacityMin, data.Reel2SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel3SlotCapacityMin, data.Reel3SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel4SlotCapacityMin, data.Reel4SlotCapacityMax)));
            return new OwnedCharacterSaveData(data.ID, stats, initialSkillIDs ?? data.InitialSkillIDs);
        }

        public static OwnedCharacterSaveData CreateAcquiredOwnedCharacter(CharacterData data, BattleDifficulty difficulty, IEnumerable<string> initialSkillIDs = null)
        {
            CharacterPotentialRank potentialRank = RollAcquiredPotentialRank(difficulty);
            // The local function captures potentialRank, so every stat and reel roll uses the same
            // rolled rank.
            int RollValue(CharacterStatRange range) => CharacterPotentialRankUtility.GetRandomValue(potentialRank, range);
            if (data == null) throw new ArgumentNullException(nameof(data));
            return new OwnedCharacterSaveData(data.ID, new CharacterSaveStats(
                1, 0, potentialRank, data.CharacterRarity,
                RollValue(data.Hp), RollValue(data.PhysicalAttack), RollValue(data.MagicAttack), RollValue(data.Speed),
                RollValue(new CharacterStatRange(data.Reel1SlotCapacityMin, data.Reel1SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel2SlotCapacityMin, data.Reel2SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel3SlotCapacityMin, data.Reel3SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel4SlotCapacityMin, data.Reel4SlotCapacityMax))), initialSkillIDs ?? data.InitialSkillIDs);
        }

        public static OwnedCharacterSaveData CreateFusionOwnedCharacter(CharacterData data, IEnumerable<string> initialSkillIDs = null)
        {
            CharacterPotentialRank potentialRank = RollFusionPotentialRank();
            // Same flow as CreateAcquiredOwnedCharacter, except that the rank comes from the
            // fusion table.
            int RollValue(CharacterStatRange range) => CharacterPotentialRankUtility.GetRandomValue(potentialRank, range);
            if (data == null) throw new ArgumentNullException(nameof(data));
            return new OwnedCharacterSaveData(data.ID, new CharacterSaveStats(
                1, 0, potentialRank, data.CharacterRarity,
                RollValue(data.Hp), RollValue(data.PhysicalAttack), RollValue(data.MagicAttack), RollValue(data.Speed),
                RollValue(new CharacterStatRange(data.Reel1SlotCapacityMin, data.Reel1SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel2SlotCapacityMin, data.Reel2SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel3SlotCapacityMin, data.Reel3SlotCapacityMax)),
                RollValue(new CharacterStatRange(data.Reel4SlotCapacityMin, data.Reel4SlotCapacityMax))), initialSkillIDs ?? data.InitialSkillIDs);
        }

        /// <summary>
        /// Keeps level, exp and potential rank, and takes rarity from nextData. The stat ranges on
        /// both sides are widened by the per-level growth minimum and maximum times (level - 1), so
        /// a level 5 character is measured against the base range plus four levels of growth. Reel
        /// capacities use the base ranges only.
        /// </summary>
        public static CharacterSaveStats CreateEvolutionStats(CharacterData currentData, CharacterData nextData, CharacterSaveStats currentStats, CharacterLevelUpSettings settings)
        {
            if (currentData == null) throw new ArgumentNullException(nameof(currentData));
            if (nextData == null) throw new ArgumentNullException(nameof(nextData));
            if (currentStats == null) throw new ArgumentNullException(nameof(currentStats));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // Level 1 or lower gives zero growth.
            int levelGrowth = Math.Max(0, currentStats.Level - 1);
            CharacterPotentialRankUtility.GetRateRange(currentStats.PotentialRank, out float rangeMin, out float rangeMax);
            // Midpoint of the rank's slice, used only when a current range has zero width; for
            // example, Gold gives 0.625.
            float fallbackRate = (rangeMin + rangeMax) * 0.5f;

            // Example: at level 1 with a current HP range of 100..200, an HP of 150 has rate 0.5,
            // which maps onto a next range of 200..400 as 300.
            return new CharacterSaveStats(
                currentStats.Level,
                currentStats.Exp,
                currentStats.PotentialRank,
                nextData.CharacterRarity,
                MapEvolutionValue(currentStats.HpMax,
                    currentData.HpMin + settings.HpGrowth.Min * levelGrowth, currentData.HpMax + settings.HpGrowth.Max * levelGrowth,
                    nextData.HpMin + settings.HpGrowth.Min * levelGrowth, nextData.HpMax + settings.HpGrowth.Max * levelGrowth, fallbackRate),
                MapEvolutionValue(currentStats.PhysicalAttack,
                    currentData.PhysicalAttackMin + settings.PhysicalAttackGrowth.Min * levelGrowth, currentData.PhysicalAttackMax + settings.PhysicalAttackGrowth.Max * levelGrowth,
                    nextData.PhysicalAttackMin + settings.PhysicalAttackGrowth.Min * levelGrowth, nextData.PhysicalAttackMax + settings.PhysicalAttackGrowth.Max * levelGrowth, fallbackRate),
                MapEvolutionValue(currentStats.MagicAttack,
                    currentData.MagicAttackMin + settings.MagicAttackGrowth.Min * levelGrowth, currentData.MagicAttackMax + settings.MagicAttackGrowth.Max * levelGrowth,
                    nextData.MagicAttackMin + settings.MagicAttackGrowth.Min * levelGrowth, nextData.MagicAttackMax + settings.MagicAttackGrowth.Max * levelGrowth, fallbackRate),
                MapEvolutionValue(currentStats.Speed,
                    currentData.SpeedMin + settings.SpeedGrowth.Min * levelGrowth, currentData.SpeedMax + settings.SpeedGrowth.Max * levelGrowth,
                    nextData.SpeedMin + settings.SpeedGrowth.Min * levelGrowth, nextData.SpeedMax + settings.SpeedGrowth.Max * levelGrowth, fallbackRate),
                MapEvolutionValue(currentStats.Reel1SlotCapacity, currentData.Reel1SlotCapacityMin, currentData.Reel1SlotCapacityMax, nextData.Reel1SlotCapacityMin, nextData.Reel1SlotCapacityMax, fallbackRate),
                MapEvolutionValue(currentStats.Reel2SlotCapacity, currentData.Reel2SlotCapacityMin, currentData.Reel2SlotCapacityMax, nextData.Reel2SlotCapacityMin, nextData.Reel2SlotCapacityMax, fallbackRate),
                MapEvolutionValue(currentStats.Reel3SlotCapacity, currentData.Reel3SlotCapacityMin, currentData.Reel3SlotCapacityMax, nextData.Reel3SlotCapacityMin, nextData.Reel3SlotCapacityMax, fallbackRate),
                MapEvolutionValue(currentStats.Reel4SlotCapacity, currentData.Reel4SlotCapacityMin, currentData.Reel4SlotCapacityMax, nextData.Reel4SlotCapacityMin, nextData.Reel4SlotCapacityMax, fallbackRate));
        }

        /// <summary>
        /// Linear remap of currentValue from the current range onto the next one, after sorting
        /// each pair. The rate is clamped to 0..1, so a value beyond the old range lands on the
        /// nearest end of the new one.
        /// </summary>
        private static int MapEvolutionValue(int currentValue, int currentMin, int currentMax, int nextMin, int nextMax, float fallbackRate)
        {
            if (currentMin > currentMax) { int swap = currentMin; currentMin = currentMax; currentMax = swap; }
            if (nextMin > nextMax) { int swap = nextMin; nextMin = nextMax; nextMax = swap; }
            float rate = currentMax > currentMin ? (currentValue - currentMin) / (float)(currentMax - currentMin) : fallbackRate;
            rate = Math.Max(0f, Math.Min(1f, rate));
            // Halves round away from zero, so 2.5 becomes 3 rather than the 2 that the default
            // banker's rounding gives. Example: a next range of 10..15 at rate 0.5 gives 12.5,
            // which becomes 13.
            return (int)Math.Round(nextMin + (nextMax - nextMin) * rate, MidpointRounding.AwayFromZero);
        }
    }
}
