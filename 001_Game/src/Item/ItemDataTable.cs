/*
 * Typed Excel table whose rows are read by ItemDataColumn.
 */
using UniqueLib.Excel2;

namespace Game.Item
{
    public sealed class ItemDataTable : AbstractExcelTable<ItemDataColumn>
    {
        public ItemDataTable(string[,] cells) : base(cells)
        {
        }
    }
}
