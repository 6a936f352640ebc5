/*
 * Carries the state a command provider needs for one actor's turn: the turn number, the acting
 * unit, its dice roll, the dice pooled by each side and the cost of the special skill. The
 * constructor stores each argument as given, with no null or range checks.
 */
namespace Game.Battle
{
    /// <summary>
    /// What a command provider is told when an actor's turn comes.
    /// </summary>
    public sealed class BattleCommandRequest
    {
        public int Turn { get; }
        public BattleUnit Actor { get; }
        public BattleDiceRollResult DiceRoll { get; }
        public int PlayerAccumulatedDice { get; }
        public int EnemyAccumulatedDice { get; }
        public int SpecialSkillDiceCost { get; }

        public BattleCommandRequest(
            int turn,
            BattleUnit actor,
            BattleDiceRollResult diceRoll,
            int playerAccumulatedDice,
            int enemyAccumulatedDice,
            int specialSkillDiceCost)
        {
            Turn = turn;
            Actor = actor;
            DiceRoll = diceRoll;
            PlayerAccumulatedDice = playerAccumulatedDice;
            EnemyAccumulatedDice = enemyAccumulatedDice;
            SpecialSkillDiceCost = specialSkillDiceCost;
        }
    }
}
