namespace Game.App.Content
{
    /// <summary>
    /// <para>合言葉コードで付与する報酬の種類。</para>
    /// <para>合言葉コードCSVの RewardType 列で使用する。</para>
    /// </summary>
    public enum AikotobaRewardType
    {
        // -----------------------
        // 報酬種類
        // -----------------------
        Item = 0,
        /// <summary>
        /// Item is 0 and is the default reward type.
        /// </summary>
        Character = 1,
    }
}
