/*
 * Bit flags for buff categories that combine with bitwise OR; None is zero.
 */
using System;

namespace CyvaRa.Wow
{
	[Flags]
	public enum BuffCategories
	{
		None = 0,
		Damage = 1,
		Healing = 2,
		Defense = 4,
		Debuff = 8,
		Junk = 0x10,
	}
}
