/*
 * Immutable record of one roll: the constructor copies the face numbers into a read-only list and
 * sums them once, so Total stays fixed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Game.Battle.Dice
{
    public sealed class DiceRollResult
    {
        private readonly ReadOnlyCollection<int> _numbers;

        public DiceRollResult(IList<int> numbers)
        {
            if (numbers == null)
            {
                throw new ArgumentNullException(nameof(numbers));
            }

            // Because of the copy, later changes to the caller's list do not alter Numbers or
            // Total; an empty list gives Total 0.
            List<int> copiedNumbers = new List<int>(numbers);
            _numbers = copiedNumbers.AsReadOnly();

            int total = 0;

            for (int i = 0; i < copiedNumbers.Count; i++)
            {
                total += copiedNumbers[i];
            }

            Total = total;
        }

        public IReadOnlyList<int> Numbers => _numbers;
        public int Total { get; }
        public int DiceCount => _numbers.Count;
    }
}
