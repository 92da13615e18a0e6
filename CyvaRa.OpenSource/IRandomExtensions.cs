using System.Collections.Generic;

namespace CyvaRa.OpenSource
{
    public static class IRandomExtensions
    {
        /// <summary>
        /// Unbiased Fisher–Yates shuffle indexes iterated over as they are processed.
        ///
        /// This require that the List or array is IList, as it uses the `IList.Item[int]` indexer
        /// </summary>
        public static void Shuffle<T>(this IRandom rng, IList<T> list)
        {
            int n;
            // Walks from the last index down. Index 0 needs no swap because by then only one
            // candidate remains. Empty and one-item lists are left as they are.
            for (n = list.Count - 1; n >= 1; n--)
            {
                // k covers 0..n inclusive, so an item may stay where it is, which keeps every
                // ordering equally likely.
                var k = rng.Next(0, n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        public static IEnumerable<T> ShuffleIterate<T>(this IRandom rng, IList<T> list)
        {
            if (list == null || list.Count == 0)
            {
                yield break;
            }

            for (var n = list.Count - 1; n >= 1; n--)
            {
                var k = rng.Next(0, n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
                // Position n is final once swapped, so it can be yielded before the rest of the
                // list is shuffled.
                yield return list[n];
            }
            // Reached only for non-empty lists; list[0] is whatever is left after all swaps.
            yield return list[0];
        }

        /// <summary>
        /// Shuffle each item in a list iteratively until the action returns false
        /// </summary>
        /// <param name="list"></param>
        /// <param name="action"></param>
        public static bool ShuffleForEach<T>(this IRandom rng, IList<T> list, System.Func<T, bool> action)
        {
            if (list.Count == 0)
            {
                return true;
            }
            // Shuffle the first item last, and the last item first - with no additional memory use

            int n;
            for (n = list.Count - 1; n >= 1; n--)
            {
                var k = rng.Next(0, n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;

                // Stopping early leaves the list partly shuffled: indexes above n are settled,
                // lower ones are not.
                if (!action(list[n]))
                {
                    return false;
                }
            }

            return action(list[0]);
        }
    }
}
