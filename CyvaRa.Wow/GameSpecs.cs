/*
 * Specializations keyed by fixed numeric ids rather than sequential values. Members are grouped by
 * class, so numbers jump: MageArcane is 62 while DeathKnightBlood is 250. Reordering members is
 * harmless because ids are explicit, but changing a number changes parsed or stored values. No
 * member is zero.
 */
namespace CyvaRa.Wow
{
	public enum GameSpecs
	{
		DeathKnightBlood = 250,
		DeathKnightFrost = 251,
		DeathKnightUnholy = 252,
		DemonHunterHavoc = 577,
		DemonHunterVengeance = 581,
		DruidBalance = 102,
		DruidFeral = 103,
		DruidGuardian = 104,
		DruidRestoration = 105,
		HunterBeastMastery = 253,
		HunterMarksmanship = 254,
		HunterSurvival = 255,
		MageArcane = 62,
		MageFire = 63,
		MageFrost = 64,
		MonkBrewmaster = 268,
		MonkMistweaver = 270,
		MonkWindwalker = 269,
		PaladinHoly = 65,
		PaladinProtection = 66,
		PaladinRetribution = 70,
		PriestDiscipline = 256,
		PriestHoly = 257,
		PriestShadow = 258,
		RogueAssassination = 259,
		RogueOutlaw = 260,
		RogueSubtlety = 261,
		ShamanElemental = 262,
		ShamanEnhancement = 263,
		ShamanRestoration = 264,
		WarlockAffliction = 265,
		WarlockDemonology = 266,
		WarlockDestruction = 267,
		WarriorArms = 71,
		WarriorFury = 72,
		WarriorProtection = 73
	}
}
