/*
 * Buff sources with implicit sequential values starting at None as zero; inserting a member
 * mid-list shifts every later value.
 */
namespace CyvaRa.Wow
{
	public enum BuffTypes
	{
		None,
		Enchant,
		Trinket,
		Glyph,
		Talent,
		T15Two,
		T15Four,
		T16Two,
		T16Four,
		LegendaryMeta,
		LegendaryCloak,
		Symbiosis,
		Racial,
		Consumable,
		Profession,
		T17Two,
		T17Four,
		T17LTwo,
		T17LFour,
		LegendaryRing,
		Perk,
		T18Two,
		T18Four,
		T18LTwo,
		T18LFour,
		ClassHallEight,
		T19Two,
		T19Four,
		T20Two,
		T20Four,
		T21Two,
		T21Four
	}
}
