/*
 * Runs shipped skills through SkillExecutor and checks the results against three battlers built
 * from one trait-free character row: a user and an ally on the player team, and an enemy. Each
 * test picks a skill from the shipped skill table by effect type with SkillOf. It runs the skill
 * with Use under a fixed roll, then compares stats and per-effect results with formulas worked out
 * again here. xUnit creates a new class instance for every fact, so HP, dice, ailments and charge
 * never carry from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Battle.Skill;
using Game.Battle.StatusAilment;
using Game.Character;
using Xunit;

namespace Game.Tests
{
    public class SkillExecutionTests
    {
        /// <summary>
        /// All three battlers come from the same data row, so their stats are equal; the damage
        /// tests pit _user's attack against _enemy's defense.
        /// </summary>
        private readonly SkillBattleCharacter _user;
        private readonly SkillBattleCharacter _ally;
        private readonly SkillBattleCharacter _enemy;

        public SkillExecutionTests()
        {
            // With no traits on the row, the expected-value formulas below need no trait terms.
            var data = Shipped.WithoutTraits("Slime_Turquoise");
            _user = Shipped.Battler(data, SkillBattleTeam.Player);
            _ally = Shipped.Battler(data, SkillBattleTeam.Player);
            _enemy = Shipped.Battler(data, SkillBattleTeam.Enemy);
        }

        /// <summary>A shipped skill whose effects are all of one type, single-target where one exists.</summary>
        private static SkillData SkillOf(SkillEffectType type, Func<SkillData, bool> also = null)
            => Shipped.Skills.Datas
                .Where(s => s.Effects.Count > 0 && s.Effects.All(e => e.EffectType == type) && (also == null || also(s)))
                .OrderBy(s => s.TargetRule == SkillTargetRule.Single ? 0 : 1)
                .First();

        /// <summary>One hit on one enemy, with a multiplier that shows in the damage.</summary>
        private static SkillData Strike => SkillOf(SkillEffectType.Damage, s => s.TargetTeam == SkillTargetTeam.Enemy
            && s.ExecutionCount == 1 && s.Effects.Count == 1 && Effect<DamageSkillEffectData>(s).Multiplier != 1f);

        /// <summary>
        /// This casts only the first effect. SkillOf keeps skills whose effects are all one type,
        /// so the cast holds when T matches that type.
        /// </summary>
        private static T Effect<T>(SkillData skill) where T : SkillEffectData => (T)skill.Effects[0];

        /// <summary>
        /// Each call builds a new executor, but the battlers persist, so a charge made by one Use
        /// is still on _user when the next Use attacks.
        /// </summary>
        private SkillExecutionResult Use(SkillData skill, int roll = 0)
        {
            var random = new FixedRandom(roll);
            // Other target teams resolve to a null target and are left to the executor's own
            // target rules.
            SkillBattleCharacter target = skill.TargetTeam switch
            {
                SkillTargetTeam.Self => _user,
                SkillTargetTeam.Ally => _ally,
                SkillTargetTeam.Enemy => _enemy,
                _ => null,
            };
            // Passing true fills the registry with executors; the test that passes false gets
            // KeyNotFoundException instead.
            var executor = new SkillExecutor(new SkillTargetResolver(random), new SkillEffectExecutorRegistry(true, random));
            // All three battlers are candidates, in the order user, ally, enemy.
            return executor.Execute(skill, new SkillExecutionContext(_user, skill, new List<SkillBattleCharacter> { _user, _ally, _enemy }, target));
        }

        /// <summary>
        /// Attack × multiplier × charge, minus half of the enemy's defense, rounded half-to-even,
        /// at least 1. For example, attack 20, multiplier 1.5, charge 1 and defense 10 give 30 − 5
        /// = 25.
        /// </summary>
        private int ExpectedDamage(DamageSkillEffectData effect, float charge)
            => Math.Max(1, (int)Math.Round(_user.Stats.GetAttack(effect.AttackType) * effect.Multiplier * charge - _enemy.Stats.Defense * 0.5f));

        [Fact]
        public void ModifyDiceRaisesTheTargetsDiceCount()
        {
            // Only a positive change on self or an ally is picked, so the target is never the
            // enemy.
            var skill = SkillOf(SkillEffectType.ModifyDice, s => Effect<ModifyDiceSkillEffectData>(s).Value > 0 && s.TargetTeam != SkillTargetTeam.Enemy);
            int value = Effect<ModifyDiceSkillEffectData>(skill).Value;
            var target = skill.TargetTeam == SkillTargetTeam.Self ? _user : _ally;
            int before = target.Stats.DiceCount;

            var result = Use(skill);

            // The gain is capped at the rarity value: with Value 3 and rarity 2 the count rises by
            // 2, while the result below still reports the raw 3.
            Assert.Equal(before + Math.Min(value, (int)target.Stats.CharaRarity), target.Stats.DiceCount);
            Assert.Equal(value, result.EffectResults.Single().Value);
        }

        [Fact]
        public void DamageLowersTheEnemysHpAndWakesItUp()
        {
            var skill = Strike;
            int expected = ExpectedDamage(Effect<DamageSkillEffectData>(skill), 1f);
            int hp = _enemy.Stats.Hp;
            // Sleep is set first so the hit can wake it, which adds a second result after the
            // damage entry.
            _enemy.StatusAilments.Apply(StatusAilmentType.Sleep, 3);

            var result = Use(skill);

            Assert.Equal(hp - expected, _enemy.Stats.Hp);
            Assert.Equal(expected, result.EffectResults[0].AppliedValue);
            Assert.False(_enemy.StatusAilments.Has(StatusAilmentType.Sleep));
            Assert.Equal(StatusAilmentResultType.RecoveredByDamage, result.EffectResults[1].AilmentResultType);
        }

        [Fact]
        public void AttackChargeMultipliesTheNextAttackOnly()
        {
            // A self-targeted attack charge, so the stored rate lands on _user, the one who then
            // attacks.
            var charge = SkillOf(SkillEffectType.Charge, s => Effect<ChargeSkillEffectData>(s).ChargeType == SkillChargeType.Attack && s.TargetTeam == SkillTargetTeam.Self);
            var attack = Strike;
            float rate = Effect<ChargeSkillEffectData>(charge).Multiplier;
            int expected = ExpectedDamage(Effect<DamageSkillEffectData>(attack), rate);
            int hp = _enemy.Stats.Hp;

            Use(charge);
            Assert.Equal(rate, _user.Stats.NextAttackRate);
            Use(attack);

            Assert.Equal(hp - expected, _enemy.Stats.Hp);
            // The charge is used up by the attack and the rate falls back to 1.
            Assert.Equal(1f, _user.Stats.NextAttackRate);
        }

        [Fact]
        public void HealRestoresHpUpToTheMaximum()
        {
            var skill = SkillOf(SkillEffectType.Heal);
            var heal = Effect<HealSkillEffectData>(skill);
            var target = skill.TargetTeam == SkillTargetTeam.Self ? _user : _ally;
            // This leaves the target at exactly 1 HP, so the heal can be measured from a known
            // base.
            target.Stats.TakeDamage(target.Stats.HpMax - 1);
            int amount = Math.Max(1, (int)Math.Round(_user.Stats.GetAttack(heal.AttackType) * heal.Multiplier));

            var result = Use(skill);

            // With HpMax 50 and an amount of 60, HP stops at 50 and the reported value is 49, the
            // amount actually restored.
            Assert.Equal(Math.Min(target.Stats.HpMax, 1 + amount), target.Stats.Hp);
            Assert.Equal(target.Stats.Hp - 1, result.EffectResults.First(r => r.Target == target).Value);
        }

        [Fact]
        public void ReviveRaisesTheFallenAllyAndNeedsOne()
        {
            var skill = SkillOf(SkillEffectType.Revive);
            float rate = Effect<ReviveSkillEffectData>(skill).HpRate;

            // With nobody fallen, reviving throws.
            Assert.Throws<InvalidOperationException>(() => Use(skill));

            _ally.Stats.TakeDamage(_ally.Stats.HpMax);
            Use(skill);

            Assert.False(_ally.IsDead);
            // With HpMax 40 and rate 0.25, HP comes back at 10; the clamp keeps it between 1 and
            // HpMax.
            Assert.Equal(Math.Clamp((int)Math.Round(_ally.Stats.HpMax * rate), 1, _ally.Stats.HpMax), _ally.Stats.Hp);
        }

        [Fact]
        public void StatusAilmentLandsWhenTheRollIsWithinItsRate()
        {
            var skill = SkillOf(SkillEffectType.StatusAilment, s => Effect<StatusAilmentSkillEffectData>(s).SuccessRatePercent < 100);
            var ailment = Effect<StatusAilmentSkillEffectData>(skill);

            // FixedRandom clamps the roll into the asked range. A roll one above the rate misses
            // and a roll equal to the rate lands, so a roll at or below the rate succeeds.
            var missed = Use(skill, ailment.SuccessRatePercent + 1);
            Assert.False(missed.EffectResults[0].IsSuccess);
            Assert.Equal(0, _enemy.StatusAilments.Count);

            var landed = Use(skill, ailment.SuccessRatePercent);
            Assert.True(landed.EffectResults[0].IsSuccess);
            Assert.True(_enemy.StatusAilments.TryGet(ailment.AilmentType, out var state));
            Assert.Equal(ailment.DurationTurns, state.RemainingTurns);
            Assert.Equal(_user.InstanceID, state.SourceInstanceID);
        }

        [Fact]
        public void NoneEffectRunsOnceWithoutATargetAndChangesNothing()
        {
            // A None skill reports exactly one successful result and leaves the enemy's HP
            // unchanged.
            var skill = SkillOf(SkillEffectType.None);
            int hp = _enemy.Stats.Hp;

            var result = Use(skill);

            var effect = Assert.Single(result.EffectResults);
            Assert.Equal(SkillEffectType.None, effect.EffectType);
            Assert.True(effect.IsSuccess);
            Assert.Equal(hp, _enemy.Stats.Hp);
        }

        [Fact]
        public void AnEffectTypeWithoutExecutorFails()
        {
            var skill = SkillOf(SkillEffectType.Damage, s => s.TargetTeam == SkillTargetTeam.Enemy);
            // With false the registry is empty, so looking up the Damage executor throws.
            var executor = new SkillExecutor(new SkillTargetResolver(new FixedRandom(0)), new SkillEffectExecutorRegistry(false));

            Assert.Throws<KeyNotFoundException>(() => executor.Execute(
                skill, new SkillExecutionContext(_user, skill, new List<SkillBattleCharacter> { _user, _enemy }, _enemy)));
        }
    }
}
