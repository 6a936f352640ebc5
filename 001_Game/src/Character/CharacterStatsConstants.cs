/*
 * Min and Max constant pairs bound the level, HP, stats, slot capacity, dice count and dice
 * modifier. They are const, so each value is compiled into the code that uses it.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// <para>キャラクターステータスの範囲定数。</para>
    /// <para>レベル・HP・ステータス・スロット数・ダイス個数・ダイス修正値の上下限を定める。</para>
    /// </summary>
    public static class CharacterStatsConstants
    {
        public const int LevelMin = 1;
        public const int LevelMax = 30;

        /// <summary>
        /// HpMin is 1 while StatusMin is 0, so the HP range starts above zero.
        /// </summary>
        public const int HpMin = 1;
        public const int HpMax = 999;

        public const int StatusMin = 0;
        public const int StatusMax = 999;

        public const int SlotCapacityMin = 0;
        public const int SlotCapacityMax = 100;

        /// <summary>
        /// The default of 1 lies inside the 0 to 99 dice count range.
        /// </summary>
        public const int DefaultDiceCount = 1;
        public const int DiceCountMin = 0;
        public const int DiceCountMax = 99;

        public const int DiceModifierMin = 0;
        public const int DiceModifierMax = 4;
    }
}
