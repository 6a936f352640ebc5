using System.Collections.Generic;

namespace Game.Battle
{
    /// <summary>
    /// How a battle ended: the outcome, the turns it took, the dice left in both pools, the
    /// experience earned and the items dropped.
    /// </summary>
    public sealed class BattleResult
    {
        public BattleOutcome Outcome { get; }
        public int TurnCount { get; }
        public int PlayerAccumulatedDice { get; }
        public int EnemyAccumulatedDice { get; }
        public int ExperienceReward { get; }
        public string DroppedItemName { get; }
        public IReadOnlyList<string> DroppedItemIDs { get; }

        public BattleResult(
            BattleOutcome outcome,
            int turnCount,
            int playerAccumulatedDice,
            int enemyAccumulatedDice,
            int experienceReward,
            string droppedItemName,
            IReadOnlyList<string> droppedItemIDs)
        {
            Outcome = outcome;
            TurnCount = turnCount;
            PlayerAccumulatedDice = playerAccumulatedDice;
            EnemyAccumulatedDice = enemyAccumulatedDice;
            ExperienceReward = experienceReward;
            DroppedItemName = droppedItemName ?? "";
            DroppedItemIDs = droppedItemIDs ?? new List<string>();
        }
    }
}
