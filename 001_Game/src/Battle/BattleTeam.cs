namespace Game.Battle
{
    /// <summary>
    /// バトル中の陣営。
    /// </summary>
    public enum BattleTeam
    {
        /// <summary>
        /// Player is 0 and is the default team.
        /// </summary>
        Player = 0,
        Enemy = 1,
    }
}
