/*
 * Registry of table objects stored and fetched by type, with TryGet and Clear.
 */
namespace UniqueLib.Excel2
{
    public interface IDataTableService
    {
        void Register<T>(T table) where T : class, IExcelTable;
        T Get<T>() where T : class, IExcelTable;
        bool TryGet<T>(out T table) where T : class, IExcelTable;
        void Clear();
    }
}
