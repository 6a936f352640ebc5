/*
 * Carries what an effect executor needs for one skill use: the user, the skill, all characters, an
 * optional chosen target, calculators, and flags that change targeting and damage. Missing
 * calculators fall back to defaults, so ValueCalculator and ElementDamageRateProvider are never
 * null. Accumulated dice come from callbacks when given, and otherwise from a fixed number.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.Skill
{
    public sealed class SkillExecutionContext
    {
        /// <summary>
        /// Optional hooks into an outside per-team dice pool; when the getter is null, the fixed
        /// AccumulatedDice is used instead.
        /// </summary>
        private readonly Func<SkillBattleTeam, int> _getAccumulatedDice;
        private readonly Action<SkillBattleTeam, int> _addAccumulatedDice;

        public SkillBattleCharacter User { get; }
        public SkillData Skill { get; }
        public IReadOnlyList<SkillBattleCharacter> Characters { get; }
        public SkillBattleCharacter SelectedTarget { get; }
        public ISkillValueCalculator ValueCalculator { get; }
        public IElementDamageRateProvider ElementDamageRateProvider { get; }
        public int AccumulatedDice { get; }
        public bool UseSelectedTargetOverride { get; }
        public bool ForceAllEnemyTargets { get; }
        public float DamageMultiplier { get; }
        public bool DamageOnly { get; }
        public bool IgnoreConsumableAttackRates { get; }
        public SkillExecutionContext(
            SkillBattleCharacter user,
            SkillData skill,
            IReadOnlyList<SkillBattleCharacter> characters,
            SkillBattleCharacter selectedTarget = null,
            ISkillValueCalculator valueCalculator = null,
            IElementDamageRateProvider elementDamageRateProvider = null,
            bool useSelectedTargetOverride = false,
            bool forceAllEnemyTargets = false,
            int accumulatedDice = 0,
            float damageMultiplier = 1.0f,
            bool damageOnly = false,
            bool ignoreConsumableAttackRates = false,
            Func<SkillBattleTeam, int> getAccumulatedDice = null,
            Action<SkillBattleTeam, int> addAccumulatedDice = null)
        {
            User = user ?? throw new ArgumentNullException(nameof(user));
            Skill = skill ?? throw new ArgumentNullException(nameof(skill));
            Characters = characters ?? throw new ArgumentNullException(nameof(characters));
            SelectedTarget = selectedTarget;
            ValueCalculator = valueCalculator ?? new DefaultSkillValueCalculator();
            ElementDamageRateProvider = elementDamageRateProvider
                ?? NeutralElementDamageRateProvider.Instance;
            UseSelectedTargetOverride = useSelectedTargetOverride;
            ForceAllEnemyTargets = forceAllEnemyTargets;
            // Negative inputs become 0 here and for the damage multiplier on the next line; for
            // example, -0.5 becomes 0.
            AccumulatedDice = Math.Max(0, accumulatedDice);
            DamageMultiplier = Math.Max(0f, damageMultiplier);
            DamageOnly = damageOnly;
            IgnoreConsumableAttackRates = ignoreConsumableAttackRates;
            _getAccumulatedDice = getAccumulatedDice;
            _addAccumulatedDice = addAccumulatedDice;
        }

        /// <summary>
        /// With a getter, its result is floored at 0 (for example, -2 becomes 0). Without one, only
        /// the user's team sees AccumulatedDice and any other team gets 0.
        /// </summary>
        public int GetAccumulatedDice(SkillBattleTeam team)
        {
            if (_getAccumulatedDice != null)
            {
                return Math.Max(0, _getAccumulatedDice(team));
            }

            if (team != User.Team)
            {
                return 0;
            }

            return AccumulatedDice;
        }

        /// <summary>
        /// Zero or negative amounts are dropped before the callback. Without an add callback the
        /// call does nothing, and AccumulatedDice itself never changes.
        /// </summary>
        public void AddAccumulatedDice(SkillBattleTeam team, int value)
        {
            value = Math.Max(0, value);

            if (value <= 0)
            {
                return;
            }

            _addAccumulatedDice?.Invoke(team, value);
        }
    }
}
