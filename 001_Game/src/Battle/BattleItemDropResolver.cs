/*
 * Rolls item drops for a list of enemies, giving each enemy at most one item. For each non-null
 * input, the drop entries are tried in order; invalid entries are skipped, and the first entry
 * whose roll succeeds produces a result and ends that enemy's loop.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.Battle
{
    public sealed class BattleItemDropResolver
    {
        public List<BattleItemDropResult> Resolve(
            IReadOnlyList<BattleItemDropInput> inputs,
            Func<int, int, int> rangeFunc)
        {
            // Checked before inputs, so a null rangeFunc throws even when inputs is null.
            if (rangeFunc == null)
            {
                throw new ArgumentNullException(nameof(rangeFunc));
            }

            var results = new List<BattleItemDropResult>();

            if (inputs == null)
            {
                return results;
            }

            for (int i = 0; i < inputs.Count; i++)
            {
                BattleItemDropInput input = inputs[i];

                if (input == null)
                {
                    continue;
                }

                for (int j = 0; j < input.Drops.Count; j++)
                {
                    CharacterItemDrop drop = input.Drops[j];

                    if (!drop.IsValid)
                    {
                        continue;
                    }

                    // An entry drops when the roll is below DropRate. With DropRate 30, a roll of
                    // 29 drops the item, while a roll of 30 moves on to the next entry.
                    if (rangeFunc(0, 100) >= drop.DropRate)
                    {
                        continue;
                    }

                    results.Add(
                        new BattleItemDropResult(
                            input.EnemyInstanceID,
                            input.EnemyName,
                            drop.ItemID));

                    // Stops after the first success, so earlier entries in Drops take precedence
                    // over later ones.
                    break;
                }
            }

            return results;
        }
    }
}
