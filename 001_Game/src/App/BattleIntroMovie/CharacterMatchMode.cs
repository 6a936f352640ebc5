namespace Game.App.BattleIntroMovie
{
    /// <summary>
    /// 一致条件の種類。
    /// </summary>
    public enum CharacterMatchMode
    {
        /// <summary>
        /// 一致条件のいずれか。
        /// </summary>
        Any = 0,

        /// <summary>
        /// 一致条件の全て。
        /// </summary>
        All = 1,
    }
}
