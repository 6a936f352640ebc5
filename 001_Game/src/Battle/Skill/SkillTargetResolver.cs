/*
 * Chooses the characters a skill acts on from the context's character list. Resolve and TryResolve
 * apply the same rules in the same order. A skill with no team or rule gets an empty list;
 * ForceAllEnemyTargets takes every opposing character in the right state;
 * UseSelectedTargetOverride takes the selected character. Otherwise the skill's TargetRule picks
 * single, all or random from the team and state candidates. Resolve throws when nothing fits,
 * while TryResolve returns false, and random picks give provoking enemies extra entries.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.Skill
{
    /// <summary>
    /// スキルの対象解決を行います。
    /// </summary>
    public sealed class SkillTargetResolver
    {
        private readonly ISkillRandom _random;

        public SkillTargetResolver(
            ISkillRandom random = null)
        {
            _random = random ?? UnitySkillRandom.Instance;
        }

        public List<SkillBattleCharacter> Resolve(
            SkillData skill,
            SkillExecutionContext context)
        {
            if (skill == null)
                throw new ArgumentNullException(nameof(skill));

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // Checked before any context flag, so a targetless skill yields an empty list even
            // when targets are forced or overridden.
            if (skill.TargetTeam == SkillTargetTeam.None ||
                skill.TargetRule == SkillTargetRule.None)
            {
                return new List<SkillBattleCharacter>();
            }

            // Forcing ignores TargetTeam and TargetRule; only the opposing team and TargetState
            // count.
            if (context.ForceAllEnemyTargets)
            {
                List<SkillBattleCharacter> forcedTargets =
                    GetForcedAllEnemyTargets(skill, context);

                if (forcedTargets.Count <= 0)
                    throw CreateNoTargetException(skill);

                return forcedTargets;
            }


            // The override skips the team filter: any character in the context list that matches
            // TargetState is accepted.
            if (context.UseSelectedTargetOverride)
            {
                return ResolveSelectedTargetOverride(skill, context);
            }

            List<SkillBattleCharacter> candidates =
                GetCandidates(skill, context);

            switch (skill.TargetRule)
            {
                case SkillTargetRule.Single:
                    return ResolveSingle(skill, context, candidates);

                // The candidate list itself is returned; GetCandidates builds a new one on each
                // call.
                case SkillTargetRule.All:
                    if (candidates.Count <= 0)
                        throw CreateNoTargetException(skill);

                    return candidates;

                case SkillTargetRule.Random:
                    return ResolveRandom(skill, context, candidates);

                default:
                    throw new InvalidOperationException(
                        $"Unknown target rule: {skill.TargetRule}");
            }
        }

        /// <summary>
        /// Mirrors Resolve but returns false instead of throwing when no target is found. The
        /// targetless case returns true with an empty list, and an unknown TargetRule still throws.
        /// </summary>
        public bool TryResolve(
            SkillData skill,
            SkillExecutionContext context,
            out List<SkillBattleCharacter> targets)
        {
            if (skill == null)
                throw new ArgumentNullException(nameof(skill));

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (skill.TargetTeam == SkillTargetTeam.None ||
                skill.TargetRule == SkillTargetRule.None)
            {
                targets = new List<SkillBattleCharacter>();
                return true;
            }

            if (context.ForceAllEnemyTargets)
            {
                targets = GetForcedAllEnemyTargets(skill, context);
                return targets.Count > 0;
            }

            if (context.UseSelectedTargetOverride)
            {
                return TryResolveSelectedTargetOverride(skill, context, out targets);
            }

            List<SkillBattleCharacter> candidates =
                GetCandidates(skill, context);

            switch (skill.TargetRule)
            {
                case SkillTargetRule.Single:
                    return TryResolveSingle(skill, context, candidates, out targets);

                case SkillTargetRule.All:
                    if (candidates.Count <= 0)
                    {
                        targets = null;
                        return false;
                    }

                    targets = candidates;
                    return true;

                // Same selection as ResolveRandom, inlined so that an empty pool returns false.
                case SkillTargetRule.Random:
                    if (candidates.Count <= 0)
                    {
                        targets = null;
                        return false;
                    }
                    List<SkillBattleCharacter> weightedCandidates =
                        CreateProvocationWeightedCandidates(context, candidates);

                    targets = new List<SkillBattleCharacter>
                    {
                        weightedCandidates[_random.Range(0, weightedCandidates.Count)]
                    };
                    return true;

                default:
                    throw new InvalidOperationException(
                        $"Unknown target rule: {skill.TargetRule}");
            }
        }

        private List<SkillBattleCharacter> ResolveSelectedTargetOverride(
            SkillData skill,
            SkillExecutionContext context)
        {
            if (!TryResolveSelectedTargetOverride(skill, context, out List<SkillBattleCharacter> targets))
            {
                throw CreateNoTargetException(skill);
            }

            return targets;
        }

        private bool TryResolveSelectedTargetOverride(
            SkillData skill,
            SkillExecutionContext context,
            out List<SkillBattleCharacter> targets)
        {
            // Membership is checked by reference against context.Characters, not against the
            // team-filtered candidates.
            SkillBattleCharacter target = context.SelectedTarget;

            if (target == null ||
                !ContainsCharacter(context.Characters, target) ||
                !MatchesState(skill.TargetState, target))
            {
                targets = null;
                return false;
            }

            targets = new List<SkillBattleCharacter>
            {
                target
            };

            return true;
        }

        /// <summary>
        /// Same checks as ResolveSingle, but a missing selection and an invalid one both just
        /// return false. An example is a selected enemy that died after the first hit of a skill
        /// limited to Alive targets.
        /// </summary>
        private bool TryResolveSingle(
            SkillData skill,
            SkillExecutionContext context,
            List<SkillBattleCharacter> candidates,
            out List<SkillBattleCharacter> targets)
        {
            if (skill.TargetTeam == SkillTargetTeam.Self)
            {
                if (!MatchesState(skill.TargetState, context.User))
                {
                    targets = null;
                    return false;
                }

                targets = new List<SkillBattleCharacter>
                {
                    context.User
                };

                return true;
            }

            if (context.SelectedTarget == null ||
                !candidates.Contains(context.SelectedTarget))
            {
                targets = null;
                return false;
            }

            targets = new List<SkillBattleCharacter>
            {
                context.SelectedTarget
            };

            return true;
        }

        /// <summary>
        /// Skips nulls and every member of the user's team, including the user, then applies
        /// TargetState.
        /// </summary>
        private List<SkillBattleCharacter> GetForcedAllEnemyTargets(
            SkillData skill,
            SkillExecutionContext context)
        {
            var result = new List<SkillBattleCharacter>();

            for (int i = 0; i < context.Characters.Count; i++)
            {
                SkillBattleCharacter target = context.Characters[i];

                if (target == null)
                    continue;

                if (target.Team == context.User.Team)
                    continue;

                if (!MatchesState(skill.TargetState, target))
                    continue;

                result.Add(target);
            }

            return result;
        }

        /// <summary>
        /// Builds the candidate pool for the rule-based paths: non-null characters that pass both
        /// the team and state filters, in context order.
        /// </summary>
        private List<SkillBattleCharacter> GetCandidates(
            SkillData skill,
            SkillExecutionContext context)
        {
            var result = new List<SkillBattleCharacter>();

            for (int i = 0; i < context.Characters.Count; i++)
            {
                SkillBattleCharacter target = context.Characters[i];

                if (target == null)
                    continue;

                if (!MatchesTeam(
                        skill.TargetTeam,
                        context.User,
                        target))
                {
                    continue;
                }

                if (!MatchesState(
                        skill.TargetState,
                        target))
                {
                    continue;
                }

                result.Add(target);
            }

            return result;
        }

        private List<SkillBattleCharacter> ResolveSingle(
            SkillData skill,
            SkillExecutionContext context,
            List<SkillBattleCharacter> candidates)
        {
            if (skill.TargetTeam == SkillTargetTeam.Self)
            {
                if (!MatchesState(
                        skill.TargetState,
                        context.User))
                {
                    throw CreateNoTargetException(skill);
                }

                return new List<SkillBattleCharacter>
                {
                    context.User
                };
            }

            // Single-target skills aimed at others need a prior selection. Two separate messages
            // distinguish a missing selection from one that fails the filters.
            if (context.SelectedTarget == null)
            {
                throw new InvalidOperationException(
                    $"SelectedTarget is required. SkillID: {skill.ID}");
            }

            if (!candidates.Contains(context.SelectedTarget))
            {
                throw new InvalidOperationException(
                    $"Selected target is not valid. SkillID: {skill.ID}, Target: {context.SelectedTarget.Name}");
            }

            return new List<SkillBattleCharacter>
            {
                context.SelectedTarget
            };
        }

        private List<SkillBattleCharacter> ResolveRandom(
            SkillData skill,
            SkillExecutionContext context,
            List<SkillBattleCharacter> candidates)
        {
            if (candidates.Count <= 0)
                throw CreateNoTargetException(skill);

            List<SkillBattleCharacter> weightedCandidates =
                CreateProvocationWeightedCandidates(context, candidates);

            // Each entry is equally likely, so a character's chance is its entry count divided by
            // the list size.
            int index = _random.Range(0, weightedCandidates.Count);

            return new List<SkillBattleCharacter>
            {
                weightedCandidates[index]
            };
        }

        private static List<SkillBattleCharacter> CreateProvocationWeightedCandidates(
            SkillExecutionContext context,
            List<SkillBattleCharacter> candidates)
        {
            // ターゲット候補は共有リストを変更しないように常に新規リストを作る
            var weightedCandidates =
                new List<SkillBattleCharacter>(candidates.Count * 2);

            // Example: two enemies, the second with a provocation mask, give the list [A, B, B, B,
            // B], so a uniform draw picks B with chance 4/5 and A with 1/5. Characters on the
            // user's team never get extra entries.
            for (int i = 0; i < candidates.Count; i++)
            {
                SkillBattleCharacter candidate = candidates[i];
                weightedCandidates.Add(candidate);

                if (context != null &&
                    candidate != null &&
                    candidate.Team != context.User.Team &&
                    candidate.HasProvocationMask())
                {
                    // 仕様書の「3倍の確率」に合わせて、通常1回分に加えて3回分を候補に入れる。
                    weightedCandidates.Add(candidate);
                    weightedCandidates.Add(candidate);
                    weightedCandidates.Add(candidate);
                }
            }

            return weightedCandidates;
        }

        /// <summary>
        /// Reference comparison, so only the exact instance in the list matches.
        /// </summary>
        private static bool ContainsCharacter(
            IReadOnlyList<SkillBattleCharacter> characters,
            SkillBattleCharacter target)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                if (ReferenceEquals(characters[i], target))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Self accepts only the very instance that is the user; None matches nobody; an unknown
        /// value throws.
        /// </summary>
        public static bool MatchesTeam(
            SkillTargetTeam targetTeam,
            SkillBattleCharacter user,
            SkillBattleCharacter target)
        {
            switch (targetTeam)
            {
                case SkillTargetTeam.Self:
                    return ReferenceEquals(user, target);

                case SkillTargetTeam.Ally:
                    return user.Team == target.Team;

                case SkillTargetTeam.Enemy:
                    return user.Team != target.Team;

                case SkillTargetTeam.None:
                    return false;

                default:
                    throw new InvalidOperationException(
                        $"Unknown target team: {targetTeam}");
            }
        }

        /// <summary>
        /// Any accepts dead and living characters alike; an unknown value throws rather than
        /// excluding the target.
        /// </summary>
        public static bool MatchesState(
            SkillTargetState targetState,
            SkillBattleCharacter target)
        {
            switch (targetState)
            {
                case SkillTargetState.Alive:
                    return !target.IsDead;

                case SkillTargetState.Dead:
                    return target.IsDead;

                case SkillTargetState.Any:
                    return true;

                default:
                    throw new InvalidOperationException(
                        $"Unknown target state: {targetState}");
            }
        }

        /// <summary>
        /// Shared message for every no-target case, naming the skill ID.
        /// </summary>
        private static Exception CreateNoTargetException(
            SkillData skill)
        {
            return new InvalidOperationException(
                $"No valid target was found. SkillID: {skill.ID}");
        }
    }
}
