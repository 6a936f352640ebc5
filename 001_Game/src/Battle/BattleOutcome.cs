/*
 * None is 0, so a default value reads as no outcome.
 */
namespace Game.Battle
{
    /// <summary>
    /// バトルの結果。
    /// </summary>
    public enum BattleOutcome
    {
        None = 0,
        PlayerVictory = 1,
        PlayerDefeat = 2,
        Escaped = 3,
    }
}
