/*
 * Column indexes for one skill CSV row, ID 0 through Effects 10. Max is 11, the column count, so a
 * new column goes before Max and Max rises by one.
 */
using UnityEngine;

namespace Game.Battle.Skill
{
    /// <summary>
    /// スキル専用Excel CSVの列番号。
    /// CSVの1行分を列ごとに参照する時に使う。
    /// </summary>
    public enum SkillDataColumn
    {
        // 列挙子名は変更しない。
        ID = 0,
        SlotName = 1,
        Description = 2,
        SkillCategory = 3,
        EffectPrefabID = 4,
        TargetTeam = 5,
        TargetRule = 6,
        TargetState = 7,
        ExecutionCount = 8,
        Cost = 9,
        Effects = 10,
        Max = 11,
    }
}
