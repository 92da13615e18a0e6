namespace CyvaRa.Wow
{
	/// <summary>
	/// Numbers are the game's difficulty ids, not in declaration order; Mythic5 is 23 and Lfr is
	/// 17.
	/// </summary>
	public enum Difficulties
	{
		/// <summary>
		/// Used for outdoor difficulty but should never appear in combat log context
		/// </summary>
		None = -1,
		/// <summary>
		/// Used for outdoor difficulty
		/// </summary>
		Outdoor = 0,
		/// <summary>
		/// 5 players, Heroic item level
		/// </summary>
		Normal5 = 1,
		/// <summary>
		/// 5 players, Mythic item level;
		/// </summary>
		Heroic5 = 2,
		/// <summary>
		/// 5 players, Mythic dungeon.
		/// </summary>
		Mythic5 = 23,
		/// <summary>
		/// Mythic +1 to +5
		/// </summary>
		Challenge5 = 8,
		/// <summary>
		/// Pre-Mists of Pandaria Raid Finder
		/// </summary>
		OldLfr = 7,
		/// <summary>
		/// 10 players, Heroic item level
		/// </summary>
		OldNormal10 = 3,
		/// <summary>
		/// 25 players, Heroic item level
		/// </summary>
		OldNormal25 = 4,
		/// <summary>
		/// 10 players, Mythic item level;
		/// </summary>
		OldHeroic10 = 5,
		/// <summary>
		/// 25 players, Mythic item level;
		/// </summary>
		OldHeroic25 = 6,
		/// <summary>
		/// 40 players, Heroic
		/// </summary>
		Classic40 = 9,
		/// <summary>
		/// Mythic-level scenario
		/// </summary>
		HeroicScenario = 11,
		/// <summary>
		/// Heroic-level scenario
		/// </summary>
		NormalScenario = 12,
		/// <summary>
		/// Raid Finder item level
		/// </summary>
		Lfr = 17,
		/// <summary>
		/// Normal item level
		/// </summary>
		Normal = 14,
		/// <summary>
		/// Heroic item level
		/// </summary>
		Heroic = 15,
		/// <summary>
		/// Mythic item level
		/// </summary>
		Mythic = 16,
		/// <summary>
		/// 40 players, Mythic item level
		/// </summary>
		Event40 = 18,
		/// <summary>
		/// 5 players, Mythic item level, Combatant+ defined item level
		/// </summary>
		Event5 = 19
	}
}
