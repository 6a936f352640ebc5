/*
 * Adds the effect's value to the dice modifier of the target, or of the user when no target is
 * given. It records a successful result whose value is the configured amount, since
 * Stats.AddDiceModifier returns nothing here.
 */
using System;

namespace Game.Battle.Skill
{
	public sealed class ModifyDiceSkillEffectExecutor
		: ISkillEffectExecutor
	{
		public SkillEffectType EffectType =>
			SkillEffectType.ModifyDice;

		public void Execute(
			SkillEffectData effect,
			SkillBattleCharacter target,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			SkillExecutionResult result
		)
		{
			if (effect is not ModifyDiceSkillEffectData data)
			{
				throw new ArgumentException(
					"Invalid effect data type.",
					nameof(effect)
				);
			}

			var actualTarget = target ?? context.User;

			actualTarget.Stats.AddDiceModifier(data.Value);

			result.Add(new SkillEffectResult(
				type: EffectType,
				sourceCharacter: context.User,
				targetCharacter: actualTarget,
				value: data.Value,
				success: true,
				message: "",
				statusAilmentType: StatusAilment.StatusAilmentType.None,
				statusAilmentResultType: StatusAilmentResultType.None
			));
		}
	}
}
