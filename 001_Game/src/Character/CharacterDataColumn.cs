/*
 * Column indexes for one character CSV row: 40 columns numbered 0 to 39, with Max equal to 40.
 * Most stats come as Min and Max pairs in adjacent columns, and each of the four reels has its own
 * slot capacity pair.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクター専用Excel CSVの列番号。
    /// CSVの1行分を列ごとに参照する時に使う。
    /// </summary>
    public enum CharacterDataColumn
    {
        // 列挙子名は変更しない。
        ID = 0,
        Name = 1,
        Description = 2,
        Rarity = 3,
        Element = 4,
        HpMin = 5,
        HpMax = 6,
        PhysicalAttackMin = 7,
        PhysicalAttackMax = 8,
        MagicAttackMin = 9,
        MagicAttackMax = 10,
        DefenseMin = 11,
        DefenseMax = 12,
        SpeedMin = 13,
        SpeedMax = 14,
        Reel1SlotCapacityMin = 15,
        Reel1SlotCapacityMax = 16,
        Reel2SlotCapacityMin = 17,
        Reel2SlotCapacityMax = 18,
        Reel3SlotCapacityMin = 19,
        Reel3SlotCapacityMax = 20,
        Reel4SlotCapacityMin = 21,
        Reel4SlotCapacityMax = 22,
        LearnableSkillIDs = 23,
        InitialSkillIDs = 24,
        SpecialSkillID = 25,
        ExperienceDrop = 26,
        CharacterDropRate = 27,
        EvolutionCharacterID = 28,
        EvolutionLevel = 29,
        DropItemID1 = 30,
        DropItemRate1 = 31,
        DropItemID2 = 32,
        DropItemRate2 = 33,
        BattleYOffset = 34,
        SpecialSkillDiceCost = 35,
        TraitIDs = 36,
        /// <summary>
        /// These three drop rate columns follow the Ume, Take and Matsu names of BattleDifficulty,
        /// in the same order.
        /// </summary>
        CharacterDropRateUme = 37,
        CharacterDropRateTake = 38,
        CharacterDropRateMatsu = 39,
        /// <summary>
        /// Max is one past the last column, so a new column goes before it and Max rises to match.
        /// </summary>
        Max = 40,
    }
}
