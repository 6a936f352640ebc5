using UnityEngine;

namespace Game.Battle.Skill
{
    /// <summary>
    /// スキルの大分類。
    /// </summary>
    public enum SkillCategory
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// Nothing is 0, so an unset value means no category.
        /// </summary>
        Nothing = 0,
        Dice = 1,
        Damage = 2,
        Heal = 3,
        Revive = 4,
        Charge = 5,
    }
}
