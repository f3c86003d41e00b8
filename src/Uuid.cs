/*
 * Produces random 36-character UUID strings in the version-4 text layout, drawing digits from one
 * shared Random.
 */
using System;
 
namespace Circuit
{
	public static class Uuid
    {
        private static Random _rand = new Random ();
        static char[] Ys = { '8', '9', 'a', 'b' };
        static char[] Xs = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
        
		public static string NewUuid ()
		{
						var cs = new char [36];
						
						for (var i = 0; i < 36; i++) {
								cs [i] = Xs [_rand.Next (16)];
						}
						// Overwrites fixed positions: dashes, the version digit 4, and a variant
						// digit from 8 to b.
						cs [8] = '-';
						cs [13] = '-';
						cs [14] = '4';
						cs [18] = '-';
						cs [19] = Ys [_rand.Next (4)];
						cs [23] = '-';
		
						return new string (cs);
		}
	}
}
