/*
 * Excel table classes read by MapDataColumn; MapDataTable_Japan only forwards its cells to the
 * shared base and adds nothing else.
 */
using UnityEngine;
using UniqueLib.Excel2;

namespace Game.Map
{
    public class MapDataTableBase : AbstractExcelTable<MapDataColumn>
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MapDataTableBase(string[,] cells) : base(cells)
        {
        }
        
    }

    public class MapDataTable_Japan : MapDataTableBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MapDataTable_Japan(string[,] cells) : base(cells)
        {
        }
        
    }
}
