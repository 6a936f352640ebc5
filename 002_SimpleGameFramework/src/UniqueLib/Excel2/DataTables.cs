using System;
using System.Collections.Generic;

namespace UniqueLib.Excel2
{
    /// <summary>
    /// The tables of the running game, one per type. Registering a type again replaces its table.
    /// </summary>
    public static class DataTables
    {
        private static readonly Dictionary<Type, IExcelTable> Tables = new Dictionary<Type, IExcelTable>();

        public static void Register<T>(T table) where T : class, IExcelTable
        {
            Tables[typeof(T)] = table ?? throw new ArgumentNullException(nameof(table));
        }

        public static T Get<T>() where T : class, IExcelTable
        {
            if (!Tables.TryGetValue(typeof(T), out IExcelTable table))
            {
                throw new KeyNotFoundException($"Data table not registered: {typeof(T).Name}");
            }

            return (T)table;
        }
    }
}
