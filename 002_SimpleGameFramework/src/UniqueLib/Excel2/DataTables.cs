using System;
using System.Collections.Generic;

namespace UniqueLib.Excel2
{
    /// <summary>
    /// The tables of the running game, one per type. Registering a type again replaces its table.
    /// Instances share the same store and serve it as IDataTableService.
    /// </summary>
    public sealed class DataTables : IDataTableService
    {
        private static readonly Dictionary<Type, IExcelTable> Tables = new Dictionary<Type, IExcelTable>();

        public static void Register<T>(T table) where T : class, IExcelTable
        {
            Tables[typeof(T)] = table ?? throw new ArgumentNullException(nameof(table));
        }

        public static T Get<T>() where T : class, IExcelTable
        {
            if (!TryGet(out T table))
            {
                throw new KeyNotFoundException($"Data table not registered: {typeof(T).Name}");
            }

            return table;
        }

        public static bool TryGet<T>(out T table) where T : class, IExcelTable
        {
            table = Tables.TryGetValue(typeof(T), out IExcelTable value) ? (T)value : null;
            return table != null;
        }

        public static void Clear()
        {
            Tables.Clear();
        }

        void IDataTableService.Register<T>(T table) => Register(table);
        T IDataTableService.Get<T>() => Get<T>();
        bool IDataTableService.TryGet<T>(out T table) => TryGet(out table);
        void IDataTableService.Clear() => Clear();
    }
}
