/*
 * Picks a random element from an IList with Unity's Random. GetRandomElement throws on null or
 * empty input, while TryGetRandomElement returns false and default instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SimpleGameFramework
{
    public static class CollectionExtensions
    {
        public static T GetRandomElement<T>(this IList<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (source.Count == 0)
            {
                throw new InvalidOperationException(
                    "The collection is empty."
                );
            }

            // The integer overload of Random.Range excludes its upper bound; for example, a Count
            // of 3 yields an index of 0, 1 or 2.
            return source[Random.Range(0, source.Count)];
        }

        public static bool TryGetRandomElement<T>(
            this IList<T> source,
            out T element
        )
        {
            if (source == null || source.Count == 0)
            {
                element = default;
                return false;
            }

            element = source[Random.Range(0, source.Count)];
            return true;
        }
    }
}
