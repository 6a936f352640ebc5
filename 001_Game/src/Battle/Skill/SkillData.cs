/*
 * Builds one skill definition from a spreadsheet row. Text columns are trimmed, enum columns are
 * parsed case-insensitively with a default per column, counts are clamped, and one text cell is
 * turned into the effect list by SkillEffectDataParser. Every property is set once in the
 * constructor. A malformed enum cell throws FormatException naming the row, column and value, so a
 * bad row stops loading.
 */
using System;
using System.Collections.Generic;
using UniqueLib.Excel2;

namespace Game.Battle.Skill
{
    public sealed class SkillData
    {
        /// <summary>
        /// Filled once by SkillEffectDataParser in the constructor and exposed to callers only
        /// through Effects.
        /// </summary>
        private readonly List<SkillEffectData> _effects;

        public string ID { get; }
        public string SlotName { get; }
        public string Description { get; }
        public SkillCategory SkillCategory { get; }
        public string EffectPrefabID { get; }
        public SkillTargetTeam TargetTeam { get; }
        public SkillTargetRule TargetRule { get; }
        public SkillTargetState TargetState { get; }
        public int ExecutionCount { get; }
        public int Cost { get; }
        public IReadOnlyList<SkillEffectData> Effects => _effects;

        public SkillData(ExcelRow<SkillDataColumn> row)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            ID = row.GetString(SkillDataColumn.ID).Trim();
            SlotName = row.GetString(SkillDataColumn.SlotName).Trim();
            Description = row.GetString(SkillDataColumn.Description).Trim();
            SkillCategory = ParseEnum(row, SkillDataColumn.SkillCategory, SkillCategory.Nothing);
            EffectPrefabID = row.GetString(SkillDataColumn.EffectPrefabID).Trim();
            TargetTeam = ParseEnum(row, SkillDataColumn.TargetTeam, SkillTargetTeam.None);
            TargetRule = ParseEnum(row, SkillDataColumn.TargetRule, SkillTargetRule.None);
            // Unlike the other enum columns, which fall back to None or Nothing, a blank target
            // state falls back to Alive.
            TargetState = ParseEnum(row, SkillDataColumn.TargetState, SkillTargetState.Alive);
            // Values below 1, such as 0 or -2, become 1, so every skill executes at least once;
            // Cost below 0 becomes 0 on the next line.
            ExecutionCount = Math.Max(1, row.GetInt(SkillDataColumn.ExecutionCount, 1));
            Cost = Math.Max(0, row.GetInt(SkillDataColumn.Cost, 0));

            string effects = row.GetString(SkillDataColumn.Effects);
            // The trimmed ID is passed to the parser, so this must stay after ID is assigned.
            _effects = SkillEffectDataParser.Parse(ID, effects);
        }

        /// <summary>
        /// Linear scan that stops at the first effect of the given type; an empty effect list
        /// returns false.
        /// </summary>
        public bool HasEffect(SkillEffectType effectType)
        {
            for (int i = 0; i < _effects.Count; i++)
            {
                if (_effects[i].EffectType == effectType)
                {
                    return true;
                }
            }

            return false;
        }

        private static TEnum ParseEnum<TEnum>(
            ExcelRow<SkillDataColumn> row,
            SkillDataColumn column,
            TEnum defaultValue)
            where TEnum : struct, Enum
        {
            // A blank or whitespace-only cell returns the default instead of throwing.
            string raw = row.GetString(column).Trim();

            if (string.IsNullOrEmpty(raw))
            {
                return defaultValue;
            }

            // IsDefined is needed because Enum.TryParse also accepts numeric text: "99" parses
            // successfully even when no member has that value, and is rejected here.
            if (Enum.TryParse(raw, true, out TEnum value) && Enum.IsDefined(typeof(TEnum), value))
            {
                return value;
            }

            throw new FormatException(
                $"Invalid {typeof(TEnum).Name}. Row: {row.RowIndex}, Column: {column}, Value: {raw}");
        }
    }
}
