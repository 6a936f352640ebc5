namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>スキル Random 実行箇所。</para>
    /// <para>スキルで使うランダム処理の差し替え用入口。</para>
    /// </summary>
    public interface ISkillRandom
    {
        /// <summary>
        /// 指定範囲内のランダム値を取得する。
        /// </summary>
        int Range(int minInclusive, int maxExclusive);
    }
}
