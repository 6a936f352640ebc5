/*
 * Carries out a status ailment effect on one target. A dead target or a failed success roll ends
 * the effect with a result that applies nothing. Otherwise the KarakasaGuard trait may turn the
 * ailment back on the user. The receiver's TryActivatePoisonEatingPot or, for sleep,
 * TryActivateSleeplessPillow may then block it. Only if neither does is the ailment added to the
 * receiver's ailments, and each path that does not throw adds one SkillEffectResult.
 */
using System;
using Game.Battle;
using Game.Battle.StatusAilment;
using Game.Character;

namespace Game.Battle.Skill
{
    /// <summary>
    /// 状態異常付与を実行します。
    /// </summary>
    public sealed class StatusAilmentSkillEffectExecutor :
        ISkillEffectExecutor
    {
        private readonly ISkillRandom _random;

        public SkillEffectType EffectType =>
            SkillEffectType.StatusAilment;

        public StatusAilmentSkillEffectExecutor(
            ISkillRandom random = null)
        {
            _random = random ?? UnitySkillRandom.Instance;
        }

        public void Execute(
            SkillEffectData effect,
            SkillBattleCharacter target,
            SkillExecutionContext context,
            SkillExecutionRuntime runtime,
            SkillExecutionResult result)
        {
            var data =
                effect as StatusAilmentSkillEffectData
                ?? throw new ArgumentException(
                    "Invalid effect data type.",
                    nameof(effect));

            // A null target throws here, so this effect needs a skill that resolves at least one
            // target.
            if (target == null)
                throw new InvalidOperationException(
                    "Status ailment target is null.");

            // Dead targets are reported with the false flag and the Applied result type, without a
            // roll.
            if (target.IsDead)
            {
                result.Add(
                    new SkillEffectResult(
                        EffectType,
                        context.User,
                        target,
                        data.DurationTurns,
                        false,
                        "",
                        -1,
                        data.AilmentType,
                        StatusAilmentResultType.Applied));

                return;
            }

            // Succeeds when the roll is at most SuccessRatePercent; e.g. a rate of 30 succeeds on
            // rolls 1 to 30.
            bool success =
                _random.Range(1, 101) <=
                data.SuccessRatePercent;

            if (!success)
            {
                result.Add(
                    new SkillEffectResult(
                        EffectType,
                        context.User,
                        target,
                        data.DurationTurns,
                        false,
                        "",
                        -1,
                        data.AilmentType,
                        StatusAilmentResultType.Applied));

                return;
            }

            // Reflection is decided before the item checks, so the checks below run on the user
            // when the ailment is reflected.
            SkillBattleCharacter ailmentTarget =
                ShouldReflectWithKarakasaGuard(target, context)
                    ? context.User
                    : target;

            if (ailmentTarget.TryActivatePoisonEatingPot(
                    data.AilmentType))
            {
                result.Add(
                    new SkillEffectResult(
                        EffectType,
                        context.User,
                        ailmentTarget,
                        data.DurationTurns,
                        false,
                        "",
                        -1,
                        data.AilmentType,
                        StatusAilmentResultType.Applied));

                return;
            }

            // Sleep only: the pillow blocks the ailment, and its dice gain is added to the
            // receiver's team total.
            if (data.AilmentType == StatusAilmentType.Sleep &&
                ailmentTarget.TryActivateSleeplessPillow(out int diceGain))
            {
                context.AddAccumulatedDice(ailmentTarget.Team, diceGain);

                result.Add(
                    new SkillEffectResult(
                        EffectType,
                        context.User,
                        ailmentTarget,
                        data.DurationTurns,
                        false,
                        "",
                        -1,
                        data.AilmentType,
                        StatusAilmentResultType.Applied));

                return;
            }

            // The user's InstanceID is recorded as the source even when the user is also the
            // receiver through reflection.
            ailmentTarget.StatusAilments.Apply(
                data.AilmentType,
                data.DurationTurns,
                context.User.InstanceID);

            // This is the only result whose boolean argument is true; every other path passes
            // false with the same Applied type.
            result.Add(
                new SkillEffectResult(
                    EffectType,
                    context.User,
                    ailmentTarget,
                    data.DurationTurns,
                    true,
                    "",
                    -1,
                    data.AilmentType,
                    StatusAilmentResultType.Applied));
        }

        /// <summary>
        /// Reflects only when the defender is an opponent of the user, has an activatable
        /// KarakasaGuard with a MagicReflectRate above zero, and the skill contains a magic damage
        /// effect.
        /// </summary>
        private static bool ShouldReflectWithKarakasaGuard(
            SkillBattleCharacter defender,
            SkillExecutionContext context)
        {
            if (defender == null ||
                context?.User == null ||
                context.Skill == null)
            {
                return false;
            }

            // カラカサガードは自分には無効
            if (ReferenceEquals(defender, context.User))
                return false;

            // 同じチームは対象外
            if (defender.Team == context.User.Team)
                return false;

            // カラカサガード未発動
            if (!defender.TryGetActivatableTraitData(CharacterTraitType.KarakasaGuard, out var traitData) ||
                traitData.MagicReflectRate <= 0.0f)
            {
                return false;
            }

            // 魔法スキルのみ対象
            for (int i = 0; i < context.Skill.Effects.Count; i++)
            {
                // The whole skill is scanned, not just this effect, so an ailment on a skill that
                // also has magic Damage is reflected, and one on a skill without it is not.
                if (context.Skill.Effects[i] is DamageSkillEffectData damageData &&
                    damageData.AttackType == AttackType.Magic)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
