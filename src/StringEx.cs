/*
 * Small string helpers. Trimmed maps null or empty input to an empty string, and
 * GenerateRandomString builds n random lowercase letters.
 */
using System;

namespace Circuit
{
    public static class StringEx
    {
        public static string Trimmed(this string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.Trim();
        }

        public static string GenerateRandomString(int n, Random r) {
            var s = new char[n];
            for (var i = 0; i < n; ++i)
            {
                // Next() is never negative, so % 26 gives 0 to 25 and adding 97 maps that to 'a'
                // to 'z'.
                s[i] = (char)(r.Next() % 26 + 97);
            }
            return new string(s);
        }
    }
}
