/*
 * Immutable set of combat stats and per-reel slot counts. Two helpers turn a reel index into that
 * reel's slot count, and a flat slot index into its reel index, on the assumption that each reel
 * holds SlotsPerReel slots.
 */
using System;

namespace Game.Character
{
    /// <summary>
    /// キャラクターのステータス情報
    /// </summary>
    [Serializable]
    public sealed class CharacterStats
    {
        public const int ReelCount = 4;
        public const int SlotsPerReel = 6;

        public int HpMax { get; }
        public int PhysicalAttack { get; }
        public int MagicAttack { get; }
        public int Defense { get; }
        public int Speed { get; }
        
        // Reel別スロット割り当て
        public int Reel1SlotCapacity { get; }
        public int Reel2SlotCapacity { get; }
        public int Reel3SlotCapacity { get; }
        public int Reel4SlotCapacity { get; }
        
        // 後方互換性のため、合計スロット数も提供
        public int SlotCapacity => Reel1SlotCapacity + Reel2SlotCapacity + Reel3SlotCapacity + Reel4SlotCapacity;

        /// <summary>
        /// Values are stored exactly as given, with no clamping.
        /// </summary>
        public CharacterStats(int hpMax, int physicalAttack, int magicAttack, int defense, int speed, int reel1SlotCapacity, int reel2SlotCapacity, int reel3SlotCapacity, int reel4SlotCapacity)
        {
            HpMax = hpMax;
            PhysicalAttack = physicalAttack;
            MagicAttack = magicAttack;
            Defense = defense;
            Speed = speed;
            Reel1SlotCapacity = reel1SlotCapacity;
            Reel2SlotCapacity = reel2SlotCapacity;
            Reel3SlotCapacity = reel3SlotCapacity;
            Reel4SlotCapacity = reel4SlotCapacity;
        }
        
        /// <summary>
        /// リール別のスロット数を取得
        /// </summary>
        public int GetReelCapacity(int reelIndex)
        {
            return reelIndex switch
            {
                0 => Reel1SlotCapacity,
                1 => Reel2SlotCapacity,
                2 => Reel3SlotCapacity,
                3 => Reel4SlotCapacity,
                _ => throw new ArgumentOutOfRangeException(nameof(reelIndex), $"Reel index must be 0-{ReelCount - 1}. Got: {reelIndex}")
            };
        }
        
        /// <summary>
        /// スロットインデックスからリールインデックスを計算
        /// </summary>
        public static int GetReelIndexForSlot(int slotIndex)
        {
            // Integer division maps slots 0..5 to reel 0 and 6..11 to reel 1. It uses the fixed
            // SlotsPerReel, not the per-reel capacities, and does not check the range, so slot 24
            // returns 4 and slots -1..-5 return 0.
            return slotIndex / SlotsPerReel;
        }
    }
}
