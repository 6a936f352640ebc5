namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>対象群の種別。</para>
    /// <para>対象を持たないスキルでは None を使用する。</para>
    /// </summary>
    public enum SkillTargetTeam
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// None is used only by skills that have no targets.
        /// </summary>
        None = 0,
        Self = 1,
        Ally = 2,
        Enemy = 3,
    }
}
