/*
 * Column indexes for a fusion CSV row: two materials, each given as kind, ID and count, then the
 * result's kind and ID, then a description. Max 9 is the column count. FusionMaterialKind
 * separates Character 0 from Item 1.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクター合成Excel CSVの列番号。
    /// </summary>
    public enum CharacterFusionColumn
    {
        // 列挙子名はCSVヘッダーと合わせるため変更しない。
        MaterialAKind = 0,
        MaterialAID = 1,
        MaterialACount = 2,
        MaterialBKind = 3,
        MaterialBID = 4,
        MaterialBCount = 5,
        ResultKind = 6,
        ResultID = 7,
        Description = 8,
        Max = 9,
    }

    /// <summary>
    /// 合成素材の種類。
    /// </summary>
    public enum FusionMaterialKind
    {
        Character = 0,
        Item = 1,
    }
}
