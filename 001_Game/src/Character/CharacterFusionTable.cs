/*
 * Adds nothing to its base class and only passes a fusion sheet's cell grid to AbstractExcelTable.
 */
using UniqueLib.Excel2;

namespace Game.Character
{
    /// <summary>
    /// 合成レシピのExcelシート。列は CharacterFusionColumn の順。
    /// </summary>
    public sealed class CharacterFusionTable : AbstractExcelTable<CharacterFusionColumn>
    {
        public CharacterFusionTable(string[,] cells) : base(cells)
        {
        }
    }
}
