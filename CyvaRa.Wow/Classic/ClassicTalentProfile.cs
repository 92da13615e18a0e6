/*
 * Stores a talent profile as one digit per talent: FromString parses a trimmed string character by
 * character into Talents, ToString joins the digits back, and the indexer reads them with a
 * fallback of zero.
 */
using System;
namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Describe a talent profile
    /// </summary>
    public class ClassicTalentProfile
    {
        /// <summary>
        /// Create a new talent profile
        /// </summary>
        public ClassicTalentProfile()
        { }

        public Specs Spec { get; set; }

        /// <summary>
        /// Talents in talent prfile
        /// </summary>
        public int[] Talents { get; set; }

        /// <summary>
        /// Reads return 0 when Talents is null or the index is past the end; writes need Talents
        /// already filled and the index in range.
        /// </summary>
        public int this[int index]
        {
            get
            {
                if (Talents != null && Talents.Length > index)
                {
                    return Talents[index];
                }
                return 0;
            }
            set
            {
                Talents[index] = value;
            }
        }

        public override string ToString()
        {
            return string.Join("", Talents);
        }

        public void FromString(string str)
        {
            if (str == null)
            {
                throw new FormatException("The provided talent string is null.");
            }

            str = str.Trim();
            Talents = new int[str.Length];
            for (var i = 0; i < str.Length; i++)
            {
                // Each character becomes one rank, so " 0523 " gives [0,5,2,3]; a non-digit
                // character makes int.Parse throw FormatException.
                Talents[i] = int.Parse(str.Substring(i, 1));
            }
        }
    }
}
