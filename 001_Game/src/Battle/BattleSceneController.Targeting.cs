/*
 * Works out which characters a skill targets for presentation and whether a command must supply a
 * target. Candidates come from _session.AllSkillCharacters, filtered through SkillTargetResolver
 * on team and state. A confused actor using any skill that has target settings is redirected to
 * the selected target, and confusion candidates ignore team entirely.
 */
using System.Collections.Generic;
using Game.Battle.Skill;

namespace Game.Battle
{
    public partial class BattleSceneController
    {
        /// <summary>
        /// Order matters: forceAllEnemyTargets wins, then confusion, then the skill's own rule. The
        /// forced list uses the skill's TargetTeam filter like the All rule does. Random and
        /// unknown rules return an empty list here.
        /// </summary>
        private List<SkillBattleCharacter> GetPresentationTargets(
            SkillBattleCharacter actor,
            SkillData skill,
            SkillBattleCharacter selectedTarget,
            bool forceAllEnemyTargets)
        {
            List<SkillBattleCharacter> targets =
                new List<SkillBattleCharacter>();

            if (forceAllEnemyTargets)
            {
                return GetTargetCandidates(actor, skill);
            }

            if (UsesConfusionTargetOverride(actor, skill))
            {
                // A confused actor gets only the selected target, or none if nothing was selected;
                // the Self and All rules are not applied.
                if (selectedTarget != null)
                {
                    targets.Add(selectedTarget);
                }

                return targets;
            }

            switch (skill.TargetRule)
            {
                case SkillTargetRule.None:
                    return targets;

                case SkillTargetRule.Single:
                    if (skill.TargetTeam == SkillTargetTeam.Self)
                    {
                        // Single on Self always targets the actor and ignores selectedTarget.
                        targets.Add(actor);
                    }
                    else if (selectedTarget != null)
                    {
                        targets.Add(selectedTarget);
                    }

                    return targets;

                case SkillTargetRule.All:
                    return GetTargetCandidates(actor, skill);

                case SkillTargetRule.Random:
                    return targets;

                default:
                    return targets;
            }
        }

        /// <summary>
        /// Self-targeted singles need no selection, so they are excluded here.
        /// </summary>
        private static bool RequiresSelectedSingleTarget(SkillData skill)
        {
            return skill != null &&
                skill.TargetRule == SkillTargetRule.Single &&
                skill.TargetTeam != SkillTargetTeam.Self;
        }

        private static bool HasTargetSettings(SkillData skill)
        {
            return skill != null &&
                skill.TargetTeam != SkillTargetTeam.None &&
                skill.TargetRule != SkillTargetRule.None;
        }

        /// <summary>
        /// Both TargetTeam and TargetRule must be set; a skill without target settings is never
        /// redirected by confusion.
        /// </summary>
        private static bool UsesConfusionTargetOverride(
            SkillBattleCharacter actor,
            SkillData skill)
        {
            return actor != null &&
                HasTargetSettings(skill) &&
                actor.StatusAilments.Has(
                    StatusAilment.StatusAilmentType.Confusion);
        }

        private static bool RequiresCommandSelectedTarget(
            SkillBattleCharacter actor,
            SkillData skill)
        {
            return UsesConfusionTargetOverride(actor, skill) ||
                RequiresSelectedSingleTarget(skill);
        }

        /// <summary>
        /// Any character passing the state filter qualifies, including the actor and its allies,
        /// because team is not checked.
        /// </summary>
        private List<SkillBattleCharacter> GetConfusionTargetCandidates(
            SkillData skill)
        {
            List<SkillBattleCharacter> targets =
                new List<SkillBattleCharacter>();

            if (!HasTargetSettings(skill))
            {
                return targets;
            }

            for (
                int unitIndex = 0;
                unitIndex < _session.AllSkillCharacters.Count;
                unitIndex++)
            {
                SkillBattleCharacter candidate =
                    _session.AllSkillCharacters[unitIndex];

                if (candidate == null ||
                    !SkillTargetResolver.MatchesState(
                        skill.TargetState,
                        candidate))
                {
                    continue;
                }

                targets.Add(candidate);
            }

            return targets;
        }

        /// <summary>
        /// Serves the All rule and forced targeting; list order follows AllSkillCharacters.
        /// </summary>
        private List<SkillBattleCharacter> GetTargetCandidates(
            SkillBattleCharacter actor,
            SkillData skill)
        {
            List<SkillBattleCharacter> targets =
                new List<SkillBattleCharacter>();

            for (
                int unitIndex = 0;
                unitIndex < _session.AllSkillCharacters.Count;
                unitIndex++)
            {
                SkillBattleCharacter candidate =
                    _session.AllSkillCharacters[unitIndex];

                if (!SkillTargetResolver.MatchesTeam(
                        skill.TargetTeam,
                        actor,
                        candidate) ||
                    !SkillTargetResolver.MatchesState(
                        skill.TargetState,
                        candidate))
                {
                    continue;
                }

                targets.Add(candidate);
            }

            return targets;
        }
    }
}
