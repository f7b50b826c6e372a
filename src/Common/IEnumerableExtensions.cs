using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Helpers for sequences.
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Gives the single element of the sequence.
        /// </summary>
        /// <exception cref="InvalidOperationException">The sequence is empty or holds more than one element.</exception>
        public static T TheOneAndOnly<T>(this IEnumerable<T> list)
        {
            using (var e = list.GetEnumerator())
            {
                if (!e.MoveNext())
                {
                    throw new InvalidOperationException("E4474-21: exactly one element expected, found none.");
                }
                var result = e.Current;
                if (e.MoveNext())
                {
                    throw new InvalidOperationException("E4474-22: exactly one element expected, found several.");
                }
                return result;
            }
        }
    }
}
