using System;
using System.Globalization;

namespace Circuit
{
    /// <summary>
    /// Reads and writes numbers with an SI prefix (f, p, n, µ, m, k, M, G, T), such as "4.7k",
    /// "10u" or "2.2M".
    /// </summary>
    public class Evaluator
    {
        /// <summary>
        /// Indexed by the power of 1000 plus 5: "f" is 1000^-5 and "T" is 1000^4.
        /// </summary>
        static readonly string[] Prefixes = { "f", "p", "n", "µ", "m", "", "k", "M", "G", "T" };
        const int MinThousands = -5;
        const int MaxThousands = 4;

        readonly CultureInfo _culture;

        public class Result
        {
            public bool Success { get; private set; }
            public double Value { get; private set; }

            public Result(bool success, double value)
            {
                Success = success;
                Value = value;
            }
        }

        /// <summary>
        /// The culture gives the decimal separator of the numbers read and written.
        /// </summary>
        public Evaluator(CultureInfo culture)
        {
            _culture = culture;
        }

        /// <summary>
        /// Reads a number in the evaluator's culture, optionally followed by one prefix letter,
        /// with or without a space between: "4.7k" is 4700 and "10 u" is 1e-5. Besides "u", "µ"
        /// is read as micro, and "K" as kilo. Anything else fails.
        /// </summary>
        public Result Eval(string text)
        {
            var s = text == null ? "" : text.Trim();
            var thousands = 0;

            if (s.Length > 0)
            {
                int t;
                if (TryReadPrefix(s[s.Length - 1], out t))
                {
                    thousands = t;
                    s = s.Substring(0, s.Length - 1).TrimEnd();
                }
            }

            double v;
            if (s.Length == 0 || !double.TryParse(s, NumberStyles.Float, _culture, out v))
                return new Result(false, 0);

            return new Result(true, Scale(v, thousands));
        }

        /// <summary>
        /// Writes the value with the prefix that leaves one to three digits before the decimal
        /// point and all of its significant digits after it, so that Eval reads back the same
        /// value: 4700 gives "4.7k", 0.00001 gives "10µ".
        /// </summary>
        public string Print(double value)
        {
            var thousands = ThousandsOf(value);
            var m = Scale(value, -thousands);
            return m.ToString("G12", _culture) + Prefixes[thousands - MinThousands];
        }

        /// <summary>
        /// Writes the value in the current culture with decimalPlaces digits after the point and
        /// the prefix that leaves one to three digits before it: PrintString(0.0012345, 2, false)
        /// gives "1.23m". With spaceBeforePrefix a space follows the number, so that a unit
        /// appended to the result reads "1.23 mV", or "1.23 V" when there is no prefix.
        /// </summary>
        public static string PrintString(double value, int decimalPlaces, bool spaceBeforePrefix)
        {
            var thousands = ThousandsOf(value);
            var m = Math.Round(Scale(value, -thousands), decimalPlaces, MidpointRounding.AwayFromZero);
            // Rounding can carry the number to 1000 (999.996 with two places): move to the next
            // prefix.
            if (Math.Abs(m) >= 1000 && thousands < MaxThousands)
            {
                thousands++;
                m = Math.Round(Scale(value, -thousands), decimalPlaces, MidpointRounding.AwayFromZero);
            }
            // Small negative values round to -0, which would print as "-0.00".
            if (m == 0)
                m = 0;

            var s = m.ToString("F" + decimalPlaces, CultureInfo.CurrentCulture);
            return s + (spaceBeforePrefix ? " " : "") + Prefixes[thousands - MinThousands];
        }

        /// <summary>
        /// Writes the value in the current culture to three significant figures, without trailing
        /// zeros, then a space and the prefix with the unit: 4700 and "Ω" give "4.7 kΩ", 0.0123456
        /// and "A" give "12.3 mA".
        /// </summary>
        public static string PrintString(double value, string unit)
        {
            // Below one unit of the smallest prefix the value shows as 0.
            if (Math.Abs(Scale(value, -MinThousands)) < 1)
                value = 0;
            var thousands = ThousandsOf(value);
            var m = RoundSignificant(Scale(value, -thousands), 3);
            // 999.6 rounds to 1000: move to the next prefix.
            if (Math.Abs(m) >= 1000 && thousands < MaxThousands)
            {
                thousands++;
                m = RoundSignificant(Scale(value, -thousands), 3);
            }
            if (m == 0)
                m = 0;

            return m.ToString(CultureInfo.CurrentCulture) + " " + Prefixes[thousands - MinThousands] + unit;
        }

        /// <summary>
        /// The value rounded to that many significant figures, as the "G" format rounds it.
        /// </summary>
        static double RoundSignificant(double value, int digits)
        {
            var s = value.ToString("G" + digits, CultureInfo.InvariantCulture);
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The power of 1000 of the value's prefix, within the prefixes there are; 0 for zero and
        /// for values that are not finite.
        /// </summary>
        static int ThousandsOf(double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
                return 0;
            var t = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
            t = Math.Max(MinThousands, Math.Min(MaxThousands, t));
            // The logarithm can land a hair beside a power of 1000 (1e-6 read as 999.99...e-9):
            // step to the prefix that really leaves one to three digits.
            if (Math.Abs(Scale(value, -t)) >= 1000 && t < MaxThousands)
                t++;
            else if (Math.Abs(Scale(value, -t)) < 1 && t > MinThousands)
                t--;
            return t;
        }

        /// <summary>
        /// value * 1000^thousands. Powers of ten up to 10^15 are exact, so multiplying or dividing
        /// by one keeps "4.7k" exactly 4700.
        /// </summary>
        static double Scale(double value, int thousands)
        {
            var p = Math.Pow(10, 3 * Math.Abs(thousands));
            return thousands >= 0 ? value * p : value / p;
        }

        static bool TryReadPrefix(char c, out int thousands)
        {
            switch (c)
            {
                case 'f': thousands = -5; return true;
                case 'p': thousands = -4; return true;
                case 'n': thousands = -3; return true;
                case 'u':
                case '\u00B5':
                case '\u03BC': thousands = -2; return true;
                case 'm': thousands = -1; return true;
                case 'k':
                case 'K': thousands = 1; return true;
                case 'M': thousands = 2; return true;
                case 'G': thousands = 3; return true;
                case 'T': thousands = 4; return true;
            }
            thousands = 0;
            return false;
        }
    }
}
