/*
 * Wraps a two-dimensional cell grid as the sheet read by the trait database.
 */
using UniqueLib.Excel2;

namespace Game.Character
{
	// 特性データのExcelシート。
	public sealed class CharacterTraitDataTable : AbstractExcelTable<CharacterTraitDataColumn>
	{
		public CharacterTraitDataTable(string[,] cells)
			: base(cells)
		{
		}
	}
}
