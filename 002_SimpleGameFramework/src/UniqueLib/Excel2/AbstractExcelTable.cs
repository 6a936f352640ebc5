using System;
using System.Collections.Generic;

namespace UniqueLib.Excel2
{
    /// <summary>
    /// A table over a cell grid whose first row is the header; each later row that is not blank
    /// becomes an ExcelRow, with columns keyed by TColumn.
    /// </summary>
    public abstract class AbstractExcelTable<TColumn> : IExcelTable
        where TColumn : struct, Enum
    {
        private readonly List<ExcelRow<TColumn>> _rows = new List<ExcelRow<TColumn>>();

        public string[,] RawCells { get; }

        public IReadOnlyList<ExcelRow<TColumn>> Rows => _rows;

        protected AbstractExcelTable(string[,] cells)
        {
            RawCells = cells ?? throw new ArgumentNullException(nameof(cells));

            for (int r = 1; r < cells.GetLength(0); r++)
            {
                for (int c = 0; c < cells.GetLength(1); c++)
                {
                    if (!string.IsNullOrWhiteSpace(cells[r, c]))
                    {
                        _rows.Add(new ExcelRow<TColumn>(cells, r));
                        break;
                    }
                }
            }
        }
    }
}
