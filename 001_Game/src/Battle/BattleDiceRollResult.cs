using System.Collections.Generic;
using System.Linq;

namespace Game.Battle
{
    /// <summary>
    /// The faces one actor rolled in a turn.
    /// </summary>
    public sealed class BattleDiceRollResult
    {
        public IReadOnlyList<int> Values { get; }
        public int Total { get; }
        public int Count => Values.Count;

        public BattleDiceRollResult(IReadOnlyList<int> values)
        {
            Values = values.ToArray();
            Total = Values.Sum();
        }
    }
}
