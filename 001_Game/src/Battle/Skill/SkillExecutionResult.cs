/*
 * Records the outcome of one skill use. SkillExecutionResult holds the skill and user plus an
 * ordered list of SkillEffectResult entries, appended in call order through the internal Add
 * method, so only code in the same assembly can add to it. Each SkillEffectResult captures the
 * effect type, user, target, value, whether it succeeded and, for ailments, which ailment and how
 * it resolved.
 */
using System;
using System.Collections.Generic;
using Game.Battle.StatusAilment;

namespace Game.Battle.Skill
{
    public sealed class SkillEffectResult
    {
        public SkillEffectType EffectType { get; }
        public SkillBattleCharacter User { get; }
        public SkillBattleCharacter Target { get; }
        public int Value { get; }
        /// <summary>
        /// Equals Value unless a non-negative applied value was passed to the constructor.
        /// </summary>
        public int AppliedValue { get; }
        public bool IsSuccess { get; }
        public string Message { get; }
        public StatusAilmentType AilmentType { get; }
        public StatusAilmentResultType AilmentResultType { get; }
        public SkillEffectResult(
            SkillEffectType type,
            SkillBattleCharacter sourceCharacter,
            SkillBattleCharacter targetCharacter,
            int value,
            bool success,
            string message = "",
            int appliedValue = -1,
            StatusAilmentType statusAilmentType = StatusAilmentType.None,
            StatusAilmentResultType statusAilmentResultType = StatusAilmentResultType.None)
        {
            EffectType = type;
            User = sourceCharacter;
            Target = targetCharacter;
            Value = value;
            // The default of -1 means "same as value": value 30 with no appliedValue gives 30,
            // while an explicit appliedValue of 0 stays 0.
            AppliedValue = appliedValue >= 0 ? appliedValue : value;
            IsSuccess = success;
            // A null message becomes an empty string.
            Message = message ?? "";
            AilmentType = statusAilmentType;
            AilmentResultType = statusAilmentResultType;
        }
    }

    public sealed class SkillExecutionResult
    {
        public SkillData Skill { get; }
        public SkillBattleCharacter User { get; }
        public IReadOnlyList<SkillEffectResult> EffectResults => _effectResults;

        private readonly List<SkillEffectResult> _effectResults = new List<SkillEffectResult>();
        public SkillExecutionResult(SkillData skill, SkillBattleCharacter user)
        {
            Skill = skill ?? throw new ArgumentNullException(nameof(skill));
            User = user ?? throw new ArgumentNullException(nameof(user));
        }

        /// <summary>
        /// Rejects null, so every entry in EffectResults is non-null.
        /// </summary>
        internal void Add(SkillEffectResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            _effectResults.Add(result);
        }
    }
}
