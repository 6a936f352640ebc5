/*
 * Computes experience gain, level-ups and stat growth for an owned character, and writes the
 * results into the CharacterSaveStats it is given. Each level's growth comes from
 * CreateGrowthForLevel, which hashes the instance ID, the level reached and a per-stat salt, so
 * identical inputs always roll identical growth. When CharacterData is supplied,
 * EnsurePotentialRates first has stats fix each stat's rate within its range.
 * AdjustGrowthForPotentialRate then replaces the rolled HP, physical, magic and speed growth with
 * the amount that keeps that rate at the next level. AddExperience raises at most one level per
 * call, while ApplyGrowthThroughLevel replays every level above MinLevel in order.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 固有キャラ経験値・固定成長計算の純粋計算クラス。
    ///
    /// 仕様:
    ///   - 1回の経験値加算で上がるレベルは最大1つ、上限は Lv30
    ///   - 乱数ではなくキャラ実体ID・レベル・ステータス別の固定ハッシュで決定論的にロールする
    ///   - CharacterData がある場合、HP・物攻・魔攻・素早さは初期ポテンシャル率を保つように成長させる
    ///   - リールのスロット枠は成長させない
    /// </summary>
    public static class CharacterLevelUpCalculator
    {
        /// <summary>
        /// Level bounds come from CharacterStatsConstants. Growth loops start at MinLevel + 1, so
        /// the starting level itself never rolls growth.
        /// </summary>
        private const int MinLevel = CharacterStatsConstants.LevelMin;
        private const int MaxLevel = CharacterStatsConstants.LevelMax;

        /// <summary>
        /// Adds experience and applies at most one level-up: only the level right after the current
        /// one is tested. Exp that crosses several thresholds therefore still raises a single
        /// level, and a later call, even with 0 exp, can raise the next one. Throws on null
        /// arguments or null Stats, and the result reads Exp and Level back from stats after they
        /// are set.
        /// </summary>
        public static CharacterLevelUpResult AddExperience(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            int addedExp,
            CharacterLevelUpSettings settings)
        {
            if (saveData == null)
            {
                throw new ArgumentNullException("saveData");
            }

            if (characterData == null)
            {
                throw new ArgumentNullException("characterData");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            CharacterSaveStats stats = saveData.Stats;

            if (stats == null)
            {
                throw new InvalidOperationException("CharacterSaveStats is null.");
            }

            // A negative gain counts as no gain, and this clamped value is what the result reports
            // as AddedExp.
            addedExp = Mathf.Max(0, addedExp);

            int oldExp = stats.Exp;
            int oldLevel = stats.Level;

            // SafeAdd also treats a negative stored Exp as 0 and saturates at int.MaxValue instead
            // of wrapping.
            int newExp = SafeAdd(oldExp, addedExp);
            int newLevel = oldLevel;
            CharacterStatGrowth totalGrowth = default;

            // At MaxLevel, exp still accumulates, but no level-up or growth is considered.
            if (oldLevel < MaxLevel)
            {
                int candidateLevel = oldLevel + 1;

                // Thresholds are cumulative totals, so newExp is compared directly, without
                // subtracting the previous level's requirement.
                int candidateRequiredExp =
                    settings.GetRequiredTotalExpForLevel(candidateLevel);

                if (newExp >= candidateRequiredExp)
                {
                    newLevel = candidateLevel;

                    totalGrowth = CreateGrowthForLevel(
                        saveData.InstanceID,
                        newLevel,
                        settings);
                    // Rates must be ensured before the adjustment, which reads them from stats and
                    // measures ranges at oldLevel. Rolled Defense and SlotCapacity pass through
                    // the adjustment unchanged.
                    EnsurePotentialRates(stats, characterData, oldLevel, settings);
                    totalGrowth = AdjustGrowthForPotentialRate(
                        stats.HpMax,
                        stats.PhysicalAttack,
                        stats.MagicAttack,
                        stats.Speed,
                        stats,
                        characterData,
                        oldLevel,
                        settings,
                        totalGrowth);
                }
            }

            // Exp is stored whether or not a level was gained.
            stats.SetExp(newExp);

            if (newLevel != oldLevel)
            {
                stats.SetLevel(newLevel);

                // SetStats takes no defense argument, so the Defense part of totalGrowth appears
                // only in the returned result. Reel capacities are passed back as they are.
                stats.SetStats(
                    stats.HpMax + totalGrowth.HpMax,
                    stats.PhysicalAttack + totalGrowth.PhysicalAttack,
                    stats.MagicAttack + totalGrowth.MagicAttack,
                    stats.Speed + totalGrowth.Speed,
                    stats.Reel1SlotCapacity,
                    stats.Reel2SlotCapacity,
                    stats.Reel3SlotCapacity,
                    stats.Reel4SlotCapacity);
            }

            return new CharacterLevelUpResult(
                saveData.InstanceID,
                saveData.CharacterID,
                characterData.Name,
                addedExp,
                oldExp,
                stats.Exp,
                oldLevel,
                stats.Level,
                totalGrowth);
        }

        /// <summary>
        /// Lv2〜targetLevel を順番に処理して、いま保持するステ枠を再現する。
        /// </summary>
        public static void ApplyGrowthThroughLevel(
            OwnedCharacterSaveData saveData,
            int targetLevel,
            CharacterLevelUpSettings settings)
        {
            // Passing null CharacterData skips the potential-rate adjustment, so the raw hashed
            // rolls are added.
            ApplyGrowthThroughLevel(saveData, null, targetLevel, settings);
        }

        /// <summary>
        /// Lv2〜targetLevel (上限 Lv30) の成長を順番に足し、レベルと必要経験値を設定する。
        /// CharacterData がある場合はポテンシャル率を保つように成長幅を調整する。
        /// </summary>
        public static void ApplyGrowthThroughLevel(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            int targetLevel,
            CharacterLevelUpSettings settings)
        {
            // A null Stats is reported as a null saveData.
            if (saveData == null || saveData.Stats == null)
            {
                throw new ArgumentNullException("saveData");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Out-of-range targets are clamped. A target at or below MinLevel adds no growth but
            // still sets the level and its required exp.
            targetLevel = Mathf.Clamp(
                targetLevel,
                MinLevel,
                MaxLevel);

            CharacterSaveStats stats = saveData.Stats;

            CharacterStatGrowth total = default;
            // Rates are ensured with ranges at the level stats held on entry, before SetLevel
            // below changes it.
            if (characterData != null)
            {
                EnsurePotentialRates(
                    stats,
                    characterData,
                    stats.Level,
                    settings);
            }

            // Growth is added on top of whatever stats hold on entry, so calling this twice adds
            // the growth twice. Each step passes stats plus the running total, so the adjustment
            // sees the value reached so far, with level - 1 as the level being left.
            for (int level = MinLevel + 1; level <= targetLevel; level++)
            {
                CharacterStatGrowth growth = CreateGrowthForLevel(
                    saveData.InstanceID,
                    level,
                    settings);
                if (characterData != null)
                {
                    growth = AdjustGrowthForPotentialRate(
                        stats.HpMax + total.HpMax,
                        stats.PhysicalAttack + total.PhysicalAttack,
                        stats.MagicAttack + total.MagicAttack,
                        stats.Speed + total.Speed,
                        stats,
                        characterData,
                        level - 1,
                        settings,
                        growth);
                }

                // Slot capacity stays 0 in the total, matching CreateGrowthForLevel, which never
                // rolls it.
                total = new CharacterStatGrowth(
                    total.HpMax + growth.HpMax,
                    total.PhysicalAttack + growth.PhysicalAttack,
                    total.MagicAttack + growth.MagicAttack,
                    total.Defense + growth.Defense,
                    total.Speed + growth.Speed,
                    0);
            }

            stats.SetStats(
                stats.HpMax + total.HpMax,
                stats.PhysicalAttack + total.PhysicalAttack,
                stats.MagicAttack + total.MagicAttack,
                stats.Speed + total.Speed,
                stats.Reel1SlotCapacity,
                stats.Reel2SlotCapacity,
                stats.Reel3SlotCapacity,
                stats.Reel4SlotCapacity);

            stats.SetLevel(targetLevel);
            // Exp is set to exactly the cumulative requirement for targetLevel, so later
            // AddExperience calls count from that threshold.
            stats.SetExp(settings.GetRequiredTotalExpForLevel(targetLevel));
        }

        /// <summary>
        /// Lv1 → targetLevel (上限 Lv30) までにロールされる成長量の合計を返す。
        /// </summary>
        public static CharacterStatGrowth GetTotalGrowthThroughLevel(
            string instanceID,
            int targetLevel,
            CharacterLevelUpSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            targetLevel = Mathf.Clamp(
                targetLevel,
                MinLevel,
                MaxLevel);

            // Sums the raw hashed rolls without any potential-rate adjustment; a null instanceID
            // hashes as an empty ID.
            CharacterStatGrowth total = default;

            for (int level = MinLevel + 1; level <= targetLevel; level++)
            {
                CharacterStatGrowth growth = CreateGrowthForLevel(
                    instanceID,
                    level,
                    settings);

                total = new CharacterStatGrowth(
                    total.HpMax + growth.HpMax,
                    total.PhysicalAttack + growth.PhysicalAttack,
                    total.MagicAttack + growth.MagicAttack,
                    total.Defense + growth.Defense,
                    total.Speed + growth.Speed,
                    0);
            }

            return total;
        }

        public static CharacterStatRange GetStatusRangeAtLevel(
            CharacterStatRange initialRange,
            CharacterGrowthRange growthRange,
            int level)
        {
            // Counts growth steps above MinLevel after clamping. For example, with MinLevel 1,
            // level 5 gives 4 steps, so an initial 10..14 with growth 2..3 becomes 18..26. Levels
            // at or below MinLevel give 0 steps.
            int growthSteps = Mathf.Max(
                0,
                Mathf.Clamp(
                    level,
                    MinLevel,
                    MaxLevel)
                - MinLevel);

            return new CharacterStatRange(
                initialRange.Min + (growthRange.Min * growthSteps),
                initialRange.Max + (growthRange.Max * growthSteps));
        }

        private static CharacterStatGrowth CreateGrowthForLevel(
            string instanceID,
            int reachedLevel,
            CharacterLevelUpSettings settings)
        {
            // Each stat uses its own salt, 1 to 5, so the stats of one level get independent
            // hashes; slot capacity is always 0.
            return new CharacterStatGrowth(
                EvaluateRange(
                    instanceID,
                    reachedLevel,
                    1,
                    settings.HpGrowth),
                EvaluateRange(
                    instanceID,
                    reachedLevel,
                    2,
                    settings.PhysicalAttackGrowth),
                EvaluateRange(
                    instanceID,
                    reachedLevel,
                    3,
                    settings.MagicAttackGrowth),
                EvaluateRange(
                    instanceID,
                    reachedLevel,
                    4,
                    settings.DefenseGrowth),
                EvaluateRange(
                    instanceID,
                    reachedLevel,
                    5,
                    settings.SpeedGrowth),
                0);
        }

        /// <summary>
        /// For HP, physical, magic and speed, replaces the roll with the gap between the stat's
        /// target at the next level and its current value. Ranges are taken at currentLevel and
        /// widened by one growth step in GetGrowthKeepingFixedRate. Defense and SlotCapacity keep
        /// their rolled values.
        /// </summary>
        private static CharacterStatGrowth AdjustGrowthForPotentialRate(
            int hpMax,
            int physicalAttack,
            int magicAttack,
            int speed,
            CharacterSaveStats stats,
            CharacterData characterData,
            int currentLevel,
            CharacterLevelUpSettings settings,
            CharacterStatGrowth rolledGrowth)
        {
            CharacterStatRange hpRange = GetStatusRangeAtLevel(
                characterData.Hp, settings.HpGrowth, currentLevel);
            CharacterStatRange physicalRange = GetStatusRangeAtLevel(
                characterData.PhysicalAttack, settings.PhysicalAttackGrowth, currentLevel);
            CharacterStatRange magicRange = GetStatusRangeAtLevel(
                characterData.MagicAttack, settings.MagicAttackGrowth, currentLevel);
            CharacterStatRange speedRange = GetStatusRangeAtLevel(
                characterData.Speed, settings.SpeedGrowth, currentLevel);

            return new CharacterStatGrowth(
                GetGrowthKeepingFixedRate(
                    hpMax,
                    hpRange,
                    settings.HpGrowth,
                    stats.HpPotentialRate),
                GetGrowthKeepingFixedRate(
                    physicalAttack,
                    physicalRange,
                    settings.PhysicalAttackGrowth,
                    stats.PhysicalPotentialRate),
                GetGrowthKeepingFixedRate(
                    magicAttack,
                    magicRange,
                    settings.MagicAttackGrowth,
                    stats.MagicPotentialRate),
                rolledGrowth.Defense,
                GetGrowthKeepingFixedRate(
                    speed,
                    speedRange,
                    settings.SpeedGrowth,
                    stats.SpeedPotentialRate),
                rolledGrowth.SlotCapacity);
        }

        private static int GetGrowthKeepingFixedRate(
            int currentValue,
            CharacterStatRange currentRange,
            CharacterGrowthRange growthRange,
            float rate)
        {
            CharacterStatRange nextRange = new CharacterStatRange(
                currentRange.Min + growthRange.Min,
                currentRange.Max + growthRange.Max);

            // If the current value is already above the target, the difference is negative and the
            // CharacterStatGrowth constructor turns it into 0, so stats never drop. For example,
            // if Evaluate gives 25 for this rate and the current value is 22, growth is 3.
            return nextRange.Evaluate(rate) - currentValue;
        }

        private static void EnsurePotentialRates(
            CharacterSaveStats stats,
            CharacterData characterData,
            int level,
            CharacterLevelUpSettings settings)
        {
            // Hands the four ranges at the given level to stats; how already-set rates are treated
            // is decided there.
            stats.EnsurePotentialRates(
                GetStatusRangeAtLevel(
                    characterData.Hp, settings.HpGrowth, level),
                GetStatusRangeAtLevel(
                    characterData.PhysicalAttack, settings.PhysicalAttackGrowth, level),
                GetStatusRangeAtLevel(
                    characterData.MagicAttack, settings.MagicAttackGrowth, level),
                GetStatusRangeAtLevel(
                    characterData.Speed, settings.SpeedGrowth, level));
        }

        private static int EvaluateRange(
            string instanceID,
            int reachedLevel,
            int statusSalt,
            CharacterGrowthRange range)
        {
            int min = range.Min;
            int max = range.Max;

            // A zero-width or inverted range returns Min without hashing.
            if (min >= max)
            {
                return min;
            }

            uint hash = CreateStableHash(
                instanceID,
                reachedLevel,
                statusSalt);

            // Both ends are inclusive. For example, 2..5 gives size 4, and a hash of 4000000003
            // leaves remainder 3, so the growth is 5.
            uint size = (uint)(max - min + 1);

            return min + (int)(hash % size);
        }

        private static uint CreateStableHash(
            string instanceID,
            int reachedLevel,
            int statusSalt)
        {
            unchecked
            {
                // These are the 32-bit FNV-1a constants; unchecked lets the multiply wrap modulo
                // 2^32.
                const uint offsetBasis = 2166136261u;
                const uint prime = 16777619u;

                uint value = offsetBasis;

                // The colons keep inputs apart that would otherwise join into the same text, such
                // as level 1 with salt 23 versus level 12 with salt 3.
                string source = string.Format(
                    "{0}:{1}:{2}",
                    instanceID ?? "",
                    reachedLevel,
                    statusSalt);

                for (int i = 0; i < source.Length; i++)
                {
                    // Each char is XORed as a full 16-bit UTF-16 unit, not split into bytes, so
                    // results differ from byte-wise FNV over UTF-8.
                    value ^= source[i];
                    value *= prime;
                }

                return value;
            }
        }

        private static int SafeAdd(int a, int b)
        {
            // Negatives become 0 and the sum is done in long. For example, int.MaxValue - 5 plus
            // 10 returns int.MaxValue.
            long value =
                (long)Mathf.Max(0, a) +
                (long)Mathf.Max(0, b);

            if (value >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return (int)value;
        }
    }

    /// <summary>
    /// 固有キャラクターへの経験値反映結果。
    /// </summary>
    public sealed class CharacterLevelUpResult
    {
        public string InstanceID { get; }
        public string CharacterID { get; }
        public string CharacterName { get; }

        public int AddedExp { get; }
        public int OldExp { get; }
        public int NewExp { get; }

        public int OldLevel { get; }
        public int NewLevel { get; }
        /// <summary>
        /// AddExperience yields 0 or 1 here, and HasLevelUp is true only when this is positive.
        /// </summary>
        public int LevelIncrease => NewLevel - OldLevel;

        public CharacterStatGrowth TotalGrowth { get; }
        public bool HasLevelUp => LevelIncrease > 0;

        public CharacterLevelUpResult(
            string instanceID,
            string characterID,
            string characterName,
            int addedExp,
            int oldExp,
            int newExp,
            int oldLevel,
            int newLevel,
            CharacterStatGrowth totalGrowth)
        {
            // Null strings become empty, and exp values are floored at 0; levels are stored as
            // given.
            InstanceID = instanceID ?? "";
            CharacterID = characterID ?? "";
            CharacterName = characterName ?? "";

            AddedExp = Math.Max(0, addedExp);
            OldExp = Math.Max(0, oldExp);
            NewExp = Math.Max(0, newExp);

            OldLevel = oldLevel;
            NewLevel = newLevel;
            TotalGrowth = totalGrowth;
        }
    }

    public struct CharacterStatGrowth
    {
        public int HpMax { get; }
        public int PhysicalAttack { get; }
        public int MagicAttack { get; }
        public int Defense { get; }
        public int Speed { get; }

        public int SlotCapacity { get; }

        public CharacterStatGrowth(
            int hpMax,
            int physicalAttack,
            int magicAttack,
            int defense,
            int speed,
            int slotCapacity)
        {
            // Every component is floored at 0, so growth is never negative and default is all
            // zeros.
            HpMax = Math.Max(0, hpMax);
            PhysicalAttack = Math.Max(0, physicalAttack);
            MagicAttack = Math.Max(0, magicAttack);
            Defense = Math.Max(0, defense);
            Speed = Math.Max(0, speed);
            SlotCapacity = Math.Max(0, slotCapacity);
        }

        public CharacterStatGrowth Add(CharacterStatGrowth other)
        {
            // Component-wise sum; the constructor floors each component again.
            return new CharacterStatGrowth(
                HpMax + other.HpMax,
                PhysicalAttack + other.PhysicalAttack,
                MagicAttack + other.MagicAttack,
                Defense + other.Defense,
                Speed + other.Speed,
                SlotCapacity + other.SlotCapacity);
        }
    }
}
