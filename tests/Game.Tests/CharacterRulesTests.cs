/*
 * Checks the character rules apart from any battle. It covers how experience raises levels and
 * grows stats under the default CharacterLevelUpSettings, how CharacterStatsFactory rolls stats
 * inside each potential rank's share of a range, how evolution carries each stat to the same place
 * in the next character's ranges, how potential rates get fixed, and which ranks each source can
 * draw. Most tests work on the first shipped character's data. The tests that count or compare
 * random draws seed UnityEngine.Random first so the draws repeat.
 */
using System.Linq;
using Game.Character;
using Xunit;

namespace Game.Tests
{
    public class CharacterRulesTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so every test gets fresh default settings and the
        /// first shipped character's data.
        /// </summary>
        private readonly CharacterLevelUpSettings _settings = new CharacterLevelUpSettings();
        private readonly CharacterData _data = Shipped.Characters.Datas[0];

        private OwnedCharacterSaveData NewOwned(CharacterPotentialRank rank = CharacterPotentialRank.Silver)
            => CharacterStatsFactory.CreateOwnedCharacter(_data, rank);

        /// <summary>
        /// Level, the four stats and the four reel capacities in one array, so Assert.Equal
        /// compares them all at once; Exp and rank are left out.
        /// </summary>
        private static int[] StatsOf(CharacterSaveStats s)
            => new[] { s.Level, s.HpMax, s.PhysicalAttack, s.MagicAttack, s.Speed, s.Reel1SlotCapacity, s.Reel2SlotCapacity, s.Reel3SlotCapacity, s.Reel4SlotCapacity };

        [Fact]
        public void ExperienceRaisesOneLevelAtMostAndKeepsTheRest()
        {
            var owned = NewOwned();
            int forLevel3 = _settings.GetRequiredTotalExpForLevel(3);

            // The whole total for level 3 is given at once, yet the call stops at level 2 and
            // keeps all of it as Exp.
            var first = CharacterLevelUpCalculator.AddExperience(owned, _data, forLevel3, _settings);
            Assert.Equal(2, first.NewLevel);
            Assert.Equal(forLevel3, owned.Stats.Exp);

            // Adding 0 then lifts to level 3, since the Exp held already reaches that total.
            var second = CharacterLevelUpCalculator.AddExperience(owned, _data, 0, _settings);
            Assert.Equal(3, second.NewLevel);
        }

        [Fact]
        public void ExperienceBelowTheThresholdOrAtLevelThirtyGrowsNothing()
        {
            var owned = NewOwned();
            int[] before = StatsOf(owned.Stats);
            int short1 = _settings.GetRequiredTotalExpForLevel(2) - 1;

            var result = CharacterLevelUpCalculator.AddExperience(owned, _data, short1, _settings);
            // A negative amount changes nothing: Exp is still short1 after both calls.
            CharacterLevelUpCalculator.AddExperience(owned, _data, -50, _settings);

            Assert.False(result.HasLevelUp);
            Assert.Equal(short1, owned.Stats.Exp);
            Assert.Equal(before, StatsOf(owned.Stats));

            // Grown straight to level 30; from there 1000 more Exp is stored but no stat moves.
            CharacterLevelUpCalculator.ApplyGrowthThroughLevel(owned, _data, 30, _settings);
            int[] atMax = StatsOf(owned.Stats);
            int exp = owned.Stats.Exp;
            CharacterLevelUpCalculator.AddExperience(owned, _data, 1000, _settings);
            Assert.Equal(atMax, StatsOf(owned.Stats));
            Assert.Equal(exp + 1000, owned.Stats.Exp);
        }

        [Fact]
        public void LevelUpKeepsEachStatAtItsPotentialRateAndLeavesTheReels()
        {
            var owned = NewOwned(CharacterPotentialRank.Gold);
            var s = owned.Stats;
            int[] reels = { s.Reel1SlotCapacity, s.Reel2SlotCapacity, s.Reel3SlotCapacity, s.Reel4SlotCapacity };

            CharacterLevelUpCalculator.AddExperience(owned, _data, _settings.GetRequiredTotalExpForLevel(2), _settings);

            // After the level-up the rates are fixed, and each stat equals its level-2 range
            // evaluated at that rate.
            Assert.True(s.HasFixedPotentialRates);
            Assert.Equal(CharacterLevelUpCalculator.GetStatusRangeAtLevel(_data.Hp, _settings.HpGrowth, 2).Evaluate(s.HpPotentialRate), s.HpMax);
            Assert.Equal(CharacterLevelUpCalculator.GetStatusRangeAtLevel(_data.PhysicalAttack, _settings.PhysicalAttackGrowth, 2).Evaluate(s.PhysicalPotentialRate), s.PhysicalAttack);
            Assert.Equal(CharacterLevelUpCalculator.GetStatusRangeAtLevel(_data.MagicAttack, _settings.MagicAttackGrowth, 2).Evaluate(s.MagicPotentialRate), s.MagicAttack);
            Assert.Equal(CharacterLevelUpCalculator.GetStatusRangeAtLevel(_data.Speed, _settings.SpeedGrowth, 2).Evaluate(s.SpeedPotentialRate), s.Speed);
            Assert.Equal(reels, new[] { s.Reel1SlotCapacity, s.Reel2SlotCapacity, s.Reel3SlotCapacity, s.Reel4SlotCapacity });
        }

        [Fact]
        public void GrowthThroughALevelMatchesLevellingStepByStep()
        {
            var replayed = NewOwned();
            var s = replayed.Stats;
            // A copy of the fresh roll at level 1 with 0 Exp, so both characters start from the
            // same stats.
            var stepped = new OwnedCharacterSaveData(_data.ID, new CharacterSaveStats(1, 0, s.PotentialRank, s.CharaRarity,
                s.HpMax, s.PhysicalAttack, s.MagicAttack, s.Speed, s.Reel1SlotCapacity, s.Reel2SlotCapacity, s.Reel3SlotCapacity, s.Reel4SlotCapacity), _data.InitialSkillIDs);

            CharacterLevelUpCalculator.ApplyGrowthThroughLevel(replayed, _data, 6, _settings);
            // Five calls, each topping Exp up to the next level's total, must match the single
            // growth to level 6, Exp included.
            for (int level = 2; level <= 6; level++)
                CharacterLevelUpCalculator.AddExperience(stepped, _data, _settings.GetRequiredTotalExpForLevel(level) - stepped.Stats.Exp, _settings);

            Assert.Equal(StatsOf(replayed.Stats), StatsOf(stepped.Stats));
            Assert.Equal(_settings.GetRequiredTotalExpForLevel(6), replayed.Stats.Exp);
        }

        [Fact]
        public void FactoryRollsEveryStatInsideItsRanksQuarter()
        {
            // Hp, the two attacks, Speed and the first reel, each checked against its own range.
            var ranges = new[] { _data.Hp, _data.PhysicalAttack, _data.MagicAttack, _data.Speed,
                new CharacterStatRange(_data.Reel1SlotCapacityMin, _data.Reel1SlotCapacityMax) };
            void AssertInsideItsRanksQuarter(CharacterSaveStats stats)
            {
                // lo and hi bound the rank's rates; each value must lie between its range
                // evaluated at lo and at hi.
                CharacterPotentialRankUtility.GetRateRange(stats.PotentialRank, out float lo, out float hi);
                int[] values = { stats.HpMax, stats.PhysicalAttack, stats.MagicAttack, stats.Speed, stats.Reel1SlotCapacity };
                for (int i = 0; i < ranges.Length; i++)
                    Assert.InRange(values[i], ranges[i].Evaluate(lo), ranges[i].Evaluate(hi));
            }

            // Twenty unseeded rolls for each rank; a fresh roll keeps its rank and the character's
            // rarity and has no fixed rates yet.
            foreach (CharacterPotentialRank rank in System.Enum.GetValues(typeof(CharacterPotentialRank)))
            {
                for (int roll = 0; roll < 20; roll++)
                {
                    var stats = CharacterStatsFactory.CreateSaveStats(_data, rank);
                    AssertInsideItsRanksQuarter(stats);
                    Assert.Equal(rank, stats.PotentialRank);
                    Assert.Equal(_data.CharacterRarity, stats.CharaRarity);
                    Assert.False(stats.HasFixedPotentialRates);
                }
            }

            // A recruit and a fusion roll one rank, keep it and draw every stat from its quarter.
            UnityEngine.Random.InitState(7);
            // Even i draws a Matsu recruit and odd i a fusion; seed 7 makes the 40 draws repeat,
            // and at least two ranks must come out.
            var made = Enumerable.Range(0, 40).Select(i => (i % 2 == 0
                ? CharacterStatsFactory.CreateAcquiredOwnedCharacter(_data, BattleDifficulty.Matsu)
                : CharacterStatsFactory.CreateFusionOwnedCharacter(_data)).Stats).ToList();
            Assert.True(made.Select(s => s.PotentialRank).Distinct().Count() > 1);
            made.ForEach(AssertInsideItsRanksQuarter);
        }

        [Fact]
        public void EvolutionMovesEachStatToTheSamePlaceInTheNextRange()
        {
            var current = Shipped.Characters.Datas.First(d => d.CanEvolution);
            var next = Shipped.Characters.GetRequiredData(current.EvolutionCharacterID);
            // Level 5 after four growth steps, with each stat at an edge of its current range: Hp
            // and magic at the top plus four maximum growths, physical attack and speed at the
            // bottom plus four minimum growths.
            int steps = 4;
            var stats = new CharacterSaveStats(steps + 1, 77, CharacterPotentialRank.Gold, current.CharacterRarity,
                current.HpMax + _settings.HpGrowth.Max * steps, current.PhysicalAttackMin + _settings.PhysicalAttackGrowth.Min * steps,
                current.MagicAttackMax + _settings.MagicAttackGrowth.Max * steps, current.SpeedMin + _settings.SpeedGrowth.Min * steps,
                current.Reel1SlotCapacityMax, current.Reel2SlotCapacityMin, 0, 0);

            // The evolved stats keep level, Exp and rank, take the next character's rarity and sit
            // at the same edge of the next ranges.
            var evolved = CharacterStatsFactory.CreateEvolutionStats(current, next, stats, _settings);

            Assert.Equal(new[] { steps + 1, 77 }, new[] { evolved.Level, evolved.Exp });
            Assert.Equal(CharacterPotentialRank.Gold, evolved.PotentialRank);
            Assert.Equal(next.CharacterRarity, evolved.CharaRarity);
            Assert.Equal(next.HpMax + _settings.HpGrowth.Max * steps, evolved.HpMax);
            Assert.Equal(next.PhysicalAttackMin + _settings.PhysicalAttackGrowth.Min * steps, evolved.PhysicalAttack);
            Assert.Equal(next.MagicAttackMax + _settings.MagicAttackGrowth.Max * steps, evolved.MagicAttack);
            Assert.Equal(next.SpeedMin + _settings.SpeedGrowth.Min * steps, evolved.Speed);
            Assert.Equal(next.Reel1SlotCapacityMax, evolved.Reel1SlotCapacity);
            // A current range without width places the stat at the middle of the rank's quarter.
            CharacterPotentialRankUtility.GetRateRange(CharacterPotentialRank.Gold, out float lo, out float hi);
            Assert.Equal(current.Reel2SlotCapacityMin, current.Reel2SlotCapacityMax);
            // For example, a next range of 10 to 20 with a quarter of 0.5 to 0.75 gives 10 + 10 ×
            // 0.625 = 16.25, rounded to 16.
            Assert.Equal((int)System.Math.Round(next.Reel2SlotCapacityMin + (next.Reel2SlotCapacityMax - next.Reel2SlotCapacityMin) * (lo + hi) / 2,
                System.MidpointRounding.AwayFromZero), evolved.Reel2SlotCapacity);
        }

        [Fact]
        public void PotentialRatesAreFixedOnceFromThePlaceInTheRange()
        {
            // Hp 30, physical 10, magic 5 and speed 40 at Silver, before any rate is fixed.
            var stats = new CharacterSaveStats(1, 0, CharacterPotentialRank.Silver, CharacterRarity.Bronze, 30, 10, 5, 40, 0, 0, 0, 0);

            // 30 in 20 to 40 gives 0.5, 10 in the zero-width 10 to 10 gives 1, 5 below 10 to 20
            // gives 0, and 40 in 0 to 50 gives 0.8.
            stats.EnsurePotentialRates(new CharacterStatRange(20, 40), new CharacterStatRange(10, 10),
                new CharacterStatRange(10, 20), new CharacterStatRange(0, 50));
            // The second call, with other ranges, changes none of them because the rates are
            // already fixed.
            stats.EnsurePotentialRates(new CharacterStatRange(0, 100), new CharacterStatRange(0, 100),
                new CharacterStatRange(0, 100), new CharacterStatRange(0, 100));

            Assert.Equal(new[] { 0.5f, 1f, 0f, 0.8f },
                new[] { stats.HpPotentialRate, stats.PhysicalPotentialRate, stats.MagicPotentialRate, stats.SpeedPotentialRate });
        }

        [Fact]
        public void PlatinumRanksComeOnlyFromMatsuAndFusion()
        {
            // 2000 seeded draws per source.
            UnityEngine.Random.InitState(1234);
            var ume = Enumerable.Range(0, 2000).Select(_ => CharacterStatsFactory.RollAcquiredPotentialRank(BattleDifficulty.Ume)).ToList();
            var take = Enumerable.Range(0, 2000).Select(_ => CharacterStatsFactory.RollAcquiredPotentialRank(BattleDifficulty.Take)).ToList();
            var matsu = Enumerable.Range(0, 2000).Select(_ => CharacterStatsFactory.RollAcquiredPotentialRank(BattleDifficulty.Matsu)).ToList();
            var fusion = Enumerable.Range(0, 2000).Select(_ => CharacterStatsFactory.RollFusionPotentialRank()).ToList();

            Assert.DoesNotContain(CharacterPotentialRank.Platinum, ume);
            Assert.DoesNotContain(CharacterPotentialRank.Platinum, take);
            // Take draws Gold more often than Ume.
            Assert.True(take.Count(r => r == CharacterPotentialRank.Gold) > ume.Count(r => r == CharacterPotentialRank.Gold));
            Assert.Contains(CharacterPotentialRank.Platinum, matsu);
            // Fusion gives exactly four different ranks over its draws.
            Assert.Equal(4, fusion.Distinct().Count());
        }
    }
}
