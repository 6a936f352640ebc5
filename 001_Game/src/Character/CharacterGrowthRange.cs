/*
 * Holds a pair of growth bounds that are serialized so the Inspector can edit them, exposed as
 * read-only properties. The constructor stores the bounds as given, with no ordering check.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 1レベルごとの能力上昇量の範囲 (Min～Max)。
    /// </summary>
    [Serializable]
    public struct CharacterGrowthRange
    {
        [SerializeField]
        private int _min;
        [SerializeField]
        private int _max;

        public int Min => _min;
        public int Max => _max;

        public CharacterGrowthRange(int min, int max)
        {
            _min = min;
            _max = max;
        }
    }
}
