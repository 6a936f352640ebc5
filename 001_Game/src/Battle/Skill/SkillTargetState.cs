namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>対象状態の種別。</para>
    /// </summary>
    public enum SkillTargetState
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// Alive is 0, so living targets are the default.
        /// </summary>
        Alive = 0,
        Dead = 1,
        Any = 2,
    }
}
