/*
 * Builds one immutable item record from an Excel row. The trimmed ID is required, the other text
 * columns default to empty, Name falls back to the ID, and the equipment effect column is parsed
 * into an enum.
 */
using System;
using UniqueLib.Excel2;

namespace Game.Item
{
    /// <summary>
    /// 1個分のアイテム固定データです。
    ///
    /// 状態：未所持 / 所持中 / 使用済み は
    /// OwnedItemSaveData 側で管理します。
    /// </summary>
    public sealed class ItemData
    {
        public string ID { get; }
        public string Name { get; }
        public string Description { get; }
        public string ImagePath { get; }

        public bool HasImage
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ImagePath);
            }
        }

        public EquipmentEffectType EquipmentEffect { get; }

        public bool IsEquipment
        {
            get
            {
                return EquipmentEffect != EquipmentEffectType.None;
            }
        }

        public ItemData(ExcelRow<ItemDataColumn> row)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            // An empty or whitespace ID throws with the row index, and since ItemDataDatabase does
            // not catch it, one bad row stops the whole table load.
            ID = row.GetString(ItemDataColumn.ID, "").Trim();

            if (string.IsNullOrWhiteSpace(ID))
            {
                throw new InvalidOperationException(
                    $"Item ID is empty. Raw row index: {row.RowIndex}");
            }

            Name = row.GetString(ItemDataColumn.Name, ID).Trim();
            Description = row.GetString(ItemDataColumn.Description, "").Trim();
            ImagePath = row.GetString(ItemDataColumn.ImagePath, "").Trim();
            // Parse does its own trimming; an unknown or blank effect ID gives None, which makes
            // IsEquipment false.
            EquipmentEffect =
    EquipmentEffectTypeUtility.Parse(
        row.GetString(
            ItemDataColumn.EquipmentEffectID,
            ""));
        }
    }
}
