using System;
using System.Globalization;

namespace UniqueLib.Excel2
{
    /// <summary>
    /// One row of a table's cell grid. A blank or missing cell gives the caller's default.
    /// </summary>
    public sealed class ExcelRow<TColumn>
        where TColumn : struct, Enum
    {
        private readonly string[,] _cells;

        /// <summary>
        /// Index of this row in the raw grid, the header being row 0.
        /// </summary>
        public int RowIndex { get; }

        public ExcelRow(string[,] cells, int rowIndex)
        {
            _cells = cells;
            RowIndex = rowIndex;
        }

        public string GetString(TColumn column, string defaultValue = "")
        {
            int index = Convert.ToInt32(column);
            string value = index < _cells.GetLength(1) ? _cells[RowIndex, index] : null;
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        public int GetInt(TColumn column, int defaultValue)
        {
            return int.TryParse(GetString(column).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : defaultValue;
        }
    }
}
