namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>スキル効果種別。</para>
    /// <para>Dice干渉・ダメージ・回復・蘇生・チャージ・状態異常を区別する。</para>
    /// </summary>
    public enum SkillEffectType
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// None is 0, meaning no effect type has been set.
        /// </summary>
        None = 0,
        ModifyDice = 1,
        Damage = 2,
        Heal = 3,
        Revive = 4,
        Charge = 5,
        StatusAilment = 6,
    }
}
