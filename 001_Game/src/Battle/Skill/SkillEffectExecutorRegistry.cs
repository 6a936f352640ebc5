/*
 * Maps each SkillEffectType to the single executor that handles it. By default the constructor
 * registers an executor for each of the seven built-in effect types, passing the optional random
 * source only to the status ailment executor; passing false leaves the registry empty for manual
 * registration.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.Skill
{
    public sealed class SkillEffectExecutorRegistry
    {
        private readonly Dictionary<SkillEffectType, ISkillEffectExecutor> _executors =
            new Dictionary<SkillEffectType, ISkillEffectExecutor>();

        public SkillEffectExecutorRegistry(bool registerDefaults = true, ISkillRandom statusAilmentRandom = null)
        {
            if (!registerDefaults)
            {
                return;
            }

            Register(new NoneSkillEffectExecutor());
            Register(new ModifyDiceSkillEffectExecutor());
            Register(new DamageSkillEffectExecutor());
            Register(new HealSkillEffectExecutor());
            Register(new ReviveSkillEffectExecutor());
            Register(new ChargeSkillEffectExecutor());
            Register(new StatusAilmentSkillEffectExecutor(statusAilmentRandom));
        }

        public void Register(ISkillEffectExecutor executor)
        {
            if (executor == null)
            {
                throw new ArgumentNullException(nameof(executor));
            }

            // Indexer assignment replaces any executor already registered for the same type, so a
            // later Register overrides a default.
            _executors[executor.EffectType] = executor;
        }

        public ISkillEffectExecutor GetExecutor(SkillEffectType effectType)
        {
            if (_executors.TryGetValue(effectType, out ISkillEffectExecutor executor))
            {
                return executor;
            }

            // An unregistered type throws instead of returning null.
            throw new KeyNotFoundException(
                $"Skill effect executor was not found. EffectType: {effectType}");
        }
    }
}
