namespace CyvaRa.Wow
{
	/// <summary>
	/// Creature type numbers. The order is fixed.
	/// </summary>
	public enum CreatureTypes
	{
		Unspecified = 0,
		Beast = 1,
		Critter = 2,
		Dragonkin = 3,
		Demon = 4,
		//10 and under match World of Logs
		Elemental = 5,
		GasCloud = 6,
		Giant = 7,
		Humanoid = 8,
		Mechanical = 9,
		NonCombatPet = 10,
		Totem = 11,
		Undead = 12
	}
}
