/*
 * Resolves one damage effect against one target through a fixed pipeline. First the hit may be
 * redirected to a teammate with Cover, or else to a Guardian. Next the element and attack rates
 * are built, and an evade or nullify check can end the hit with zero damage. Damage then comes
 * from the context's value calculator, immunity and incoming-damage reductions are applied, and a
 * teammate's ShugoTenshi may spare the target. After damage is applied, the defender's on-hit
 * traits run. Trait checks consult and mark the runtime with the target and user, or defender and
 * attacker, pair.
 */
using System.Collections.Generic;
using Game.Character;
using Game.Battle.StatusAilment;
using UnityEngine;

namespace Game.Battle.Skill
{
	public sealed class DamageSkillEffectExecutor
		: ISkillEffectExecutor
	{
		public SkillEffectType EffectType =>
			SkillEffectType.Damage;

		public void Execute(
			SkillEffectData effect,
			SkillBattleCharacter target,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			SkillExecutionResult result
		)
		{
			if (effect is not DamageSkillEffectData damageData)
			{
				throw new System.ArgumentException(
					"Invalid effect data type.",
					nameof(effect)
				);
			}

			if (target == null)
			{
				throw new System.InvalidOperationException(
					"Damage target is null."
				);
			}

			// Kept so the Guardian lookup runs only when no Cover redirect took place.
			var originalTarget = target;

			// Cover redirects only enemy attacks, and only when the original target lacks Cover
			// itself. The first living teammate in list order that has Cover takes the hit.
			if (context.User.Team != target.Team
				&& !target.StatusAilments.Has(StatusAilmentType.Cover))
			{
				for (var i = 0; i < context.Characters.Count; i++)
				{
					var candidate = context.Characters[i];
					if (candidate == null
						|| candidate.IsDead
						|| candidate.Team != target.Team
						|| !candidate.StatusAilments.Has(
							StatusAilmentType.Cover
						))
					{
						continue;
					}

					target = candidate;
					break;
				}
			}

			if (target == originalTarget)
			{
				target = ResolveGuardianTarget(
					originalTarget,
					context,
					runtime
				);
			}

			// The effect's own element wins unless it is None, in which case the user's element is
			// used. The same element is later used for the fire immunity check.
			var attackElement =
				damageData.Element != ElementType.None
					? damageData.Element
					: context.User.Element;

			var elementRate =
				context.ElementDamageRateProvider.GetDamageRate(
					attackElement,
					target.Element
				);

			// Only magic attacks get the three extra user rates; physical attacks use the runtime
			// rate alone.
			var attackRate = runtime.GetAttackRate(context);
			if (damageData.AttackType == AttackType.Magic)
			{
				attackRate *=
					context.User.GetMaryokuChikusekiMagicRate(
						context.AccumulatedDice
					);
				attackRate *=
					context.User.GetMaryokuBousouMagicRate();
				attackRate *=
					context.User.GetMagicEquipmentAttackRate();
			}

			// The trait roll happens only when the runtime mark call returns true. The evade flag
			// is read from the runtime either way, so a flag set by an earlier call still applies
			// here without a new roll.
			if (runtime.TryMarkKouunTaishitsuCheck(
					target,
					context.User
				)
				&& target.TryActivateKouunTaishitsu(context.User))
			{
				runtime.MarkKouunTaishitsuEvade(
					target,
					context.User
				);
			}

			if (runtime.IsKouunTaishitsuEvading(
					target,
					context.User
				))
			{
				// An evaded hit is recorded as a success with 0 damage, and the method returns
				// before any on-hit traits run.
				result.Add(new SkillEffectResult(
					type: EffectType,
					sourceCharacter: context.User,
					targetCharacter: target,
					value: 0,
					success: true,
					message: "",
					appliedValue: 0,
					statusAilmentType: StatusAilmentType.None,
					statusAilmentResultType: StatusAilmentResultType.None
				));
				return;
			}

			// Follows the same mark-then-read pattern as the evade check above, and is reached
			// only when the hit was not evaded.
			if (runtime.TryMarkSubstituteDollCheck(
					target,
					context.User
				)
				&& target.TryActivateSubstituteDoll(context.User))
			{
				runtime.MarkSubstituteDollNullify(
					target,
					context.User
				);
			}

			if (runtime.IsSubstituteDollNullifying(
					target,
					context.User
				))
			{
				result.Add(new SkillEffectResult(
					type: EffectType,
					sourceCharacter: context.User,
					targetCharacter: target,
					value: 0,
					success: true,
					message: "",
					appliedValue: 0,
					statusAilmentType: StatusAilmentType.None,
					statusAilmentResultType: StatusAilmentResultType.None
				));
				return;
			}

			// These rates depend on the final target, so they are applied only after any
			// redirection and after the hit is known to land.
			attackRate *=
				context.User.GetTargetConditionalAttackRate(
					target
				);
			attackRate *=
				context.User.GetTargetEquipmentAttackRate(
					target
				);

			var damage = context.ValueCalculator.CalculateDamage(
				user: context.User,
				target: target,
				effect: damageData,
				chargeRate: attackRate,
				elementRate: elementRate
			);

			// Fire immunity zeroes the damage, so the reduction, ShugoTenshi and on-hit steps
			// below all see 0.
			if (damage > 0
				&& target.IsFiveChallengesFireImmune(attackElement))
			{
				damage = 0;
			}

			// The incoming rates only ever reduce damage here: a product of 1 or more leaves it
			// unchanged. A positive hit never drops below 1, so damage 10 at rate 0.04 rounds to 0
			// and is raised to 1.
			var incomingDamageRate =
				target.GetIncomingDamageRate(
					damageData.AttackType
				)
				* target.GetEquipmentIncomingDamageRate(
					context.User
				)
				* target.GetFiveChallengesIncomingDamageRate();

			if (damage > 0 && incomingDamageRate < 1.0f)
			{
				damage = Mathf.Max(
					1,
					Mathf.RoundToInt(
						damage * incomingDamageRate
					)
				);
			}

			var damageToApply = damage;
			// Here value keeps the full damage, while damageToApply may be lowered below.
			if (damage > 0 && damage >= target.Stats.Hp)
			{
				// Every teammate is asked in list order; TryActivateShugoTenshi itself rejects dead ones
				// and the target, and the first success leaves the target at 1 HP.
				for (var i = 0; i < context.Characters.Count; i++)
				{
					var candidate = context.Characters[i];
					if (candidate == null
						|| candidate.Team != target.Team)
					{
						continue;
					}

					if (candidate.TryActivateShugoTenshi(target))
					{
						// Math.Max keeps the amount from going negative when HP is already 0.
						damageToApply = System.Math.Max(
							0,
							target.Stats.Hp - 1
						);
						break;
					}
				}
			}

			// The result records both value, the calculated damage, and appliedValue, whatever
			// TakeDamage returned.
			var appliedDamage = target.TakeDamage(damageToApply);

			result.Add(new SkillEffectResult(
				type: EffectType,
				sourceCharacter: context.User,
				targetCharacter: target,
				value: damage,
				success: true,
				message: "",
				appliedValue: appliedDamage,
				statusAilmentType: StatusAilmentType.None,
				statusAilmentResultType: StatusAilmentResultType.None
			));

			// On-hit traits run only when some damage actually landed.
			if (appliedDamage <= 0)
			{
				return;
			}

			target.TryPrepareRetaliationNotebook(
				context.User
			);
			target.TryPrepareGekirinNecklace(
				context.User,
				appliedDamage
			);

			// LastTrump tops the team's dice up to the returned amount instead of adding it
			// outright. A return of 5 with 3 dice adds 2; with 6 dice it adds 0.
			var lastTrumpDice =
				target.TryActivateLastTrump();
			if (lastTrumpDice > 0)
			{
				var currentDice =
					context.GetAccumulatedDice(target.Team);
				context.AddAccumulatedDice(
					target.Team,
					Mathf.Max(
						0,
						lastTrumpDice - currentDice
					)
				);
			}

			TryRegisterKarakasaGuard(
				damageData,
				target,
				context,
				appliedDamage
			);
			TryRegisterJusticeShield(
				damageData,
				target,
				context,
				appliedDamage
			);
			TryRegisterNumenume(
				target,
				context,
				runtime,
				appliedDamage
			);
			TryRegisterKansen(
				damageData,
				target,
				context,
				runtime,
				appliedDamage
			);

			target.TryPrepareHankotsushin(
				context.User
			);

			TryActivateMukuNaruInori(target, context);

			// A dead target loses all ailments, and no sleep recovery result is recorded for it.
			if (target.IsDead)
			{
				target.StatusAilments.Clear();
				return;
			}

			// Surviving a hit wakes a sleeping target, and the wake-up is recorded as a separate
			// StatusAilment result.
			if (target.StatusAilments.Remove(
					StatusAilmentType.Sleep,
					out _))
			{
				result.Add(new SkillEffectResult(
					type: SkillEffectType.StatusAilment,
					sourceCharacter: context.User,
					targetCharacter: target,
					value: 0,
					success: true,
					message: "",
					statusAilmentType:
						StatusAilmentType.Sleep,
					statusAilmentResultType:
						StatusAilmentResultType.RecoveredByDamage
				));
			}
		}

		/// <summary>
		/// Teammates are tried in list order, and the loop stops at the first one whose activation
		/// returns more than 0.
		/// </summary>
		private static void TryActivateMukuNaruInori(
			SkillBattleCharacter target,
			SkillExecutionContext context
		)
		{
			if (target == null
				|| target.IsDead
				|| context == null)
			{
				return;
			}

			for (var i = 0; i < context.Characters.Count; i++)
			{
				var candidate = context.Characters[i];
				if (candidate == null
					|| candidate.Team != target.Team)
				{
					continue;
				}

				if (candidate.TryActivateMukuNaruInori(
						target
					) > 0)
				{
					return;
				}
			}
		}

		/// <summary>
		/// Only physical hits from an enemy qualify, and the runtime must accept the mark for this
		/// defender and attacker pair before the defender is asked to activate.
		/// </summary>
		private static void TryRegisterKansen(
			DamageSkillEffectData damageData,
			SkillBattleCharacter defender,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			int appliedDamage
		)
		{
			if (damageData == null
				|| defender == null
				|| context == null
				|| runtime == null
				|| appliedDamage <= 0
				|| damageData.AttackType
					!= AttackType.Physical
				|| defender == context.User
				|| defender.Team == context.User.Team
				|| !runtime.TryMarkKansenActivation(
					defender,
					context.User
				))
			{
				return;
			}

			defender.TryActivateKansen(context.User);
		}

		/// <summary>
		/// Adds the trait's speed penalty to the attacker, capped by the trait's maximum. When
		/// anything was added, it registers the attacker's resulting total penalty, not just the
		/// amount added this time.
		/// </summary>
		private static void TryRegisterNumenume(
			SkillBattleCharacter defender,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime,
			int appliedDamage
		)
		{
			if (defender == null
				|| context == null
				|| runtime == null
				|| appliedDamage <= 0
				|| defender == context.User
				|| defender.Team == context.User.Team
				|| !runtime.TryMarkNumenumeActivation(
					defender,
					context.User
				)
				|| !defender.TryGetActivatableTraitData(
					CharacterTraitType.Numenume,
					out var trait
				)
				|| trait.AttackerSpeedPenaltyPercent <= 0
				|| trait.AttackerSpeedPenaltyMaxPercent <= 0)
			{
				return;
			}

			var appliedPenalty =
				context.User.Stats.AddBattleSpeedPenaltyPercent(
					trait.AttackerSpeedPenaltyPercent,
					trait.AttackerSpeedPenaltyMaxPercent
				);
			if (appliedPenalty <= 0)
			{
				return;
			}

			defender.RegisterTraitActivation(
				trait,
				context.User.Stats
					.BattleSpeedPenaltyPercent,
				context.User.InstanceID
			);
		}

		/// <summary>
		/// Only magic hits from an enemy qualify. The reflected amount is registered as max(1,
		/// round(applied × rate)), so 40 applied damage at rate 0.15 gives 6.
		/// </summary>
		private static void TryRegisterKarakasaGuard(
			DamageSkillEffectData damageData,
			SkillBattleCharacter defender,
			SkillExecutionContext context,
			int appliedDamage
		)
		{
			if (damageData == null
				|| defender == null
				|| context == null
				|| appliedDamage <= 0
				|| damageData.AttackType
					!= AttackType.Magic
				|| defender == context.User
				|| defender.Team == context.User.Team
				|| !defender.TryGetActivatableTraitData(
					CharacterTraitType.KarakasaGuard,
					out var trait
				)
				|| trait.MagicReflectRate <= 0f)
			{
				return;
			}

			var reflectedDamage = Mathf.Max(
				1,
				Mathf.RoundToInt(
					appliedDamage
						* trait.MagicReflectRate
				)
			);

			defender.RegisterTraitActivation(
				trait,
				reflectedDamage,
				context.User.InstanceID
			);
		}

		/// <summary>
		/// Only physical hits from an enemy qualify, and the full applied damage is registered.
		/// </summary>
		private static void TryRegisterJusticeShield(
			DamageSkillEffectData damageData,
			SkillBattleCharacter defender,
			SkillExecutionContext context,
			int appliedDamage
		)
		{
			if (damageData == null
				|| defender == null
				|| context == null
				|| appliedDamage <= 0
				|| damageData.AttackType
					!= AttackType.Physical
				|| defender == context.User
				|| defender.Team == context.User.Team
				|| !defender.TryGetActivatableTraitData(
					CharacterTraitType.JusticeShield,
					out var trait
				))
			{
				return;
			}

			defender.RegisterTraitActivation(
				trait,
				appliedDamage,
				context.User.InstanceID
			);
		}

		/// <summary>
		/// Skipped for attacks from the target's own team, for skills that target all, and when the
		/// context forces all-enemy targets. The first living teammate whose Guardian threshold is
		/// at or above the target's HP rate takes the hit. A threshold of 30 gives 0.3, so a target
		/// at 0.25 HP is guarded. The redirect happens even when the runtime mark fails; only the
		/// trait registration depends on the mark.
		/// </summary>
		private static SkillBattleCharacter ResolveGuardianTarget(
			SkillBattleCharacter protectedTarget,
			SkillExecutionContext context,
			SkillExecutionRuntime runtime
		)
		{
			if (protectedTarget == null
				|| context == null
				|| runtime == null
				|| protectedTarget.IsDead
				|| context.User.Team == protectedTarget.Team
				|| context.Skill.TargetRule == SkillTargetRule.All
				|| context.ForceAllEnemyTargets)
			{
				return protectedTarget;
			}

			for (var i = 0; i < context.Characters.Count; i++)
			{
				var candidate = context.Characters[i];
				if (candidate == null
					|| candidate.IsDead
					|| candidate == protectedTarget
					|| candidate.Team != protectedTarget.Team
					|| !candidate.TryGetActivatableTraitData(
						CharacterTraitType.Guardian,
						out var trait
					)
					|| trait.CriticalHpPercent <= 0)
				{
					continue;
				}

				var criticalRate =
					trait.CriticalHpPercent / 100f;
				if (protectedTarget.Stats.HpRate > criticalRate)
				{
					continue;
				}

				if (runtime.TryMarkGuardianActivation(
						candidate,
						protectedTarget
					))
				{
					candidate.RegisterTraitActivation(
						trait,
						trait.CriticalHpPercent,
						protectedTarget.InstanceID
					);
				}

				return candidate;
			}

			return protectedTarget;
		}
	}
}
