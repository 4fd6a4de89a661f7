using System;
using System.Globalization;

namespace MixCommon
{
    /// <summary>
    /// A complex number, as the instruments report their voltages.
    /// </summary>
    public class Complex
    {
        public double Real { get; private set; }
        public double Imaginary { get; private set; }

        public Complex(double real, double imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        /// <summary>
        /// Parses a token such as "1.5e-3-2i". Throws FormatException on anything else.
        /// </summary>
        public static Complex Parse(string text)
        {
            string s = text.Trim();
            if (!s.EndsWith("i"))
                throw new FormatException();
            s = s.Substring(0, s.Length - 1);

            // The imaginary part starts at the last sign that is neither leading nor an exponent's.
            int split = -1;
            for (int i = s.Length - 1; i > 0 && split < 0; i--)
            {
                if ((s[i] == '+' || s[i] == '-') && char.ToLower(s[i - 1]) != 'e')
                    split = i;
            }
            if (split < 0)
                throw new FormatException();

            return new Complex(
                double.Parse(s.Substring(0, split), NumberStyles.Float, CultureInfo.InvariantCulture),
                double.Parse(s.Substring(split), NumberStyles.Float, CultureInfo.InvariantCulture));
        }
    }
}
