// Shared setup: the shipped tables loaded once, battlers made from them, a fresh save folder,
// and fixed random sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;
using Lib.Basic;
using UniqueLib.Excel2;
using Xunit;

// The engine stand-in is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    internal static class Shipped
    {
        private static readonly ResourcesFileLoader Loader = new ResourcesFileLoader();
        private static CharacterDataDatabase _characters;
        private static SkillDataDatabase _skills;
        private static CharacterTraitDataDatabase _traits;
        private static ItemDataDatabase _items;

        public static T Load<T>(string path) where T : class, IExcelTable
            => ExcelTableLoader.LoadFromPath<T>(Loader, path);

        public static CharacterDataDatabase Characters
            => _characters ??= new CharacterDataDatabase(Load<CharacterDataTable>("Data/Character"));
        public static SkillDataDatabase Skills
            => _skills ??= new SkillDataDatabase(Load<SkillDataTable>("Data/Skill"));
        public static CharacterTraitDataDatabase Traits
            => _traits ??= new CharacterTraitDataDatabase(Load<CharacterTraitDataTable>("Data/Trait"));
        public static ItemDataDatabase Items
            => _items ??= new ItemDataDatabase(Load<ItemDataTable>("Data/Item"));

        /// <summary>A shipped character rebuilt from its own row with its traits left out, so no trait moves the numbers.</summary>
        public static CharacterData WithoutTraits(string id)
        {
            var table = Load<CharacterDataTable>("Data/Character");
            int row = table.Rows.ToList().FindIndex(r => r.GetString(CharacterDataColumn.ID) == id);
            return new CharacterData(new CharacterDataTable(WithCell(table, row, CharacterDataColumn.TraitIDs, "")).Rows[row]);
        }

        /// <summary>The table's grid with one cell of the data row <paramref name="row"/> replaced.</summary>
        public static string[,] WithCell<TColumn>(AbstractExcelTable<TColumn> table, int row, TColumn column, string value)
            where TColumn : struct, Enum
        {
            var cells = (string[,])table.RawCells.Clone();
            cells[table.Rows[row].RowIndex, Convert.ToInt32(column)] = value;
            return cells;
        }

        public static SkillBattleCharacter Battler(CharacterData data, SkillBattleTeam team)
        {
            var owned = CharacterStatsFactory.CreateOwnedCharacter(data, CharacterPotentialRank.Gold);
            return new SkillBattleCharacter(new CharacterBattleData(owned, data), team, Traits, Items);
        }
    }

    /// <summary>Always answers the same roll, held inside the asked range.</summary>
    internal sealed class FixedRandom : ISkillRandom
    {
        private readonly int _value;
        public FixedRandom(int value) { _value = value; }
        public int Range(int minInclusive, int maxExclusive) => Math.Clamp(_value, minInclusive, maxExclusive - 1);
    }

    /// <summary>A fresh folder named by GAME_DATA_DIR for the test's lifetime.</summary>
    internal sealed class TempDataDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

        public TempDataDir()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path);
            UnityEngine.StandInPlayer.Reset();
        }

        public void Dispose()
        {
            UnityEngine.StandInPlayer.Reset();
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
            Directory.Delete(Path, true);
        }
    }
}
