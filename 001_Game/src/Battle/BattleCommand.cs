namespace Game.Battle
{
    /// <summary>
    /// What an actor does in its turn: the skill, whether it is the special skill, the chosen
    /// target and the dice total it was picked with.
    /// </summary>
    public sealed class BattleCommand
    {
        public int Turn { get; }
        public string ActorInstanceID { get; }
        public string SkillID { get; }
        public bool IsSpecialSkill { get; }
        public string SelectedTargetInstanceID { get; }
        public int DiceTotal { get; }
        public bool ForceAllEnemyTargets { get; }

        public BattleCommand(
            int turn,
            string actorInstanceID,
            string skillID,
            bool isSpecialSkill,
            string selectedTargetInstanceID,
            int diceTotal,
            bool forceAllEnemyTargets)
        {
            Turn = turn;
            ActorInstanceID = actorInstanceID;
            SkillID = skillID;
            IsSpecialSkill = isSpecialSkill;
            SelectedTargetInstanceID = selectedTargetInstanceID ?? "";
            DiceTotal = diceTotal;
            ForceAllEnemyTargets = forceAllEnemyTargets;
        }
    }
}
