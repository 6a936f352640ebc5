/*
 * Runs a skill by resolving its targets and handing each effect to the executor registered for its
 * type, repeating up to ExecutionCount times. All passes share one SkillExecutionRuntime and one
 * SkillExecutionResult, so once-per-skill marks and cached rates carry across repeats, and the
 * result collects every effect outcome in order.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.Skill
{
    /// <summary>
    /// スキル定義からスキル実行を行います。
    /// </summary>
    public sealed class SkillExecutor
    {
        private readonly SkillTargetResolver _targetResolver;
        private readonly SkillEffectExecutorRegistry _executorRegistry;

        public SkillExecutor(
            SkillTargetResolver targetResolver = null,
            SkillEffectExecutorRegistry executorRegistry = null)
        {
            _targetResolver = targetResolver ?? new SkillTargetResolver();
            _executorRegistry = executorRegistry ?? new SkillEffectExecutorRegistry();
        }

        /// <summary>
        /// スキルを実行します。
        /// </summary>
        public SkillExecutionResult Execute(
            SkillData skill,
            SkillExecutionContext context)
        {
            if (skill == null)
                throw new ArgumentNullException(nameof(skill));

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var executionResult = new SkillExecutionResult(
                skill,
                context.User);

            var runtime = new SkillExecutionRuntime();

            for (int executionIndex = 0; executionIndex < skill.ExecutionCount; executionIndex++)
            {
                List<SkillBattleCharacter> targets;

                // The first pass uses Resolve, which throws when no valid target exists. Later
                // passes use TryResolve and end the loop once targets run out, e.g. a three-hit
                // random skill stops after the second hit if no candidate still matches. The empty
                // list from a targetless skill also ends the loop after the first pass.
                if (executionIndex == 0)
                {
                    targets = _targetResolver.Resolve(skill, context);
                }
                else if (
                    !_targetResolver.TryResolve(
                        skill,
                        context,
                        out targets) ||
                    targets.Count <= 0)
                {
                    break;
                }

                for (int effectIndex = 0; effectIndex < skill.Effects.Count; effectIndex++)
                {
                    SkillEffectData effect = skill.Effects[effectIndex];

                    // DamageOnly drops every effect that is not a damage effect.
                    if (context.DamageOnly &&
                        effect.EffectType != SkillEffectType.Damage)
                    {
                        continue;
                    }

                    ISkillEffectExecutor executor =
                        _executorRegistry.GetExecutor(effect.EffectType);

                    // A targetless skill (TargetTeam or TargetRule None) still runs each effect
                    // once, with a null target.
                    if (targets.Count <= 0)
                    {
                        executor.Execute(
                            effect,
                            null,
                            context,
                            runtime,
                            executionResult);

                        continue;
                    }

                    // Effects are the outer loop, so one effect reaches every target before the
                    // next effect starts.
                    for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
                    {
                        executor.Execute(
                            effect,
                            targets[targetIndex],
                            context,
                            runtime,
                            executionResult);
                    }
                }
            }

            return executionResult;
        }
    }
}
