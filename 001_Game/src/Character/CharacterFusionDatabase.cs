/*
 * Builds a recipe from each table row and indexes it by its material-pair key, while also keeping
 * the recipes in row order. A material pair may appear only once, in either order. Because of
 * that, a lookup can try both orders and still find at most one recipe.
 */
using System;
using System.Collections.Generic;

namespace Game.Character
{
    /// <summary>
    /// All fusion recipes, looked up by their material pair in either order.
    /// </summary>
    public sealed class CharacterFusionDatabase
    {
        private readonly Dictionary<string, CharacterFusionData> _dataByKey =
            new Dictionary<string, CharacterFusionData>(StringComparer.Ordinal);
        private readonly List<CharacterFusionData> _datas = new List<CharacterFusionData>();

        public IReadOnlyList<CharacterFusionData> Datas => _datas;

        public CharacterFusionDatabase(CharacterFusionTable table)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            for (int i = 0; i < table.Rows.Count; i++)
            {
                var data = new CharacterFusionData(table.Rows[i]);
                // The swapped key is checked too, so a row B+A after a row A+B is rejected. Any
                // bad row stops the whole build.
                if (_dataByKey.ContainsKey(data.Key) || _dataByKey.ContainsKey($"{data.MaterialB}+{data.MaterialA}"))
                    throw new InvalidOperationException("Duplicate fusion recipe: " + data.Key);

                _dataByKey.Add(data.Key, data);
                _datas.Add(data);
            }
        }

        public bool TryGetData(FusionMaterial a, FusionMaterial b, out CharacterFusionData data)
        {
            // The lookup tries the given order first, then the swapped one.
            return _dataByKey.TryGetValue($"{a}+{b}", out data) || _dataByKey.TryGetValue($"{b}+{a}", out data);
        }
    }
}
