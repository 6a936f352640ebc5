/*
 * Marks a table that exposes its raw cell grid as strings.
 */
namespace UniqueLib.Excel2
{
    public interface IExcelTable
    {
        string[,] RawCells { get; }
    }
}
