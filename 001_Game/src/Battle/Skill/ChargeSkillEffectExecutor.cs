/*
 * Applies a charge effect by multiplying the target's next attack rate or next heal rate by the
 * effect's multiplier. When no target is given, the effect falls back to the skill user. It
 * records a successful result with value 0 and the charge type's name as the message, so the
 * magnitude does not appear in the result.
 */
using System;
using Game.Battle.StatusAilment;

namespace Game.Battle.Skill
{
	public sealed class ChargeSkillEffectExecutor
		: ISkillEffectExecutor
	{
		public SkillEffectType EffectType =>
			SkillEffectType.Charge;

		public void Execute(
			SkillEffectData effect,
			SkillBattleCharacter target,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			SkillExecutionResult result
		)
		{
			if (effect is not ChargeSkillEffectData data)
			{
				throw new ArgumentException(
					"Invalid effect data type.",
					nameof(effect)
				);
			}

			var actualTarget = target ?? context.User;

			switch (data.ChargeType)
			{
				case SkillChargeType.Attack:
					actualTarget.Stats.MultiplyNextAttackRate(
						data.Multiplier
					);
					break;

				case SkillChargeType.Heal:
					actualTarget.Stats.MultiplyNextHealRate(
						data.Multiplier
					);
					break;

				// Charge types other than Attack and Heal throw before any result is added, so
				// nothing is recorded for them.
				default:
					throw new InvalidOperationException(
						$"Unknown charge type: {data.ChargeType}"
					);
			}

			result.Add(new SkillEffectResult(
				type: EffectType,
				sourceCharacter: context.User,
				targetCharacter: actualTarget,
				value: 0,
				success: true,
				message: data.ChargeType.ToString(),
				statusAilmentType: StatusAilmentType.None,
				statusAilmentResultType: StatusAilmentResultType.None
			));
		}
	}
}
