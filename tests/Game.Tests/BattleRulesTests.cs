/*
 * Checks battle rules directly, without any view: reshuffling one skill of a reel, choosing enemy
 * item drops, and stacking and expiring status ailments. The reel tests build save data for one
 * shipped character through two helpers and compare the planned and applied skills against the
 * shipped skill costs. The drop test feeds the resolver a fixed queue of rolls so that each roll
 * can be traced. The ailment tests drive a StatusAilmentCollection directly and read its types,
 * states and Changed events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Battle;
using Game.Battle.StatusAilment;
using Game.Character;
using Game.Item;
using Xunit;

namespace Game.Tests
{
    public class BattleRulesTests
    {
        /// <summary>
        /// Picks the first shipped character that can learn at least two skills, at least one of
        /// which costs more than zero, so that a reel's capacity can be filled exactly; First
        /// throws if no character qualifies.
        /// </summary>
        private static readonly CharacterData Learner = Shipped.Characters.Datas.First(d => d.LearnableSkillIDs.Count >= 2
            && d.LearnableSkillIDs.Any(id => Shipped.Skills.GetRequiredData(id).Cost > 0));

        private static OwnedCharacterSaveData OwnedWithReels(int reelCapacity, IEnumerable<string> skills)
        {
            // The same reelCapacity is passed in all four trailing stat positions, and every other
            // stat is fixed.
            var stats = new CharacterSaveStats(1, 0, CharacterPotentialRank.Silver, Learner.CharacterRarity, 100, 10, 10, 10,
                reelCapacity, reelCapacity, reelCapacity, reelCapacity);
            return new OwnedCharacterSaveData(Learner.ID, stats, skills);
        }

        /// <summary>
        /// Hands out the learnable skills round robin: with three learnable skills and a count of
        /// 6, it yields a, b, c, a, b, c.
        /// </summary>
        private static IEnumerable<string> Cycled(int count)
            => Enumerable.Range(0, count).Select(i => Learner.LearnableSkillIDs[i % Learner.LearnableSkillIDs.Count]);

        [Fact]
        public void ReelShuffleChangesOneSkillOfTheChosenReelWithinItsCapacity()
        {
            string costly = Learner.LearnableSkillIDs.First(id => Shipped.Skills.GetRequiredData(id).Cost > 0);
            // Six copies of the costly skill sum exactly to this capacity (cost 2 gives 12), so
            // reel 1 starts full and any single change has to fit within that sum.
            int capacity = 6 * Shipped.Skills.GetRequiredData(costly).Cost;
            var owned = OwnedWithReels(capacity, Cycled(6).Concat(Enumerable.Repeat(costly, 6)));
            string[] before = owned.SkillIDs.ToArray();

            string[] plan = null;
            // Plans are drawn at random, so thirty draws are checked: each changes exactly one of
            // the six slots, to a learnable skill, without going over the capacity.
            for (int i = 0; i < 30; i++)
            {
                Assert.True(ReelSkillShuffleService.TryCreatePlan(owned, Learner, Shipped.Skills, 1, out plan, out _, out _));
                int slot = Assert.Single(Enumerable.Range(0, 6), s => plan[s] != costly);
                Assert.Contains(plan[slot], Learner.LearnableSkillIDs);
                Assert.True(plan.Sum(id => Shipped.Skills.GetRequiredData(id).Cost) <= capacity);
            }
            ReelSkillShuffleService.ApplyPlan(owned, 1, plan);

            // Reel 0 keeps its first six skills and reel 1 becomes the last plan.
            Assert.Equal(before.Take(6).Concat(plan), owned.SkillIDs);
        }

        [Fact]
        public void ReelShuffleRefusesReelsNotOwnedAndPlansThatDoNotFit()
        {
            // Twelve skills fill reels 0 and 1 only, so reel 2 is not owned.
            var owned = OwnedWithReels(100, Cycled(12));

            Assert.Throws<InvalidOperationException>(() => ReelSkillShuffleService.ApplyPlan(owned, 2, new string[6]));
            Assert.Throws<ArgumentException>(() => ReelSkillShuffleService.ApplyPlan(owned, 0, new string[5]));

            string costly = Learner.LearnableSkillIDs.First(id => Shipped.Skills.GetRequiredData(id).Cost > 0);
            // With capacity 0 and a reel of costly skills, no single change can fit, so the plan
            // stays null and the message is returned.
            var full = OwnedWithReels(0, Enumerable.Repeat(costly, 6));
            Assert.False(ReelSkillShuffleService.TryCreatePlan(full, Learner, Shipped.Skills, 0, out var plan, out _, out string error));
            Assert.Null(plan);
            Assert.Equal("1ワザだけ変更してキャパシティ内に収まる候補がありません。", error);
        }

        [Fact]
        public void EachEnemyDropsAtMostItsFirstItemWhoseRollIsUnderTheRate()
        {
            var shipped = Shipped.Characters.Datas.First(d => d.HasItemDrop);
            // Four rolls, consumed in order: e1 skips the empty item ID without a roll, misses a
            // (30 is not under 30) and gets b (49 < 50); the null input is skipped; e2 gets a on
            // 29 and never rolls for b; e3 gets its first shipped drop on 0. Assert.Empty then
            // proves no extra roll was drawn.
            var rolls = new Queue<int>(new[] { 30, 49, 29, 0 });
            var inputs = new List<BattleItemDropInput>
            {
                new BattleItemDropInput("e1", "A", new[] { new CharacterItemDrop("", 100), new CharacterItemDrop("a", 30), new CharacterItemDrop("b", 50) }),
                null,
                new BattleItemDropInput("e2", "B", new[] { new CharacterItemDrop("a", 30), new CharacterItemDrop("b", 50) }),
                new BattleItemDropInput("e3", shipped.Name, shipped.ItemDrops),
            };

            var drops = new BattleItemDropResolver().Resolve(inputs, (min, max) => rolls.Dequeue());

            Assert.Equal(new[] { "e1:b", "e2:a", "e3:" + shipped.ItemDrops[0].ItemID }, drops.Select(d => d.EnemyInstanceID + ":" + d.ItemID));
            Assert.Empty(rolls);
        }

        [Fact]
        public void PoisonsExcludeEachOtherAndReapplyingReplacesTheTurns()
        {
            var ailments = new StatusAilmentCollection();

            // Super poison replaces plain poison, and reapplying it sets its turns to the new 2
            // instead of adding them or keeping 3.
            ailments.Apply(StatusAilmentType.Poison, 5);
            ailments.Apply(StatusAilmentType.SuperPoison, 3);
            ailments.Apply(StatusAilmentType.SuperPoison, 2);

            Assert.Equal(new[] { StatusAilmentType.SuperPoison }, ailments.GetTypes());
            Assert.True(ailments.TryGet(StatusAilmentType.SuperPoison, out var state));
            Assert.Equal(2, state.RemainingTurns);
            Assert.Throws<ArgumentException>(() => ailments.Apply(StatusAilmentType.None, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => ailments.Apply(StatusAilmentType.Sleep, 0));
        }

        [Fact]
        public void TurnsRunOutOnlyForAilmentsHeldSinceTheTurnStarted()
        {
            var ailments = new StatusAilmentCollection();
            // Sleep, paralysis and confusion each start with one turn; confusion is applied again
            // after the snapshot, so ConsumeTurn leaves it untouched and only sleep and paralysis
            // run out.
            ailments.Apply(StatusAilmentType.Sleep, 1);
            ailments.Apply(StatusAilmentType.Paralysis, 1);
            ailments.Apply(StatusAilmentType.Confusion, 1);
            var turnStart = ailments.GetStates();
            ailments.Apply(StatusAilmentType.Confusion, 1);
            int changes = 0;
            // The handler is attached after every Apply, so the two counted changes come from
            // ConsumeTurn and RemoveExpired.
            ailments.Changed += () => changes++;

            ailments.ConsumeTurn(turnStart);
            var expired = ailments.RemoveExpired();

            Assert.Equal(new[] { StatusAilmentType.Paralysis, StatusAilmentType.Sleep }, expired.Select(s => s.Type));
            Assert.Equal(new[] { StatusAilmentType.Confusion }, ailments.GetTypes());
            Assert.Equal(2, changes);
        }
    }
}
