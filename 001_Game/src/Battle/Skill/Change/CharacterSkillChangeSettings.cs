/*
 * Holds inspector-set integer weights, which the tooltips describe as weights for normal skills
 * grouped by cost relative to the current skill and for dice skills; the getters clamp them so no
 * weight read is negative.
 */
using System;
using UnityEngine;

namespace Game.Battle.Skill.Change
{
    [Serializable]
    public sealed class CharacterSkillChangeSettings
    {
        [Header("Normal Skill Cost Weight")]
        [Tooltip("現在の技より高コストな通常技の重み。")]
        [SerializeField, Min(0)] private int _higherCostWeight = 10;

        [Tooltip("現在の技と同コストな通常技の重み。")]
        [SerializeField, Min(0)] private int _sameCostWeight = 3;

        [Tooltip("現在の技より低コストな通常技の重み。低確率にしたい場合は小さくする。")]
        [SerializeField, Min(0)] private int _lowerCostWeight = 1;

        [Header("Dice Skill Weight")]
        [Tooltip("最後の6スロット以外で、ダイス+系を候補へ入れる時の重み。0を指定しても候補からは外れない。")]
        [SerializeField, Min(0)] private int _positiveDiceSkillWeight = 5;
        [Tooltip("ダイス-系を候補へ入れる時の重み。位置に関係なく適用し、0を指定しても候補からは外れない。")]
        [SerializeField, Min(0)] private int _lastSixNegativeDiceSkillWeight = 8;

        public int HigherCostWeight => Math.Max(0, _higherCostWeight);
        public int SameCostWeight => Math.Max(0, _sameCostWeight);
        public int LowerCostWeight => Math.Max(0, _lowerCostWeight);
        /// <summary>
        /// The dice skill weights clamp to at least 1, so a 0 in the inspector still reads as
        /// weight 1, while the cost weights clamp to 0.
        /// </summary>
        public int PositiveDiceSkillWeight => Math.Max(1, _positiveDiceSkillWeight);
        public int LastSixNegativeDiceSkillWeight => Math.Max(1, _lastSixNegativeDiceSkillWeight);
    }
}
