/*
 * Hand-written parsers for plain decimal integers, decimals and hexadecimal flags, with no
 * handling of culture, whitespace or a plus sign. Whenever the second character is 'x',
 * ParseInteger and ParseDouble pass the whole string to ParseFlags, which skips the first two
 * characters without checking them.
 */
using System;

namespace CyvaRa.Wow
{
    public static class WowUtility
    {
        public static int ParseInteger(string s)
        {
            var len = s.Length;
            if (len > 1 && s[1]=='x')
            {
                // In the default unchecked context, casting the ulong to int keeps the low 32
                // bits, so "0xFFFFFFFF" yields -1.
                return (int)ParseFlags(s);
            }

            int ret = 0;
            int m = 1;
            int i = 0;
            // An empty string throws at s[0], and a lone "-" returns 0. For "-42", m becomes -1
            // and the digits build 4, then 42, giving -42. The code does not check for overflow.
            if (s[i] == '-')
            {
                m = -1;
                i = 1;
            }
            for(;i<len;i++)
            {
                var c = s[i];
                if (c <= '9' && c >= '0')
                {
                    ret = ret * 10 + (c - '0');
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            return ret * m;
        }

        public static double ParseDouble(string s)
        {
            var len = s.Length;
            if (len > 1 && s[1] == 'x')
            {
                return ParseFlags(s);
            }

            double ret = 0;
            int m = 1;
            int i = 0;
            if (s[i] == '-')
            {
                m = -1;
                i = 1;
            }
            // dec stays 0 until the dot, is set to 1 there, and is multiplied by 10 at each later
            // character, which makes it the divisor for the fraction. For "-3.25", ret reaches 325
            // and dec reaches 100, giving -3.25. A second dot throws, and "3." yields 3.
            double dec = 0;
            for (; i < len; i++)
            {
                dec *= 10;
                var c = s[i];
                if (c <= '9' && c >= '0')
                {
                    ret = ret * 10 + (c - '0');
                }
                else if (c == '.')
                {
                    if (dec != 0)
                    {
                        throw new ArgumentException();
                    }
                    dec = 1;
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            if (dec == 0)
            {
                dec = 1;
            }
            return ret * m / dec;
        }

		public static ulong ParseFlags(string s)
        {
            var len = s.Length;
            ulong ret = 0;
            for (int i=2; i<len;i++)
            {
                var c = s[i];
                if (c <= '9' && c >= '0')
                {
                    // Each hex digit shifts the total four bits left, so "0x1F" gives 1, then 16 +
                    // 15 = 31. Past 16 digits the high bits are shifted out, and "0x" alone
                    // returns 0.
                    ret = (ret<<4) + (ulong)(c - '0');
                }
				else
				{
					if (c >= 'a' && c <= 'f')
					{
						// Subtracting 0x20 maps lower-case a-f onto A-F.
						c = (char)(c - ((char)0x20));
					}

					if (c >= 'A' && c <= 'F')
					{
						ret = (ret << 4) + (ulong)((c - 'A') + 10);
					}
					else
					{
						throw new ArgumentException();
					}
				}
            }
            return ret;
        }
    }
}
