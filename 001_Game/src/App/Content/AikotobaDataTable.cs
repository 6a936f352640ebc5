/*
 * Wraps the aikotoba CSV cell grid as rows keyed by AikotobaDataColumn, which
 * AikotobaRewardDatabase groups by normalised code.
 */
using UniqueLib.Excel2;

namespace Game.App.Content
{
    /// <summary>
    /// 合言葉コードCSVのテーブル。1行が1報酬で、同じコードの行をまとめて1つのあいことばになる。
    /// </summary>
    public sealed class AikotobaDataTable : AbstractExcelTable<AikotobaDataColumn>
    {
        public AikotobaDataTable(string[,] cells) : base(cells)
        {
        }
    }
}
