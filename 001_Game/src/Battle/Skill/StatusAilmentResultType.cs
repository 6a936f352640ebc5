/*
 * None is 0, so an unset result reads as None.
 */
namespace Game.Battle.Skill
{
    /// <summary>
    /// 状態異常効果の適用結果。
    /// </summary>
    public enum StatusAilmentResultType
    {
        None = 0,
        Applied = 1,
        RecoveredByDamage = 2,
    }
}
