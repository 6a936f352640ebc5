namespace Game.Battle.StatusAilment
{
    /// <summary>
    /// <para>実装済み状態異常種別。</para>
    /// </summary>
    public enum StatusAilmentType
    {
        /// <summary>状態異常なし・未設定・解除後の表現に使用する。</summary>
        None = 0,

        /// <summary>麻痺。</summary>
        Paralysis = 1,

        /// <summary>毒。</summary>
        Poison = 2,

        /// <summary>猛毒。</summary>
        SuperPoison = 3,

        /// <summary>睡眠。</summary>
        Sleep = 4,

        /// <summary>混乱。</summary>
        Confusion = 5,

        /// <summary>かばう。</summary>
        Cover = 6,
    }
}
