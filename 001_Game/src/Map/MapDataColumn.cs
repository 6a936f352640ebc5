/*
 * Map CSV column indexes from ID 0 to ResultCondition 6, which is seven columns, each assigned
 * explicitly.
 */
using UnityEngine;

namespace Game.Map
{
    /// <summary>
    /// マップ専用Excel CSVの列番号。
    /// CSVの1行分を列ごとに参照する時に使う。
    /// </summary>
    public enum MapDataColumn
    {
        // 列挙子名は変更しない。
        ID = 0,
        Name = 1,
        Description = 2,
        ImageID = 3,
        StageEffect = 4,
        Result = 5,
        ResultCondition = 6,
    }
}
