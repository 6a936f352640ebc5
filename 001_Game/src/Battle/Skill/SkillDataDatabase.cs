/*
 * Loads every row of a SkillDataTable into SkillData objects, keeping them in row order in a list
 * and indexed by ID in a dictionary. Loading throws on the first row with an empty or duplicate
 * ID, so a successfully built database has unique, non-empty IDs. Lookups come in three forms:
 * return null on a miss, throw on a miss, or the Try pattern.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.Skill
{
    public sealed class SkillDataDatabase
    {
        private readonly Dictionary<string, SkillData> _dataByID;
        private readonly List<SkillData> _datas;

        public IReadOnlyList<SkillData> Datas => _datas;

        public SkillDataDatabase(SkillDataTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            // Ordinal comparison makes IDs case-sensitive: "Fire" and "fire" are different skills.
            // IDs are already trimmed by SkillData.
            _dataByID = new Dictionary<string, SkillData>(StringComparer.Ordinal);
            _datas = new List<SkillData>();

            for (int i = 0; i < table.Rows.Count; i++)
            {
                SkillData data = new SkillData(table.Rows[i]);

                if (string.IsNullOrEmpty(data.ID))
                {
                    throw new InvalidOperationException(
                        $"Skill ID is empty. Raw row index: {table.Rows[i].RowIndex}");
                }

                // Checking before Add gives a message that names the duplicate ID and keeps the
                // list and dictionary the same length.
                if (_dataByID.ContainsKey(data.ID))
                {
                    throw new InvalidOperationException("Duplicate skill ID: " + data.ID);
                }

                _dataByID.Add(data.ID, data);
                _datas.Add(data);
            }
        }

        public SkillData GetData(string id)
        {
            // Null or empty IDs return null without a lookup, because Dictionary throws on a null
            // key.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            _dataByID.TryGetValue(id, out SkillData data);
            return data;
        }

        public SkillData GetRequiredData(string id)
        {
            SkillData data = GetData(id);

            if (data != null)
            {
                return data;
            }

            // The same ID is used in the message; a null or empty ID also ends up here.
            throw new KeyNotFoundException("Skill data was not found. ID: " + id);
        }

        public bool TryGetData(string id, out SkillData data)
        {
            if (string.IsNullOrEmpty(id))
            {
                data = null;
                return false;
            }

            return _dataByID.TryGetValue(id, out data);
        }
    }
}
