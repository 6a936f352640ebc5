namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>対象決定方法。</para>
    /// <para>None は対象を持たないスキルであり、ランダムに選ぶ Random とは別値。</para>
    /// </summary>
    public enum SkillTargetRule
    {
        // 列挙子名は変更しない。
        /// <summary>
        /// None means the skill has no targets at all, which is not the same as Random.
        /// </summary>
        None = 0,
        Single = 1,
        All = 2,
        Random = 3,
    }
}
