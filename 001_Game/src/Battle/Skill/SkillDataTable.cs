/*
 * Spreadsheet table keyed by SkillDataColumn; the raw cell grid is passed directly to the base
 * class.
 */
using UniqueLib.Excel2;

namespace Game.Battle.Skill
{
    public sealed class SkillDataTable : AbstractExcelTable<SkillDataColumn>
    {
        public SkillDataTable(string[,] cells) : base(cells)
        {
        }
    }
}
