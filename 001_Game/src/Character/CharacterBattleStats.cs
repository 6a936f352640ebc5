/*
 * Tracks one character's in-battle numbers: current and maximum HP, four combat stats, slot
 * capacity, the effective dice count and several temporary multipliers and percent modifiers.
 * Reset loads everything from saved stats and clears every modifier. CopyFormFrom overwrites the
 * fields from another instance, so existing event subscribers stay attached to this object. Each
 * mutator records the old value, writes a clamped new value, then calls a Notify helper that
 * raises an event only when the value really changed. HpChanged reports old, new and maximum HP,
 * and DiceCountChanged reports the old and new effective dice count and is followed by
 * StatsChanged.
 */
using System;
using UnityEngine;
namespace Game.Character
{
    [Serializable]
    public sealed class CharacterBattleStats
    {

        [SerializeField]
        private CharacterRarity _charaRarity;
        // HP
        [SerializeField]
        private int _hp;
        [SerializeField]
        private int _hpMax;

        //ステータス
        [SerializeField]
        private int _physicalAttack;
        [SerializeField]
        private int _magicAttack;
        [SerializeField]
        private int _defense;
        [SerializeField]
        private int _speed;
        //スロット
        [SerializeField]
        private int _slotCapacity;

        //リール
        [SerializeField]
        private int _baseDiceCount = CharacterStatsConstants.DefaultDiceCount;
        [SerializeField]
        private int _diceModifier;
        /// <summary>
        /// When set, DiceCount ignores both base and modifier and returns the rarity's integer
        /// value plus one, clamped.
        /// </summary>
        [SerializeField]
        private bool _isDiceLockedToRarityMaximum;

        /// <summary>
        /// One-shot multiplier; MultiplyNextAttackRate stacks onto it and ConsumeNextAttackRate
        /// hands it out and puts it back to 1.
        /// </summary>
        [SerializeField]
        private float _nextAttackRate = 1f;

        [SerializeField]
        private float _nextHealRate = 1f;

        /// <summary>
        /// Stacks like the next-attack rate but is cleared only by ResetTurnAttackRate or Reset.
        /// </summary>
        [SerializeField]
        private float _turnAttackRate = 1f;

        /// <summary>
        /// Percent added on top of 100%; BattleAttackRate turns 20 into 1.2.
        /// </summary>
        [SerializeField]
        private int _battleAttackBonusPercent;

        [SerializeField]
        private int _battleSpeedPenaltyPercent;

        /// <summary>
        /// Speed snapshot taken at the first speed penalty; every later penalty is a percentage of
        /// this snapshot, not of the already lowered speed.
        /// </summary>
        [SerializeField]
        private int _battleSpeedPenaltyBase;

        /// <summary>
        /// Raised only when the HP value actually differs from before the call.
        /// </summary>
        public event Action<CharacterHpChangeInfo> HpChanged;

        /// <summary>
        /// Arguments are the old and the new effective dice count, as read from DiceCount.
        /// </summary>
        public event Action<int, int> DiceCountChanged;

        public event Action StatsChanged;

        public CharacterRarity CharaRarity => _charaRarity;
        public int Hp => _hp;
        public int HpMax => _hpMax;

        public int PhysicalAttack => _physicalAttack;
        public int MagicAttack => _magicAttack;
        public int Defense => _defense;
        public int Speed => _speed;
        public int SlotCapacity => _slotCapacity;

        public int BaseDiceCount => _baseDiceCount;
        public int DiceModifier => _diceModifier;
        /// <summary>
        /// Every dice-changing method compares this derived value before and after, so a change to
        /// base or modifier while locked raises no event.
        /// </summary>
        public int DiceCount => _isDiceLockedToRarityMaximum
                ? GetRarityMaximumDiceCount()
                : GetModifiedDiceCount(_baseDiceCount);

        public bool IsDiceLockedToRarityMaximum => _isDiceLockedToRarityMaximum;

        public float NextAttackRate => _nextAttackRate;

        public float NextHealRate => _nextHealRate;

        public float TurnAttackRate => _turnAttackRate;
        public int BattleAttackBonusPercent => _battleAttackBonusPercent;

        public float BattleAttackRate => 1f + (_battleAttackBonusPercent / 100f);

        public int BattleSpeedPenaltyPercent => _battleSpeedPenaltyPercent;

        public bool IsDead => _hp <= 0;
        public bool IsFullHp => _hp >= _hpMax;
        /// <summary>
        /// Returns 0 when HpMax is 0 instead of dividing by zero.
        /// </summary>
        public float HpRate => _hpMax > 0
                ? Mathf.Clamp01((float)_hp / _hpMax)
                : 0f;

        public CharacterBattleStats()
        {
        }

        public CharacterBattleStats(CharacterSaveStats saveStats)
        {
            Reset(saveStats);
        }

        // =========================
        // 初期化・クローン
        // =========================

        public void Reset(CharacterSaveStats saveStats)
        {
            if (saveStats == null)
                throw new ArgumentNullException(nameof(saveStats));

            int oldHp = _hp;
            // Captured before any field is overwritten so the notification compares against the
            // previous effective count.
            int oldDiceCount = DiceCount;

            _hpMax = saveStats.HpMax;
            // Reset always starts the character at full HP.
            _hp = _hpMax;

            _charaRarity = saveStats.CharaRarity;

            _physicalAttack = saveStats.PhysicalAttack;
            _magicAttack = saveStats.MagicAttack;
            _defense = saveStats.Defense;
            _speed = saveStats.Speed;
            _slotCapacity = saveStats.SlotCapacity;

            _baseDiceCount = CharacterStatsConstants.DefaultDiceCount;
            _diceModifier = 0;
            _isDiceLockedToRarityMaximum = false;

            _nextAttackRate = 1f;
            _nextHealRate = 1f;
            _turnAttackRate = 1f;
            _battleAttackBonusPercent = 0;
            _battleSpeedPenaltyPercent = 0;
            _battleSpeedPenaltyBase = 0;

            // Events fire only after every field is written, so listeners read a consistent state;
            // StatsChanged fires even if nothing changed.
            NotifyHpChanged(CharacterHpChangeType.Reset, oldHp);
            NotifyDiceCountChanged(oldDiceCount);
            StatsChanged?.Invoke();
        }

        // 既存オブジェクト参照を保ったまま、中身だけ置き換える
        public void CopyFormFrom(CharacterBattleStats source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // The previous count is read before the lock flag, modifier and base are replaced,
            // because all three feed DiceCount.
            int oldDiceCount = DiceCount;

            _charaRarity = source._charaRarity;

            _hpMax = source._hpMax;
            // HP is set to 0 here and no HpChanged is raised; only the dice and stats events fire.
            _hp = 0;

            _physicalAttack = source._physicalAttack;
            _magicAttack = source._magicAttack;
            _defense = source._defense;
            _speed = source._speed;
            _slotCapacity = source._slotCapacity;

            _baseDiceCount = source._baseDiceCount;
            _diceModifier = source._diceModifier;
            _isDiceLockedToRarityMaximum = source._isDiceLockedToRarityMaximum;

            _nextAttackRate = source._nextAttackRate;
            _nextHealRate = source._nextHealRate;
            _turnAttackRate = source._turnAttackRate;
            _battleAttackBonusPercent = source._battleAttackBonusPercent;
            _battleSpeedPenaltyPercent = source._battleSpeedPenaltyPercent;
            _battleSpeedPenaltyBase = source._battleSpeedPenaltyBase;

            NotifyDiceCountChanged(oldDiceCount);
            StatsChanged?.Invoke();
        }

        // =========================
        // 戦闘用計算 - HP 変更ロジック
        // =========================

        public int GetAttack(AttackType attackType)
        {
            switch (attackType)
            {
                case AttackType.Physical:
                    return _physicalAttack;
                case AttackType.Magic:
                    return _magicAttack;
                default:
                    // An unlisted attack type logs a warning and contributes 0 attack rather than
                    // throwing.
                    Debug.LogWarning($"Unknown {nameof(AttackType)}: {attackType}");
                    return 0;
            }
        }

        public int TakeDamage(int value)
        {
            // Negative damage becomes 0, so this method can never raise HP.
            value = Mathf.Max(0, value);

            int oldHp = _hp;
            _hp = Mathf.Max(0, _hp - value);
            NotifyHpChanged(CharacterHpChangeType.Damage, oldHp);


            // Returns the HP actually lost: with 30 HP and 50 damage, HP becomes 0 and 30 is
            // returned.
            return oldHp - _hp;
        }

        public int Heal(int value)
        {
            // Negative healing becomes 0, so this method can never lower HP.
            value = Mathf.Max(0, value);

            int oldHp = _hp;
            _hp = Mathf.Min(_hpMax, _hp + value);
            NotifyHpChanged(CharacterHpChangeType.Heal, oldHp);

            // Returns the HP actually gained: at 90/100, healing 25 gives 100 and returns 10.
            return _hp - oldHp;
        }

        public int Revive(int hp)
        {
            // 戦闘不能でなければ蘇生しない。
            if (!IsDead)
                return 0;

            int oldHp = _hp;
            // Revived HP is at least 1 so the character is no longer dead, and at most HpMax.
            _hp = Mathf.Clamp(hp, 1, _hpMax);
            NotifyHpChanged(CharacterHpChangeType.Revive, oldHp);

            // Returns the resulting HP, not the amount restored, and 0 when the character was
            // alive.
            return _hp;
        }

        public int ReviveByRate(float hpRate)
        {
            hpRate = Mathf.Max(0f, hpRate);

            // With HpMax 120 and rate 0.25 this gives 30; a rate of 0 rounds to 0 and is raised to
            // 1 below.
            int reviveHp = Mathf.RoundToInt(_hpMax * hpRate);
            return Revive(Mathf.Max(1, reviveHp));
        }

        public void FullHeal()
        {
            int oldHp = _hp;
            // No IsDead check, so this also brings a dead character back to full HP.
            _hp = _hpMax;
            NotifyHpChanged(CharacterHpChangeType.FullHeal, oldHp);
        }

        public void AddPhysicalAttack(int value)
        {
            int oldValue = _physicalAttack;
            // The value may be negative; ClampStatus keeps the result inside StatusMin..StatusMax.
            _physicalAttack = ClampStatus(_physicalAttack + value);
            NotifyStatsChanged(oldValue, _physicalAttack);
        }

        public void AddMagicAttack(int value)
        {
            int oldValue = _magicAttack;
            _magicAttack = ClampStatus(_magicAttack + value);
            NotifyStatsChanged(oldValue, _magicAttack);
        }

        public void AddDefense(int value)
        {
            int oldValue = _defense;
            _defense = ClampStatus(_defense + value);
            NotifyStatsChanged(oldValue, _defense);
        }

        public void AddSpeed(int value)
        {
            int oldValue = _speed;
            _speed = ClampStatus(_speed + value);
            NotifyStatsChanged(oldValue, _speed);
        }

        public void MultiplyAttack(float multiplier)
        {
            int oldPhysicalAttack = _physicalAttack;
            int oldMagicAttack = _magicAttack;

            _physicalAttack = MultiplyStatus(_physicalAttack, multiplier);
            _magicAttack = MultiplyStatus(_magicAttack, multiplier);

            // Both attack stats are updated first, so one StatsChanged covers either or both
            // changing.
            if (oldPhysicalAttack != _physicalAttack
                || oldMagicAttack != _magicAttack)
            {
                StatsChanged?.Invoke();
            }
        }

        public void MultiplySpeed(float multiplier)
        {
            int oldValue = _speed;

            _speed = MultiplyStatus(_speed, multiplier);
            NotifyStatsChanged(oldValue, _speed);
        }

        /// <summary>
        /// After locking, AddDiceModifier and ResetDiceModifier do nothing. Only Reset, or
        /// CopyFormFrom from an unlocked source, clears the lock.
        /// </summary>
        public void LockDiceToRarityMaximum()
        {
            int oldDiceCount = DiceCount;

            _isDiceLockedToRarityMaximum = true;
            NotifyDiceCountChanged(oldDiceCount);
        }

        public void SetBaseDiceCount(int value)
        {
            int oldDiceCount = DiceCount;

            // The base is clamped on its own; the modifier is added and clamped again in
            // DiceCount.
            _baseDiceCount = Mathf.Clamp(value, CharacterStatsConstants.DiceCountMin, CharacterStatsConstants.DiceCountMax);

            NotifyDiceCountChanged(oldDiceCount);
        }

        public void AddDiceModifier(int value)
        {
            if (_isDiceLockedToRarityMaximum)
            {
                return;
            }

            int oldDiceCount = DiceCount;
            // The rarity's integer value, capped at 99, limits the modifier, which is held in
            // 0..maxModifier: with rarity value 2 and modifier 1, adding 5 gives 2, and adding -4
            // gives 0.
            int maxModifier = Mathf.Min(99, (int)_charaRarity);

            _diceModifier = Mathf.Clamp(_diceModifier + value, 0, maxModifier);

            NotifyDiceCountChanged(oldDiceCount);
        }

        public void ResetDiceModifier()
        {
            if (_isDiceLockedToRarityMaximum)
            {
                return;
            }

            int oldDiceCount = DiceCount;

            _diceModifier = 0;

            NotifyDiceCountChanged(oldDiceCount);
        }

        private int GetRarityMaximumDiceCount()
        {
            // Rarity value plus one, so rarity value 3 locks the count at 4 when the constants
            // allow it.
            return Mathf.Clamp((int)_charaRarity + 1, CharacterStatsConstants.DiceCountMin, CharacterStatsConstants.DiceCountMax);
        }

        public int GetModifiedDiceCount(int baseDiceCount)
        {
            // Public so callers can preview the count for another base with the current modifier.
            return Mathf.Clamp(baseDiceCount + _diceModifier, CharacterStatsConstants.DiceCountMin, CharacterStatsConstants.DiceCountMax);
        }

        public void MultiplyNextAttackRate(float rate)
        {
            // Negative rates become 0; multiplying stacks, so two 1.5 buffs give 2.25, and a 0
            // rate keeps this at 0 until consumed.
            _nextAttackRate *= Mathf.Max(0f, rate);
            StatsChanged?.Invoke();
        }

        public void MultiplyNextHealRate(float rate)
        {
            _nextHealRate *= Mathf.Max(0f, rate);
            StatsChanged?.Invoke();
        }

        public void MultiplyTurnAttackRate(float rate)
        {
            _turnAttackRate *= Mathf.Max(0f, rate);
            StatsChanged?.Invoke();
        }

        public void ResetTurnAttackRate()
        {
            // No event when the rate is already 1.
            if (Mathf.Approximately(_turnAttackRate, 1f))
            {
                return;
            }

            _turnAttackRate = 1f;
            StatsChanged?.Invoke();
        }

        /// <summary>
        /// 戦闘中のみ有効な攻撃力上昇。
        /// 現在の倍率から bonusPercent 分だけ加算する。
        /// 例: 現在 100% で 20 を加算すると 120%。
        /// </summary>
        public int AddBattleAttackBonusPercent(int bonusPercent, int maxBonusPercent)
        {
            // The new maximum also applies to the existing bonus, so with 30% held, adding 10
            // under a cap of 20 lowers it to 20.
            bonusPercent = Mathf.Max(0, bonusPercent);
            maxBonusPercent = Mathf.Max(0, maxBonusPercent);

            int oldValue = _battleAttackBonusPercent;

            _battleAttackBonusPercent = Mathf.Clamp(
                oldValue + bonusPercent,
                0,
                maxBonusPercent);

            if (oldValue != _battleAttackBonusPercent)
            {
                StatsChanged?.Invoke();
            }

            // Returns the applied change, which is negative in the capped case above and 0 when
            // nothing changed.
            return _battleAttackBonusPercent - oldValue;
        }

        /// <summary>
        /// 戦闘中のみ有効な素早さ低下。
        /// 低下率の合計は maxPenaltyPercent（0～100）で頭打ちになる。
        /// </summary>
        public int AddBattleSpeedPenaltyPercent(
            int penaltyPercent,
            int maxPenaltyPercent)
        {
            penaltyPercent = Mathf.Max(0, penaltyPercent);
            maxPenaltyPercent = Mathf.Clamp(maxPenaltyPercent, 0, 100);

            // Zero penalty or zero cap exits before the speed snapshot is taken.
            if (penaltyPercent <= 0 || maxPenaltyPercent <= 0)
            {
                return 0;
            }

            // If speed is 0 the snapshot stays 0 and is taken again on the next penalty.
            if (_battleSpeedPenaltyBase <= 0)
            {
                _battleSpeedPenaltyBase = Mathf.Max(0, _speed);
            }

            int oldPercent = _battleSpeedPenaltyPercent;

            int newPercent = Mathf.Clamp(
                oldPercent + penaltyPercent,
                0,
                maxPenaltyPercent);

            if (newPercent == oldPercent)
            {
                return 0;
            }

            // The step is the difference of two rounded totals, so rounding does not build up:
            // base 33 at 10% gives 3, then 20% gives 7, a step of 4, matching 33 × 20% rounded.
            int oldPenalty = Mathf.RoundToInt(
                _battleSpeedPenaltyBase * oldPercent / 100f);

            int newPenalty = Mathf.RoundToInt(
                _battleSpeedPenaltyBase * newPercent / 100f);

            int actualPenalty = Mathf.Max(0, newPenalty - oldPenalty);

            // The percent is stored even when rounding makes the speed step 0.
            _battleSpeedPenaltyPercent = newPercent;

            if (actualPenalty > 0)
            {
                int oldSpeed = _speed;
                _speed = ClampStatus(_speed - actualPenalty);
                NotifyStatsChanged(oldSpeed, _speed);
            }
            else
            {
                StatsChanged?.Invoke();
            }

            // Returns the percent change, not the speed lost.
            return newPercent - oldPercent;
        }
        public float ConsumeNextAttackRate()
        {
            float value = _nextAttackRate;
            // Reading consumes the multiplier, so it applies to exactly one attack per call.
            _nextAttackRate = 1f;

            StatsChanged?.Invoke();
            return value;
        }

        public float ConsumeNextHealRate()
        {
            float value = _nextHealRate;
            _nextHealRate = 1f;

            StatsChanged?.Invoke();
            return value;
        }
        // =========================
        // 通知
        // =========================
        private void NotifyHpChanged(
            CharacterHpChangeType changeType,
            int oldHp)
        {
            // Calls that leave HP unchanged, such as damage at 0 HP, raise nothing.
            if (oldHp == _hp)
            {
                return;
            }

            HpChanged?.Invoke(new CharacterHpChangeInfo(
                changeType,
                oldHp,
                _hp,
                _hpMax));
        }

        private void NotifyDiceCountChanged(int oldDiceCount)
        {
            int newDiceCount = DiceCount;

            if (oldDiceCount == newDiceCount)
            {
                return;
            }

            // DiceCountChanged is raised before StatsChanged.
            DiceCountChanged?.Invoke(oldDiceCount, newDiceCount);
            StatsChanged?.Invoke();
        }
        private void NotifyStatsChanged(int oldValue, int newValue)
        {
            if (oldValue == newValue)
            {
                return;
            }

            StatsChanged?.Invoke();
        }
        // =========================
        // 補助
        // =========================

        /// <summary>
        /// 倍率バフ用。
        /// 増加する場合は、減少しない保証として最低 +1される。
        /// 値が消えている場合は復活させず 0 のままとする。
        /// </summary>
        private static int MultiplyStatus(int value, float multiplier)
        {
            multiplier = Mathf.Max(0f, multiplier);

            // With value 3 and multiplier 1.1, 3.3 rounds to 3, and the check below raises it to
            // 4; multipliers of 1 or less get no such floor.
            int newValue = Mathf.RoundToInt(value * multiplier);

            // 増加バフのときだけ、最低でも1増える保証をかける
            if (multiplier > 1f && value > 0 && newValue <= value)
            {
                newValue = value + 1;
            }

            return ClampStatus(newValue);
        }

        private static int ClampStatus(int value)
        {
            // Every stat write goes through these constants.
            return Mathf.Clamp(value, CharacterStatsConstants.StatusMin, CharacterStatsConstants.StatusMax);
        }
    }
}
