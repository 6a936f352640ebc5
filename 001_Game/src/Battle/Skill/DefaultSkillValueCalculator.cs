/*
 * Supplies the default battle formulas. Damage is attack × multiplier × charge rate × element rate
 * minus half the target's defense, rounded, with a minimum of 1. Attack 100, multiplier 1.5, rates
 * 1 and defense 40 give 150 − 20 = 130. Heal uses the same product without element or defense and
 * also has a minimum of 1. The attack stat for both depends on the effect's attack type.
 */
using UnityEngine;

namespace Game.Battle.Skill
{
	public sealed class DefaultSkillValueCalculator
		: ISkillValueCalculator
	{
		private const float DefenseRate = 0.5f;
		private const int MinimumDamage = 1;
		private const int MinimumHeal = 1;

		public int CalculateDamage(
			SkillBattleCharacter user,
			SkillBattleCharacter target,
			DamageSkillEffectData effect,
			float chargeRate,
			float elementRate
		)
		{
			var attack = user.Stats.GetAttack(
				effect.AttackType
			);

			var baseDamage = attack
				* effect.Multiplier
				* chargeRate
				* elementRate;

			var targetDefense = target.Stats.Defense;

			baseDamage -= targetDefense * DefenseRate;

			return Mathf.Max(
				MinimumDamage,
				Mathf.RoundToInt(baseDamage)
			);
		}

		public int CalculateHeal(
			SkillBattleCharacter user,
			SkillBattleCharacter target,
			HealSkillEffectData effect,
			float chargeRate
		)
		{
			var attack = user.Stats.GetAttack(
				effect.AttackType
			);

			var baseHeal = attack
				* effect.Multiplier
				* chargeRate;

			return Mathf.Max(
				MinimumHeal,
				Mathf.RoundToInt(baseHeal)
			);
		}

		/// <summary>
		/// A negative HP rate counts as 0 and the result is clamped to between 1 and HpMax, so
		/// HpMax 200 at rate 0.25 revives with 50 HP.
		/// </summary>
		public int CalculateReviveHp(
			SkillBattleCharacter target,
			ReviveSkillEffectData effect
		)
		{
			return Mathf.Clamp(
				Mathf.RoundToInt(
					target.Stats.HpMax
						* Mathf.Max(0f, effect.HpRate)
				),
				1,
				target.Stats.HpMax
			);
		}
	}
}
