/*
 * Holds a seven-tier talent selection for a spec, indexable by tier and convertible to and from a
 * digit string such as "1213321".
 */
using System;
using System.Linq;

namespace CyvaRa.Wow
{
	public class TalentProfile
	{
		public int[] Talents { get; set; } = new int[7];

		public Specs Spec { get; set; }
		public int this[int index]
		{
			get => Talents[index];
			set => Talents[index] = value;
		}

		public override string ToString()
		{
			return string.Join("", Talents);
		}

		public void FromString(string str)
		{
			if (str == null)
				throw new FormatException("The provided talent string is null.");

			str = str.Trim();
			// Short input is right-padded, e.g. "123" becomes "1230000", so missing tiers read as
			// 0. Input longer than seven characters after trimming throws.
			str = str.PadRight(7, '0');
			if (string.IsNullOrWhiteSpace(str) || str.Length > 7)
				throw new FormatException("The provided talent string was not the correct length.");

			for (var i = 0; i < 7; ++i)
			{
				if (str.Length <= i)
					break;
				var num = int.Parse(str.Substring(i, 1));
				if (num < 0 || num > 3)
					throw new FormatException($"Invalid talent value for tier {i + 1}.");
				Talents[i] = num;
			}
		}
	}
}
