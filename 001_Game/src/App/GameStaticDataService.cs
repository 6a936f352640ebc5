/*
 * Loads the game's fixed data tables from Resources through an Excel table loader and registers
 * each one in the global DataTables. All but the Japan map table are wrapped in typed database
 * objects exposed as properties. The Japan map rows are also turned into entries, kept both in a
 * list in table order and in an ID-keyed dictionary. LoadAndRegister must run before the
 * properties or GetJapanMapEntry are used; calling it again rebuilds everything.
 */
using System.Collections.Generic;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;
using Game.Map;
using Lib.Basic;
using UnityEngine;
using UniqueLib.Excel2;
using Game.App.Content;

namespace Game.App
{
    public sealed class GameStaticDataService
    {
        /// <summary>
        /// Table order is kept, and rows with blank IDs are left out.
        /// </summary>
        private readonly List<JapanMapEntry> _japanMapEntries = new List<JapanMapEntry>();
        /// <summary>
        /// Ordinal, so lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, JapanMapEntry> _japanMapByID =
            new Dictionary<string, JapanMapEntry>(System.StringComparer.Ordinal);

        public CharacterDataDatabase Characters { get; private set; }
        public ItemDataDatabase Items { get; private set; }
        public CharacterFusionDatabase Fusions { get; private set; }
        public SkillDataDatabase Skills { get; private set; }
        public CharacterTraitDataDatabase Traits { get; private set; }
        public AikotobaRewardDatabase AikotobaRewards { get; private set; }

        public MapDataTable_Japan JapanMapTable { get; private set; }

        public IReadOnlyList<JapanMapEntry> JapanMapEntries => _japanMapEntries;

        public void LoadAndRegister()
        {
            var fileLoader = new ResourcesFileLoader();

            var characterTable = ExcelTableLoader.LoadFromPath<CharacterDataTable>(fileLoader, "Data/Character");
            var itemTable = ExcelTableLoader.LoadFromPath<ItemDataTable>(fileLoader, "Data/Item");
            var fusionTable = ExcelTableLoader.LoadFromPath<CharacterFusionTable>(fileLoader, "Data/Fusion");
            var skillTable = ExcelTableLoader.LoadFromPath<SkillDataTable>(fileLoader, "Data/Skill");
            var traitTable = ExcelTableLoader.LoadFromPath<CharacterTraitDataTable>(fileLoader, "Data/Trait");
            var aikotobaTable = ExcelTableLoader.LoadFromPath<AikotobaDataTable>(fileLoader, "Data/Aikotoba");

            // このプロジェクトでは、テーブルごとに固定パスで読み込む。
            var japanMapTable = ExcelTableLoader.LoadFromPath<MapDataTable_Japan>(fileLoader, "Data/Map/Japan");

            DataTables.Register(characterTable);
            DataTables.Register(itemTable);
            DataTables.Register(fusionTable);
            DataTables.Register(skillTable);
            DataTables.Register(traitTable);
            DataTables.Register(aikotobaTable);

            DataTables.Register(japanMapTable);

            Characters = new CharacterDataDatabase(characterTable);
            Items = new ItemDataDatabase(itemTable);
            Fusions = new CharacterFusionDatabase(fusionTable);
            Skills = new SkillDataDatabase(skillTable);
            Traits = new CharacterTraitDataDatabase(traitTable);
            AikotobaRewards = new AikotobaRewardDatabase(aikotobaTable);

            JapanMapTable = japanMapTable;
            // Cleared first so a repeated load does not accumulate entries.
            _japanMapEntries.Clear();
            _japanMapByID.Clear();

            for (var i = 0; i < japanMapTable.Rows.Count; i++)
            {
                var entry = new JapanMapEntry(japanMapTable.Rows[i]);

                if (string.IsNullOrWhiteSpace(entry.ID))
                {
                    continue;
                }

                _japanMapEntries.Add(entry);
                // The indexer overwrites duplicates instead of throwing. With two rows sharing an
                // ID, both stay in the list but lookup returns the later one.
                _japanMapByID[entry.ID] = entry;
            }
        }

        public JapanMapEntry GetJapanMapEntry(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // Only the argument is trimmed, not the stored keys: " X " finds an entry stored as
            // "X", but not one stored with spaces. An unknown ID returns null.
            _japanMapByID.TryGetValue(id.Trim(), out var entry);
            return entry;
        }
    }
}
