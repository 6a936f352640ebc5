/*
 * Holds level-up settings tuned in the Inspector: a base experience value and a growth range for
 * each stat, read through properties. GetRequiredTotalExpForLevel turns the base into a
 * triangular-number total for any level.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 必要経験値と、1レベルごとの能力上昇範囲。
    /// </summary>
    [Serializable]
    public sealed class CharacterLevelUpSettings
    {
        [Tooltip("Lv2 に必要な累計経験値。Lv n には この値 × (n-1) × n / 2 が必要。")]
        [SerializeField]
        private int _baseRequiredExp = 10;
        [SerializeField]
        private CharacterGrowthRange _hpGrowth = new CharacterGrowthRange(3, 6);
        [SerializeField]
        private CharacterGrowthRange _physicalAttackGrowth = new CharacterGrowthRange(1, 3);
        [SerializeField]
        private CharacterGrowthRange _magicAttackGrowth = new CharacterGrowthRange(1, 3);
        [SerializeField]
        private CharacterGrowthRange _defenseGrowth = new CharacterGrowthRange(1, 2);
        [SerializeField]
        private CharacterGrowthRange _speedGrowth = new CharacterGrowthRange(1, 2);

        public CharacterGrowthRange HpGrowth => _hpGrowth;
        public CharacterGrowthRange PhysicalAttackGrowth => _physicalAttackGrowth;
        public CharacterGrowthRange MagicAttackGrowth => _magicAttackGrowth;
        public CharacterGrowthRange DefenseGrowth => _defenseGrowth;
        public CharacterGrowthRange SpeedGrowth => _speedGrowth;

        /// <summary>
        /// Total experience a character needs to be at the level; Lv1 needs 0.
        /// </summary>
        public int GetRequiredTotalExpForLevel(int level)
        {
            // The level is clamped to the allowed range first, so a level outside it costs the
            // same as the nearest bound.
            int steps = Mathf.Clamp(level, CharacterStatsConstants.LevelMin, CharacterStatsConstants.LevelMax) - 1;
            // steps × (steps + 1) is always even, so the division is exact. With the default base
            // of 10, Lv2 needs 10, Lv3 needs 10×2×3/2 = 30 and Lv5 needs 10×4×5/2 = 100.
            return _baseRequiredExp * steps * (steps + 1) / 2;
        }
    }
}
