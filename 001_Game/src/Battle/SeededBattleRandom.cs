namespace Game.Battle
{
    /// <summary>
    /// A battle random stream fixed by its seed: the same seed gives the same draws.
    /// </summary>
    public sealed class SeededBattleRandom : IBattleRandom
    {
        private readonly System.Random _random;

        public SeededBattleRandom(int seed)
        {
            _random = new System.Random(seed);
        }

        public int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        }
    }
}
