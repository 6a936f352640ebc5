/*
 * Handles the None effect type by recording a successful, zero-valued result and changing nothing.
 * The effect and runtime are ignored, and the target is passed through as given, even when it is
 * null.
 */
using StatusAilmentType =
	Game.Battle.StatusAilment.StatusAilmentType;

namespace Game.Battle.Skill
{
	public sealed class NoneSkillEffectExecutor
		: ISkillEffectExecutor
	{
		public SkillEffectType EffectType =>
			SkillEffectType.None;

		public void Execute(
			SkillEffectData effect,
			SkillBattleCharacter target,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			SkillExecutionResult result
		)
		{
			result.Add(new SkillEffectResult(
				type: EffectType,
				sourceCharacter: context.User,
				targetCharacter: target,
				value: 0,
				success: true,
				message: "",
				statusAilmentType: StatusAilmentType.None,
				statusAilmentResultType:
					StatusAilmentResultType.None
			));
		}
	}
}
