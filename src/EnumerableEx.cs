/*
 * Copies a sequence into a new list and swaps each slot with a random one; empty input skips the
 * loop, so no modulo by zero.
 */
using System.Collections.Generic;
using System;

namespace Circuit
{
	public static class EnumerableEx
	{
		public static List<T> Randomized<T>(this IEnumerable<T> e)
		{
			var list = new List<T>(e);
			var rand = new Random();
			var count = list.Count;
			for (var i = 0; i < count; i++)
			{
				var j = rand.Next()%count;
				var t = list[i];
				list[i] = list[j];
				list[j] = t;
			}
			return list;
		}
	}
}
