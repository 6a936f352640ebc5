namespace Game.Battle
{
    /// <summary>
    /// バトルで使う乱数の差し替え用入口。
    /// </summary>
    public interface IBattleRandom
    {
        /// <summary>
        /// 指定範囲内のランダム値を取得する。
        /// </summary>
        int Range(int minInclusive, int maxExclusive);
    }
}
