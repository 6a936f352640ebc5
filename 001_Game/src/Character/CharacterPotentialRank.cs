/*
 * Four ranks from Bronze 0 to Platinum 3, with the same member names as CharacterRarity.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクターごとの素質ランク。
    /// </summary>
    public enum CharacterPotentialRank
    {
        Bronze = 0,
        Silver = 1,
        Gold = 2,
        Platinum = 3,
    }
}
