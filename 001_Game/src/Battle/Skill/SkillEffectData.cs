/*
 * Defines the effect payloads a skill can carry: an abstract base holding the effect type and one
 * sealed subclass per type. Each subclass passes its own fixed SkillEffectType to the base, so the
 * type tag always matches the class, and code can branch on EffectType before casting. Only the
 * status ailment effect validates its arguments; the other constructors store their values as
 * given, including zero or negative numbers.
 */
using System;
using Game.Battle.StatusAilment;

namespace Game.Battle.Skill
{
    public abstract class SkillEffectData
    {
        public SkillEffectType EffectType { get; }
        /// <summary>
        /// Protected, so the type is set only by a subclass, and it cannot change afterwards.
        /// </summary>
        protected SkillEffectData(SkillEffectType effectType)
        {
            EffectType = effectType;
        }
    }

    /// <summary>
    /// Carries no data beyond the None type.
    /// </summary>
    public sealed class NoneSkillEffectData : SkillEffectData
    {
        public NoneSkillEffectData() : base(SkillEffectType.None)
        {
        }
    }

    public sealed class ModifyDiceSkillEffectData : SkillEffectData
    {
        public int Value { get; }
        public ModifyDiceSkillEffectData(int value)
            : base(SkillEffectType.ModifyDice)
        {
            // Stored without clamping; the sign is kept as given.
            Value = value;
        }
    }

    public sealed class DamageSkillEffectData : SkillEffectData
    {
        public float Multiplier { get; }
        public AttackType AttackType { get; }
        public ElementType Element { get; }
        /// <summary>
        /// When no element is passed, Element is ElementType.None.
        /// </summary>
        public DamageSkillEffectData(
            float multiplier,
            AttackType attackType,
            ElementType element = ElementType.None)
            : base(SkillEffectType.Damage)
        {
            Multiplier = multiplier;
            AttackType = attackType;
            Element = element;
        }
    }

    public sealed class HealSkillEffectData : SkillEffectData
    {
        public float Multiplier { get; }
        public AttackType AttackType { get; }
        public HealSkillEffectData(float multiplier, AttackType attackType)
            : base(SkillEffectType.Heal)
        {
            Multiplier = multiplier;
            AttackType = attackType;
        }
    }

    public sealed class ReviveSkillEffectData : SkillEffectData
    {
        public float HpRate { get; }
        public ReviveSkillEffectData(float hpRate)
            : base(SkillEffectType.Revive)
        {
            // Stored as given, with no range check.
            HpRate = hpRate;
        }
    }

    public sealed class ChargeSkillEffectData : SkillEffectData
    {
        public SkillChargeType ChargeType { get; }
        public float Multiplier { get; }

        public ChargeSkillEffectData(SkillChargeType chargeType, float multiplier)
            : base(SkillEffectType.Charge)
        {
            ChargeType = chargeType;
            Multiplier = multiplier;
        }
    }

    public sealed class StatusAilmentSkillEffectData : SkillEffectData
    {
        public StatusAilmentType AilmentType { get; }
        public int SuccessRatePercent { get; }
        public int DurationTurns { get; }

        public StatusAilmentSkillEffectData(
            StatusAilmentType statusAilmentType,
            int successRatePercent,
            int durationTurns)
            : base(SkillEffectType.StatusAilment)
        {
            // The checks run in order (ailment type, then rate, then duration), and the first
            // failure throws; properties are assigned only after all three pass.
            if (statusAilmentType == StatusAilmentType.None)
            {
                throw new ArgumentException(
                    "None cannot be used as a status ailment effect.",
                    nameof(statusAilmentType));
            }

            // Inclusive range: 1 and 100 are accepted, while 0 and 101 throw.
            if (successRatePercent < 1 || successRatePercent > 100)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(successRatePercent),
                    successRatePercent,
                    "Status ailment success rate must be between 1 and 100.");
            }

            // The duration must be at least 1 turn; 0 throws.
            if (durationTurns <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(durationTurns),
                    durationTurns,
                    "Status ailment duration must be greater than zero.");
            }

            AilmentType = statusAilmentType;
            SuccessRatePercent = successRatePercent;
            DurationTurns = durationTurns;
        }
    }
}
