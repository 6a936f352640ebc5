using UnityEngine;

namespace Game.Battle.Skill
{
    /// <summary>
    /// Charge 効果が変化させる値の種類。
    /// </summary>
    public enum SkillChargeType
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// Attack is 0 and is the default charge target.
        /// </summary>
        Attack = 0,
        Heal = 1,
    }
}
