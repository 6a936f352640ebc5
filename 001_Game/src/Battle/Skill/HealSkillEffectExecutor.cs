/*
 * Heals a required target by the amount the context's calculator returns. The charge rate comes
 * from the runtime's heal rate for the user, and the result records only the amount that
 * Stats.Heal actually applied.
 */
using System;

namespace Game.Battle.Skill
{
	public sealed class HealSkillEffectExecutor
		: ISkillEffectExecutor
	{
		public SkillEffectType EffectType =>
			SkillEffectType.Heal;

		public void Execute(
			SkillEffectData effect,
			SkillBattleCharacter target,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			SkillExecutionResult result
		)
		{
			if (effect is not HealSkillEffectData healData)
			{
				throw new ArgumentException(
					"Invalid effect data type.",
					nameof(effect)
				);
			}

			if (target == null)
			{
				throw new InvalidOperationException(
					"Heal target is null."
				);
			}

			var chargeRate = runtime.GetHealRate(
				context.User
			);

			var healAmount = context.ValueCalculator.CalculateHeal(
				user: context.User,
				target: target,
				effect: healData,
				chargeRate: chargeRate
			);

			// Unlike damage, only the applied amount is recorded, so any overheal that Stats.Heal
			// does not apply does not show in the result.
			var appliedHeal = target.Stats.Heal(healAmount);

			result.Add(new SkillEffectResult(
				type: EffectType,
				sourceCharacter: context.User,
				targetCharacter: target,
				value: appliedHeal,
				success: true,
				message: "",
				statusAilmentType: StatusAilment.StatusAilmentType.None,
				statusAilmentResultType: StatusAilmentResultType.None
			));
		}
	}
}
