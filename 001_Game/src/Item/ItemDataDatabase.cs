/*
 * Indexes every row of an ItemDataTable as ItemData, keeping row order in Datas and a
 * case-sensitive ordinal dictionary for lookups. Loading fails on the first invalid row or
 * repeated ID. Every lookup trims the requested ID, because the stored IDs are already trimmed.
 */
using System;
using System.Collections.Generic;

namespace Game.Item
{
    public sealed class ItemDataDatabase
    {
        private readonly Dictionary<string, ItemData> _dataByID;
        private readonly List<ItemData> _datas;

        public IReadOnlyList<ItemData> Datas => _datas;

        public ItemDataDatabase(ItemDataTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            _dataByID = new Dictionary<string, ItemData>(StringComparer.Ordinal);
            _datas = new List<ItemData>();

            for (int i = 0; i < table.Rows.Count; i++)
            {
                ItemData data = new ItemData(table.Rows[i]);

                // IDs are compared after trimming and with case, so "Potion" and "potion" are
                // different items while " potion" duplicates "potion".
                if (_dataByID.ContainsKey(data.ID))
                {
                    throw new InvalidOperationException(
                        "Duplicate item ID: " + data.ID);
                }

                _dataByID.Add(data.ID, data);
                _datas.Add(data);
            }
        }

        public ItemData GetData(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            _dataByID.TryGetValue(id.Trim(), out ItemData data);
            return data;
        }

        public ItemData GetRequiredData(string id)
        {
            ItemData data = GetData(id);

            if (data != null)
            {
                return data;
            }

            // Same lookup as GetData, but a blank or unknown ID throws instead of returning null.
            throw new KeyNotFoundException(
                "Item data was not found. ID: " + id);
        }

        public bool TryGetData(string id, out ItemData data)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                data = null;
                return false;
            }

            return _dataByID.TryGetValue(id.Trim(), out data);
        }
    }
}
