/*
 * Revives a battle character for the revive skill effect. It checks the effect data and target,
 * asks the context's value calculator for a revive amount, applies that amount through the
 * target's stats, and records one result carrying the health that Revive reported.
 */
using System;

namespace Game.Battle.Skill
{
    public sealed class ReviveSkillEffectExecutor : ISkillEffectExecutor
    {
        public SkillEffectType EffectType => SkillEffectType.Revive;

        public void Execute(
            SkillEffectData effect,
            SkillBattleCharacter target,
            SkillExecutionContext context,
            SkillExecutionRuntime runtime,
            SkillExecutionResult result)
        {
            // A null effect or any other effect-data subtype throws here, so only revive data
            // should reach this executor.
            ReviveSkillEffectData reviveEffect = effect as ReviveSkillEffectData
                ?? throw new ArgumentException("Invalid effect data type.", nameof(effect));

            if (target == null)
            {
                throw new InvalidOperationException("Revive target is null.");
            }

            int reviveHp = context.ValueCalculator.CalculateReviveHp(target, reviveEffect);
            // The result reports this returned value, not the calculated reviveHp.
            int revivedHp = target.Stats.Revive(reviveHp);

            // success is true only when Revive reported more than zero health restored.
            result.Add(new SkillEffectResult(
                type: EffectType,
                sourceCharacter: context.User,
                targetCharacter: target,
                value: revivedHp,
                success: revivedHp > 0,
                message: string.Empty,
                appliedValue: -1,
                statusAilmentType: Battle.StatusAilment.StatusAilmentType.None,
                statusAilmentResultType: StatusAilmentResultType.None));
        }
    }
}
