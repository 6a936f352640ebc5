/*
 * Item CSV column indexes from ID 0 to EquipmentEffectID 4. Max 5 is their count.
 */
using UnityEngine;

namespace Game.Item
{
    /// <summary>
    /// アイテム専用Excel CSVの列番号。
    /// CSVの1行分を列ごとに参照する時に使う。
    /// </summary>
    public enum ItemDataColumn
    {
        // 列挙子名は変更しない。
        ID = 0,
        Name = 1,
        Description = 2,
        ImagePath = 3,
        EquipmentEffectID = 4,
        Max = 5,
    }
}
