/*
 * Column indexes for one code CSV row, Code 0 through Note 5. Max is 6, which equals the number of
 * data columns.
 */
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// <para>合言葉コードCSVの列番号。</para>
    /// <para>CSVのヘッダー行はこの列順に合わせる。</para>
    /// </summary>
    public enum AikotobaDataColumn
    {
        // -----------------------
        // 列番号
        // -----------------------
        Code = 0,
        RewardType = 1,
        RewardID = 2,
        Count = 3,
        PotentialRank = 4,
        Note = 5,
        Max = 6,
    }
}
