/*
 * Mutable, serializable progression record for one character: level, exp, rarity, potential rank,
 * rolled stats, per-reel slot capacities and per-stat potential rates. Setters clamp input to the
 * CharacterStatsConstants limits. They raise LevelChanged, ExpChanged or StatsChanged only when a
 * stored value actually changes, while rarity and potential-rate changes raise no event. Potential
 * rates are stored as integers scaled by 10000, with -1 meaning not yet fixed.
 * EnsurePotentialRates fills them from where each current stat sits in its range, and the float
 * properties convert them back to 0..1.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクターのセーブ用情報
    /// </summary>
    [Serializable]
    public sealed class CharacterSaveStats
    {
        /// <summary>
        /// Starts at 1 for instances made with the parameterless constructor.
        /// </summary>
        [SerializeField]
        private int _level = 1;
        [SerializeField]
        private int _exp;
        [SerializeField]
        private CharacterRarity _charaRarity;
        [SerializeField]
        private CharacterPotentialRank _potentialRank;
        [SerializeField]
        private int _hpMax;
        [SerializeField]
        private int _physicalAttack;
        [SerializeField]
        private int _magicAttack;
        [SerializeField]
        private int _defense;
        [SerializeField]
        private int _speed;
        [SerializeField]
        private int _reel1SlotCapacity;
        [SerializeField]
        private int _reel2SlotCapacity;
        [SerializeField]
        private int _reel3SlotCapacity;
        [SerializeField]
        private int _reel4SlotCapacity;
        /// <summary>
        /// Read only by SlotCapacity, as the fallback when the four reel capacities sum to zero or
        /// less.
        /// </summary>
        [SerializeField]
        private int _slotCapacity;

        /// <summary>
        /// -1 marks a rate that is not fixed yet; fixed rates run from 0 to PotentialRateScale.
        /// </summary>
        [SerializeField]
        private int _hpPotentialRate = -1;
        [SerializeField]
        private int _physicalPotentialRate = -1;
        [SerializeField]
        private int _magicPotentialRate = -1;
        [SerializeField]
        private int _speedPotentialRate = -1;

        /// <summary>
        /// Fixed-point scale for the potential rates, so a stored 2500 reads as 0.25.
        /// </summary>
        private const int PotentialRateScale = 10000;

        /// <summary>
        /// LevelChanged and ExpChanged pass the old value and then the new value, and fire only
        /// when the clamped result differs. StatsChanged carries no data and fires only from
        /// SetStats.
        /// </summary>
        public event Action<int, int> LevelChanged;
        public event Action<int, int> ExpChanged;
        public event Action StatsChanged;

        public int Level => _level;
        public int Exp => _exp;
        public CharacterRarity CharaRarity => _charaRarity;
        public CharacterPotentialRank PotentialRank => _potentialRank;
        public int HpMax => _hpMax;
        public int PhysicalAttack => _physicalAttack;
        public int MagicAttack => _magicAttack;
        public int Defense => _defense;
        public int Speed => _speed;
        /// <summary>
        /// An unfixed -1 rate reads as 0, because ToPotentialRate clamps to 0..10000.
        /// </summary>
        public float HpPotentialRate => ToPotentialRate(_hpPotentialRate);
        public float PhysicalPotentialRate => ToPotentialRate(_physicalPotentialRate);
        public float MagicPotentialRate => ToPotentialRate(_magicPotentialRate);
        public float SpeedPotentialRate => ToPotentialRate(_speedPotentialRate);
        /// <summary>
        /// True only when all four rates are set; a single -1 makes EnsurePotentialRates recompute
        /// all four.
        /// </summary>
        public bool HasFixedPotentialRates =>
            _hpPotentialRate >= 0 &&
            _physicalPotentialRate >= 0 &&
            _magicPotentialRate >= 0 &&
            _speedPotentialRate >= 0;
        public int Reel1SlotCapacity => _reel1SlotCapacity;
        public int Reel2SlotCapacity => _reel2SlotCapacity;
        public int Reel3SlotCapacity => _reel3SlotCapacity;
        public int Reel4SlotCapacity => _reel4SlotCapacity;
        public int SlotCapacity
        {
            get
            {
                // Example: reels 6, 6, 0, 0 give 12. The stored _slotCapacity total applies only
                // when this sum is zero or less.
                int total = _reel1SlotCapacity + _reel2SlotCapacity + _reel3SlotCapacity + _reel4SlotCapacity;
                return total > 0 ? total : _slotCapacity;
            }
        }

        /// <summary>
        /// Zero-based: 0 is reel 1 and 3 is reel 4; any other index throws.
        /// </summary>
        public int GetReelCapacity(int reelIndex)
        {
            return reelIndex switch
            {
                0 => _reel1SlotCapacity,
                1 => _reel2SlotCapacity,
                2 => _reel3SlotCapacity,
                3 => _reel4SlotCapacity,
                _ => throw new ArgumentOutOfRangeException(nameof(reelIndex), $"Reel index must be 0-3. Got: {reelIndex}")
            };
        }

        /// <summary>
        /// Leaves level 1, exp 0, zero stats, default rarity and rank, and all potential rates at
        /// -1.
        /// </summary>
        public CharacterSaveStats() { }

        /// <summary>
        /// Values go through SetLevel, SetExp and SetStats so that they are clamped. No handler can
        /// be subscribed yet, so the events those setters raise reach nobody. Potential rates stay
        /// at -1 until EnsurePotentialRates or SetPotentialRateToMaximum is called.
        /// </summary>
        public CharacterSaveStats(int level, int exp, CharacterPotentialRank potentialRank, CharacterRarity charaRarity, int hpMax, int physicalAttack, int magicAttack, int speed, int reel1SlotCapacity, int reel2SlotCapacity, int reel3SlotCapacity, int reel4SlotCapacity)
        {
            SetLevel(level);
            SetExp(exp);
            _potentialRank = potentialRank;
            _charaRarity = charaRarity;
            SetStats(hpMax, physicalAttack, magicAttack, speed, reel1SlotCapacity, reel2SlotCapacity, reel3SlotCapacity, reel4SlotCapacity);
        }

        /// <summary>
        /// Stores the rarity without clamping and without raising any event.
        /// </summary>
        public void SetCharaRarity(CharacterRarity characterRarity)
        {
            if (_charaRarity == characterRarity) return;
            _charaRarity = characterRarity;
        }

        /// <summary>キャラレアリティを+1進化させる。永続保存データ上のレアリティを更新する。</summary>
        public void AddCharaRarity()
        {
            SetCharaRarity((CharacterRarity)((int)_charaRarity + 1));
        }

        public void SetLevel(int level)
        {
            int beforeLevel = _level;
            // Clamped to LevelMin..LevelMax, so an AddLevel past the cap stops at LevelMax, and a
            // further call raises no event.
            _level = Mathf.Clamp(level, CharacterStatsConstants.LevelMin, CharacterStatsConstants.LevelMax);
            if (beforeLevel == _level) return;
            LevelChanged?.Invoke(beforeLevel, _level);
        }

        public void AddLevel(int value)
        {
            // A negative value lowers the level; SetLevel clamps the result.
            SetLevel(_level + value);
        }

        public void SetExp(int exp)
        {
            int beforeExp = _exp;
            // Exp has a floor of 0 and no cap. An AddExp that subtracts more than the current exp
            // leaves 0.
            _exp = Mathf.Max(0, exp);
            if (beforeExp == _exp) return;
            ExpChanged?.Invoke(beforeExp, _exp);
        }

        public void AddExp(int value)
        {
            SetExp(_exp + value);
        }

        /// <summary>
        /// Call this after the stats are set, because the rates are read from the current stat
        /// values. It does nothing if all four rates are fixed. Otherwise it recomputes all four,
        /// which also replaces any single rate that SetPotentialRateToMaximum had already set.
        /// </summary>
        public void EnsurePotentialRates(CharacterStatRange hpRange, CharacterStatRange physicalRange, CharacterStatRange magicRange, CharacterStatRange speedRange)
        {
            if (HasFixedPotentialRates)
            {
                return;
            }

            _hpPotentialRate = CalculatePotentialRate(_hpMax, hpRange);
            _physicalPotentialRate = CalculatePotentialRate(_physicalAttack, physicalRange);
            _magicPotentialRate = CalculatePotentialRate(_magicAttack, magicRange);
            _speedPotentialRate = CalculatePotentialRate(_speed, speedRange);
        }

        /// <summary>
        /// statusIndex 0, 1, 2 and 3 select HP, physical attack, magic attack and speed; any other
        /// value is ignored. The call changes only the stored rate, not the stat, and raises no
        /// event.
        /// </summary>
        public void SetPotentialRateToMaximum(int statusIndex)
        {
            switch (statusIndex)
            {
                case 0:
                    _hpPotentialRate = PotentialRateScale;
                    break;
                case 1:
                    _physicalPotentialRate = PotentialRateScale;
                    break;
                case 2:
                    _magicPotentialRate = PotentialRateScale;
                    break;
                case 3:
                    _speedPotentialRate = PotentialRateScale;
                    break;
            }
        }

        /// <summary>
        /// Changes only the stats and reel capacities passed in; level, exp, rarity and potential
        /// rates are left as they are.
        /// </summary>
        public void SetStats(int hpMax, int physicalAttack, int magicAttack, int speed, int reel1SlotCapacity, int reel2SlotCapacity, int reel3SlotCapacity, int reel4SlotCapacity)
        {
            int beforeHpMax = _hpMax;
            int beforePhysicalAttack = _physicalAttack;
            int beforeMagicAttack = _magicAttack;
            int beforeSpeed = _speed;
            int beforeReel1 = _reel1SlotCapacity;
            int beforeReel2 = _reel2SlotCapacity;
            int beforeReel3 = _reel3SlotCapacity;
            int beforeReel4 = _reel4SlotCapacity;

            // HP has its own HpMin..HpMax limits. Attack and speed share StatusMin..StatusMax
            // through ClampStatus, and each reel uses SlotCapacityMin..SlotCapacityMax.
            _hpMax = Mathf.Clamp(hpMax, CharacterStatsConstants.HpMin, CharacterStatsConstants.HpMax);
            _physicalAttack = ClampStatus(physicalAttack);
            _magicAttack = ClampStatus(magicAttack);
            _speed = ClampStatus(speed);
            _reel1SlotCapacity = Mathf.Clamp(reel1SlotCapacity, CharacterStatsConstants.SlotCapacityMin, CharacterStatsConstants.SlotCapacityMax);
            _reel2SlotCapacity = Mathf.Clamp(reel2SlotCapacity, CharacterStatsConstants.SlotCapacityMin, CharacterStatsConstants.SlotCapacityMax);
            _reel3SlotCapacity = Mathf.Clamp(reel3SlotCapacity, CharacterStatsConstants.SlotCapacityMin, CharacterStatsConstants.SlotCapacityMax);
            _reel4SlotCapacity = Mathf.Clamp(reel4SlotCapacity, CharacterStatsConstants.SlotCapacityMin, CharacterStatsConstants.SlotCapacityMax);

            // The check compares clamped values, so an out-of-range input that clamps to the
            // current value raises no event. One StatsChanged covers any number of changed fields.
            if (
                beforeHpMax == _hpMax &&
                beforePhysicalAttack == _physicalAttack &&
                beforeMagicAttack == _magicAttack &&
                beforeSpeed == _speed &&
                beforeReel1 == _reel1SlotCapacity &&
                beforeReel2 == _reel2SlotCapacity &&
                beforeReel3 == _reel3SlotCapacity &&
                beforeReel4 == _reel4SlotCapacity)
            {
                return;
            }

            StatsChanged?.Invoke();
        }

        private static int ClampStatus(int value)
        {
            return Mathf.Clamp(value, CharacterStatsConstants.StatusMin, CharacterStatsConstants.StatusMax);
        }

        /// <summary>
        /// Returns where value sits in the range, on the 0..10000 scale. Example: with range
        /// 100..200, a value of 150 gives 5000. Out-of-range values are clamped first, so 250 gives
        /// 10000. A zero-width range (Max &lt;= Min) counts as full potential.
        /// </summary>
        private static int CalculatePotentialRate(int value, CharacterStatRange range)
        {
            if (range.Max <= range.Min)
            {
                return PotentialRateScale;
            }

            int clampedValue = Mathf.Clamp(value, range.Min, range.Max);
            float rate = Mathf.InverseLerp(range.Min, range.Max, clampedValue);
            return Mathf.Clamp(Mathf.RoundToInt(rate * PotentialRateScale), 0, PotentialRateScale);
        }

        private static float ToPotentialRate(int storedRate)
        {
            // The clamp makes the -1 marker read as 0 and any value above the scale read as 1.
            int clampedRate = Mathf.Clamp(storedRate, 0, PotentialRateScale);
            return clampedRate / (float)PotentialRateScale;
        }
    }
}
