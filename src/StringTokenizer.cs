/*
 * Splits a string into whitespace-separated tokens, reading left to right. The read position
 * always rests on the first character of the next token or at the end of the string. Numbers are
 * parsed with the given format provider, which defaults to the invariant culture. The lower-case
 * readers throw on a bad or missing token, while the capitalized ones return the supplied default
 * instead, and both consume the token.
 */
using System;
using System.Globalization;

namespace Circuit
{
    public class StringTokenizer
    {
        string _str;
        int _pos;
        IFormatProvider _format;

        public StringTokenizer(string s)
            : this(s, CultureInfo.InvariantCulture)
        {
        }


        public StringTokenizer(string s, IFormatProvider format)
        {
            _format = format;
            _pos = 0;
            _str = s ?? "";
            // Skipping leading whitespace here keeps hasMoreTokens accurate from the start, so an
            // all-blank string has no tokens.
            SkipWhite();
        }

        public StringTokenizer()
            : this ("")
        {
        }

        private void SkipWhite() {
            while (_pos < _str.Length && char.IsWhiteSpace(_str[_pos])) {
                _pos += 1;
            }
        }

        public bool hasMoreTokens() {
            return _pos < _str.Length;
        }
        public string NextToken(string def) {
            var s = nextToken();
            if (String.IsNullOrEmpty(s)) {
                return def;
            }
            return s;
        }
        public string nextToken() {
             if (_pos >= _str.Length) {
                return "";
            }
            // The character at _pos is known to be non-white, so the scan starts one past it. For
            // "ab  12" this returns "ab" and leaves _pos on the '1'.
            var e = 1 + _pos;
            while (e < _str.Length && !char.IsWhiteSpace(_str[e])) {
                e++;
            }
            var s = _str.Substring(_pos, e - _pos);
            _pos = e;
            SkipWhite();
            return s;
        }
        public double nextDouble() {
            var s = nextToken();
            // At the end of input the token is empty, and double.Parse throws FormatException.
            return double.Parse(s, _format);
        }

        public double NextDouble(double def) {
            var s = nextToken();
            double n;
            // Accepts sign, exponent and thousands separators. A token that fails to parse is
            // still consumed.
            if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, _format, out n)) {
                return n;
            }
            return def;
        }

        public int nextInt() {
            var s = nextToken();
            return int.Parse(s, _format);
        }

        public int NextInt(int def) {
            var s = nextToken();
            int n;
            if (int.TryParse(s, out n)) {
                return n;
            }
            return def;
        }

        public long nextLong() {
            var s = nextToken();
            return long.Parse(s, _format);
        }
    }
}
