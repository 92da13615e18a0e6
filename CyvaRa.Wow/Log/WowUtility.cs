/*
 * Parses numeric text from the combat log by hand: decimal integers, decimals with an optional
 * point, and hex values with a two-character prefix whose second character is 'x'. ParseInteger
 * and ParseDouble hand off to ParseFlags whenever that 'x' is present. All three throw
 * ArgumentException on any character they do not accept.
 */
using System;

namespace CyvaRa.Wow.Log
{
    public static class WowUtility
    {
        /// <summary>
        /// A second character 'x' selects hex, with the ulong result cast to int. Otherwise a
        /// leading '-' is allowed and every other character must be a digit: "-42" builds 42 and
        /// multiplies by -1.
        /// </summary>
        public static int ParseInteger(string s)
        {
            if (s.Length > 1 && (s[1] == 'x'))
            {
                return (int)ParseFlags(s);
            }

            var n = s.Length;
            var result = 0;
            char c;
            var mul = 1;

            int index = 0;
            if (s[0] == '-')
            {
                mul = -1;
                index = 1;
            }
            for (; index < n; index++)
            {
                c = s[index];
                if (c < '0' || c > '9')
                {
                    throw new ArgumentException();
                }

                // Subtracting 0x30, the code of '0', turns the character into its digit value.
                result = (result * 10) + (c - 0x30);
            }

            return result * mul;
        }

        /// <summary>
        /// The value is accumulated in a double and exp grows by 10 per digit after the '.'. Example:
        /// "12.34" gives 1234 / 100 = 12.34.
        /// </summary>
        public static double ParseDouble(string s)
        {
            if (s.Length > 1 && (s[1] == 'x'))
            {
                return ParseFlags(s);
            }

            var n = s.Length;
            double result = 0;
            char c;
            var mul = 1;

            var index = 0;
            if (s[0] == '-')
            {
                mul = -1;
                index = 1;
            }
            double exp = 0;
            for (; index < n; index++)
            {
                // exp is multiplied before each character, so it stays 0 until the point sets it
                // to 1, then grows by 10 for each later digit; a second point finds exp non-zero
                // and throws.
                exp *= 10;
                c = s[index];
                if (c < '0' || c > '9')
                {
                    if (c == '.')
                    {
                        if (exp != 0) throw new ArgumentException();
                        exp = 1;
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
                else
                {
                    result = (result * 10) + (c - 0x30);
                }
            }

            // Without a point the accumulated digits are the value; "12." ends with exp 1 and
            // divides by 1.
            if (exp == 0)
            {
                return result * mul;
            }

            return result * mul / exp;
        }

        
        /// <summary>
        /// Skips the first two characters without checking them and reads the rest as hex digits of
        /// either case: "0x1f" gives 1 * 16 + 15 = 31. Digits beyond sixteen shift earlier bits out
        /// of the ulong.
        /// </summary>
        public static ulong ParseFlags(string s)
        {
            var n = s.Length;
            ulong result = 0;

            char c;
            for (var i = 2; i < n; i++)
            {
                c = s[i];
                if (c < '0' || c > '9')
                {
                    if (c >= 'a' && c <= 'f')
                    {
                        // Lower-case letters move down 0x20 to their upper-case codes, so one
                        // branch handles both.
                        c = (char) (c - 0x20);
                    }

                    if (c >= 'A' && c <= 'F')
                    {
                        // 65 is the code of 'A', so 'A' becomes 10 and 'F' becomes 15.
                        result = (result << 4) + (ulong) (c - 65 + 10);
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
                else
                {
                    result = (result << 4) + (ulong) (c - 0x30);
                }
            }

            return result;
        }
    }
}
