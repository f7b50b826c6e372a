/*
 * Lazily yields every element exactly once in random order, copying the source when enumeration
 * starts and drawing a random remaining index at each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
	public static class Permutation
	{
		public static IEnumerable<T> RandomPermutation<T>(this IEnumerable<T> argument)
		{
			var source = argument.ToArray();
			var indexes = Enumerable.Range(0,source.Length).ToList();
			var random = new Random();

			while( indexes.Any() )
			{
				var index = random.Next(0, indexes.Count);
				var sourceIndex = indexes[index];
				indexes.RemoveAt(index);

				yield return source[sourceIndex];
			}
		}
	}
}
