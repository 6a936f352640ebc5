/*
 * Motion states with explicit values. None is 0, so an unassigned field reads as None.
 */
namespace Game.Battle.Character
{
    /// <summary>
    /// BattleCharacter が参照するキャラクター動作状態。
    /// </summary>
    public enum BattleCharacterMotionType
    {
        None = 0,
        Idle = 1,
        Attack = 2,
        Damage = 3,
        Dead = 4,
        Escape = 5,
    }
}
