namespace CyvaRa.Wow
{
	/// <summary>
	/// Values are the game's enchant ids.
	/// </summary>
	public enum EnchantIds
	{
		/// <summary>
		/// Weapon enchant that gives 40 primary stat
		/// </summary>
		RuneOfTheFallenCrusader = 3368,
		/// <summary>
		/// Weapon enchant that gives 55 unmodified AP
		/// </summary>
		RuneOfRazorice = 3370,
		/// <summary>
		/// Weapon enchant that gives an additional 5 stamina
		/// </summary>
		RuneOfTheStoneskinGargoyle = 3847,
		/// <summary>
		/// Back enchant that gives 1000 armor
		/// </summary>
		CoastalSurge = 5946,
		/// <summary>
		/// Back enchant that gives 750 general + engineer navigation
		/// </summary>
		Siphoning = 5948,
		/// <summary>
		/// Back enchant that gives 800 general + engineer navigation
		/// </summary>
		TorrentOfElements = 5949,
		/// <summary>
		/// Back enchant that gives 750 general + engineer navigation
		/// </summary>
		GaleForceStriking = 5950,
		/// <summary>
		/// Back enchant that gives 500 versatility + engineer navigation
		/// </summary>
		VersatileNavigation = 5962,
		/// <summary>
		/// Back enchant that gives 500 haste + engineer navigation
		/// </summary>
		QuickNavigation = 5963,
		/// <summary>
		/// Back enchant that gives 500 mastery + engineer navigation
		/// </summary>
		MasterfulNavigation = 5964,
		/// <summary>
		/// Back enchant that gives 500 critical strike + engineer navigation
		/// </summary>
		DeadlyNavigation = 5965,
		/// <summary>
		/// Back enchant that gives 500 stamina + engineer navigation
		/// </summary>
		StalwartNavigation = 5966,
		/// <summary>
		/// Accessory enchant that gives 275 critical strike
		/// </summary>
		CrowsNestScope = 5955,
		/// <summary>
		/// Accessory enchant that gives 275 haste
		/// </summary>
		MoneliteScopeOfAlacrity = 5956,
		/// <summary>
		/// Accessory enchant that gives 275 mastery
		/// </summary>
		IncendiaryAmmunition = 5957,
		/// <summary>
		/// Accessory enchant that gives 275 versatility
		/// </summary>
		FrostLacedAmmunition = 5958
	}
}
