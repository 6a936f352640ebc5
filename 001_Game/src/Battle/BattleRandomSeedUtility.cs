namespace Game.Battle
{
    public static class BattleRandomSeedUtility
    {
        /// <summary>
        /// Mixes the battle seed with a stream index, so each stream gets its own repeatable seed.
        /// </summary>
        public static int CreateDerivedSeed(int seed, int index)
        {
            unchecked
            {
                uint hash = (uint)seed * 2654435761u ^ (uint)(index + 1) * 2246822519u;
                hash ^= hash >> 15;
                hash *= 2654435769u;
                hash ^= hash >> 13;
                return (int)hash;
            }
        }
    }
}
