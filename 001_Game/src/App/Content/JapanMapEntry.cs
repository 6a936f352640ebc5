using Game.Map;
using UniqueLib.Excel2;

namespace Game.App.Content
{
    /// <summary>
    /// A prefecture's display data from a MapDataTable_Japan row, so screens need not read the
    /// map table.
    /// </summary>
    public sealed class JapanMapEntry
    {
        public string ID { get; }
        public string Name { get; }
        public string Description { get; }

        public JapanMapEntry(ExcelRow<MapDataColumn> row)
        {
            ID = row.GetString(MapDataColumn.ID, "").Trim();
            Name = row.GetString(MapDataColumn.Name, ID).Trim();
            Description = row.GetString(MapDataColumn.Description, "").Trim();
        }
    }
}
