using Game.Battle.Skill;

namespace Game.Battle
{
    /// <summary>
    /// Lets the skill system draw from a battle random stream.
    /// </summary>
    public sealed class BattleSkillRandomAdapter : ISkillRandom
    {
        private readonly IBattleRandom _random;

        public BattleSkillRandomAdapter(IBattleRandom random)
        {
            _random = random;
        }

        public int Range(int minInclusive, int maxExclusive)
        {
            return _random.Range(minInclusive, maxExclusive);
        }
    }
}
