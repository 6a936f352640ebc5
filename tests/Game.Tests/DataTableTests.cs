/*
 * Loads the shipped data tables through Shipped and checks three things: that their rows parse,
 * that every ID the code or another table refers to exists, and that broken cells fail with a
 * telling error. Most tests read the ready databases Shipped exposes. Others load a raw table with
 * Shipped.Load and build their own database from it. The broken-row and validator tests build a
 * table from Shipped.WithCell with one cell replaced, then check either the exception type and
 * message or the validator's report.
 */
using System;
using System.Linq;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;
using Game.Map;
using Xunit;

namespace Game.Tests
{
    public class DataTableTests
    {
        [Fact]
        public void CharacterTableHoldsTheStageEnemiesAndAnEvolvingLine()
        {
            var db = Shipped.Characters;

            foreach (var id in new[] { "Slime_Blue", "Slime_Turquoise", "Mimic", "Terun", "GirlKnight", "DarkElf", "KumoMusume", "Mao" })
                Assert.NotNull(db.GetData(id));
            // Only the first evolving character is checked here;
            // CharactersReferOnlyToRowsThatExist checks all of them.
            var evolving = db.Datas.First(d => d.CanEvolution);
            Assert.NotNull(db.GetData(evolving.EvolutionCharacterID));
            Assert.Contains(db.Datas, d => d.HasItemDrop);
            Assert.Contains(db.Datas, d => d.Traits.Count > 0);
        }

        [Fact]
        public void SkillTableHoldsTheSkillsTheCodeNamesAndEveryEffectType()
        {
            var db = Shipped.Skills;

            foreach (var id in new[] { "こうげき", "ミス", "ダイス+1", "ダイス-3", "ようすをみる" })
                Assert.NotNull(db.GetData(id));
            // Every value of SkillEffectType must be carried by at least one skill, so a new enum
            // value with no skill row fails here.
            foreach (SkillEffectType type in Enum.GetValues(typeof(SkillEffectType)))
                Assert.Contains(db.Datas, s => s.HasEffect(type));
            // The validator returns a collection of error messages, and an empty one means every
            // skill passed.
            Assert.Empty(SkillDataValidator.ValidateSkillSettings(db));
        }

        [Fact]
        public void ItemTableHoldsTheShuffleItemsTheElixirAndEquipment()
        {
            var db = Shipped.Items;

            // The shuffle item IDs plus the elixir must all resolve.
            foreach (var id in ReelSkillShuffleItemIDs.All.Append("kiwami_elixir"))
                Assert.NotNull(db.GetData(id));
            Assert.Contains(db.Datas, i => i.IsEquipment);
        }

        [Fact]
        public void TraitTableRowsLoadAsKnownTraits()
        {
            var table = Shipped.Load<CharacterTraitDataTable>("Data/Trait");
            var db = new CharacterTraitDataDatabase(table);

            Assert.NotEmpty(table.Rows);
            foreach (var row in table.Rows)
            {
                var sheet = new CharacterTraitData(row);
                Assert.NotEqual(CharacterTraitType.None, sheet.TraitType);
                // The database maps a trait type back to its ID. If two rows shared a type, one of
                // them would fail this check unless their IDs matched.
                Assert.Equal(sheet.ID, db.GetData(sheet.TraitType).ID);
            }
        }

        [Fact]
        public void JapanMapTableHoldsTheFortySevenStages()
        {
            var table = Shipped.Load<MapDataTable_Japan>("Data/Map/Japan");
            // IDs are trimmed, so padding in a cell neither hides an empty ID nor makes two equal
            // IDs differ.
            var ids = table.Rows.Select(r => r.GetString(MapDataColumn.ID).Trim()).ToList();

            Assert.Equal(47, ids.Count);
            Assert.DoesNotContain(ids, string.IsNullOrEmpty);
            // Forty-seven distinct IDs out of forty-seven rows means no duplicates.
            Assert.Equal(47, ids.Distinct().Count());
        }

        [Fact]
        public void FusionTableBuildsRecipesThatMatchInEitherOrder()
        {
            var db = new CharacterFusionDatabase(Shipped.Load<CharacterFusionTable>("Data/Fusion"));

            foreach (var recipe in db.Datas)
            {
                // Looking a recipe up with its materials swapped must return the same recipe.
                Assert.True(db.TryGetData(recipe.MaterialB, recipe.MaterialA, out var swapped));
                Assert.Equal(recipe.Key, swapped.Key);
                if (recipe.ResultIsCharacter)
                    Assert.NotNull(Shipped.Characters.GetData(recipe.ResultID));
                else
                    Assert.NotNull(Shipped.Items.GetData(recipe.ResultID));
            }
            Assert.Contains(db.Datas, r => r.ResultIsCharacter);
            Assert.Contains(db.Datas, r => r.ResultIsItem);
            // At least one recipe has a valid transform base, the kind that changes a character in
            // place.
            Assert.Contains(db.Datas, r => r.GetTransformBase().IsValid);
            // Recipe keys must be unique, otherwise one recipe would shadow another.
            Assert.Equal(db.Datas.Count, db.Datas.Select(r => r.Key).Distinct().Count());
            // An unknown item paired with a real material finds no recipe.
            Assert.False(db.TryGetData(FusionMaterial.Item("no_such_item"), db.Datas[0].MaterialA, out _));
        }

        [Fact]
        public void CharactersReferOnlyToRowsThatExist()
        {
            var characters = Shipped.Characters;
            var table = Shipped.Load<CharacterDataTable>("Data/Character");

            foreach (var row in table.Rows)
                foreach (var name in row.GetString(CharacterDataColumn.TraitIDs).Split(';', '；', StringSplitOptions.RemoveEmptyEntries))
                    Assert.NotEqual(CharacterTraitType.None, CharacterTraitTypeUtility.Parse(name));
            Assert.Empty(SkillDataValidator.ValidateCharacterLearnableSkills(characters, Shipped.Skills));
            foreach (var c in characters.Datas)
            {
                Assert.All(c.InitialSkillIDs, id => Assert.NotNull(Shipped.Skills.GetData(id)));
                // An empty special skill ID means the character has none, and that is not looked
                // up.
                if (c.SpecialSkillID.Length > 0)
                    Assert.NotNull(Shipped.Skills.GetData(c.SpecialSkillID));
                if (c.CanEvolution)
                    Assert.NotNull(characters.GetData(c.EvolutionCharacterID));
                Assert.All(c.Traits, t => Assert.NotNull(Shipped.Traits.GetData(t)));
                Assert.All(c.ItemDrops, drop => Assert.NotNull(Shipped.Items.GetData(drop.ItemID)));
            }
        }

        [Fact]
        public void BrokenRowsFailWithTheirTablesError()
        {
            var characters = Shipped.Load<CharacterDataTable>("Data/Character");
            var skills = Shipped.Load<SkillDataTable>("Data/Skill");
            var traits = Shipped.Load<CharacterTraitDataTable>("Data/Trait");
            var items = Shipped.Load<ItemDataTable>("Data/Item");
            var fusions = Shipped.Load<CharacterFusionTable>("Data/Fusion");
            string firstItemID = items.Rows[0].GetString(ItemDataColumn.ID);

            var rarity = Assert.Throws<FormatException>(() => new CharacterDataDatabase(
                new CharacterDataTable(Shipped.WithCell(characters, 0, CharacterDataColumn.Rarity, "Rainbow"))));
            Assert.Contains("CharacterRarity", rarity.Message);
            var hp = Assert.Throws<InvalidOperationException>(() => new CharacterDataDatabase(
                new CharacterDataTable(Shipped.WithCell(characters, 0, CharacterDataColumn.HpMin, "100000"))));
            Assert.Contains("HpMin", hp.Message);
            var effect = Assert.Throws<FormatException>(() => new SkillDataDatabase(
                new SkillDataTable(Shipped.WithCell(skills, 0, SkillDataColumn.Effects, "Damage: x, Physical"))));
            Assert.Contains("Invalid float parameter", effect.Message);
            var trait = Assert.Throws<InvalidOperationException>(() => new CharacterTraitDataDatabase(
                new CharacterTraitDataTable(Shipped.WithCell(traits, 0, CharacterTraitDataColumn.ID, " "))));
            Assert.Contains("Trait ID is empty", trait.Message);
            var item = Assert.Throws<InvalidOperationException>(() => new ItemDataDatabase(
                new ItemDataTable(Shipped.WithCell(items, 1, ItemDataColumn.ID, firstItemID))));
            Assert.Contains("Duplicate item ID", item.Message);
            var fusion = Assert.Throws<FormatException>(() => new CharacterFusionDatabase(
                new CharacterFusionTable(Shipped.WithCell(fusions, 0, CharacterFusionColumn.ResultKind, "Monster"))));
            Assert.Contains("FusionMaterialKind", fusion.Message);
        }

        [Fact]
        public void SkillValidatorReportsAReviveThatTargetsTheLiving()
        {
            var table = Shipped.Load<SkillDataTable>("Data/Skill");
            // The index found in Datas is used as the row index into the raw table, so this relies
            // on the database keeping the rows' order.
            int revive = Shipped.Skills.Datas.ToList().FindIndex(s => s.HasEffect(SkillEffectType.Revive));

            // A revive aimed at the living still loads; it is the validator, not the constructor,
            // that reports it.
            var db = new SkillDataDatabase(new SkillDataTable(Shipped.WithCell(table, revive, SkillDataColumn.TargetState, "Alive")));

            Assert.Contains(SkillDataValidator.ValidateSkillSettings(db), e => e.StartsWith("Revive skill TargetState should be Dead"));
        }
    }
}
