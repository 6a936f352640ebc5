/*
 * Immutable record of one HP change. The constructor stores HP before and after the change and
 * maximum HP, and every other member is computed from those three values on each read.
 */
using System;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// キャラクターのHP変化情報
    /// </summary>
    [Serializable]
    public struct CharacterHpChangeInfo
    {
        public CharacterHpChangeType ChangeType { get; }
        public int BeforeHp { get; }
        public int AfterHp { get; }
        public int HpMax { get; }

        public int Delta => AfterHp - BeforeHp;
        public int DamageValue => Mathf.Max(0, BeforeHp - AfterHp);
        public int HealValue => Mathf.Max(0, AfterHp - BeforeHp);
        /// <summary>
        /// Both rates are 0 when HpMax is zero or negative. Example: before 80, after 50, max 200
        /// gives Delta -30, DamageValue 30, HealValue 0, HpRate 0.25 and DamageRate 0.15.
        /// </summary>
        public float HpRate => HpMax > 0 ? Mathf.Clamp01(AfterHp / (float)HpMax) : 0f;
        public float DamageRate => HpMax > 0 ? Mathf.Clamp01(DamageValue / (float)HpMax) : 0f;
        public bool IsDamage => DamageValue > 0;
        public bool IsHeal => HealValue > 0;

        public CharacterHpChangeInfo(CharacterHpChangeType changeType, int beforeHp, int afterHp, int hpMax)
        {
            ChangeType = changeType;
            BeforeHp = beforeHp;
            AfterHp = afterHp;
            HpMax = hpMax;
        }
    }
}
