/*
 * No member has an explicit value, so position sets each integer: Normal is 0 and SpecialSkill is
 * 8. Inserting a member shifts every later value.
 */
namespace Game.Battle.UI.BattleLogUI
{
    /// <summary>
    /// バトルログの表示タイプ。
    /// </summary>
    public enum BattleLogType
    {
        Normal,
        Damage,
        Heal,
        Critical,
        System,
        Die,
        System2,
        GetNew,           // 初遭遇
        SpecialSkill,     // 必殺技
    }
}
