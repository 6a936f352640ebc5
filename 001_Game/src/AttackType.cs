namespace Game
{
    /// <summary>
    /// 攻撃の種類。
    /// </summary>
    public enum AttackType
    {
        /// <summary>
        /// Physical is 0 and is the default value.
        /// </summary>
        Physical = 0,
        Magic = 1,
    }
}
