namespace CyvaRa.Wow
{
	/// <summary>
	/// Item level based budgets and scaling for stats, armor and weapons.
	/// </summary>
	public interface IRawDataRepository
	{
		/// <summary>
		/// Returns the budget for bonuses on item level, for any item
		/// </summary>
		int EffectBudget(int ilvl);

		/// <summary>
		/// Returns the budget for bonuses on stats, procs, and use effects on gear, based on input item level and game slot type
		/// Always non-negative
		/// </summary>
		int Budget(int ilvl, int gameSlotType);

		/// <summary>
		/// Returns the inverse of the above, need for being a trinket
		/// </summary>
		int TrinketBudgetToItemLevel(int budget);
		/// <summary>
		/// armorType is the game's armor type number.
		/// </summary>
		double Armor(int ilvl, int armorType);
		double ShieldArmor(int ilvl);
		double ShieldBlockAmount(int ilvl);
		/// <summary>
		/// Caster weapons use a separate damage table.
		/// </summary>
		double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster);
		double ScaleTrinket(int ilvl, double coefficient);
		double ScaleTrinketEffect(int ilvl, double coefficient);
		/// <summary>
		/// Rating scaling depends on slot; trinkets are the default.
		/// </summary>
		double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Trinket1);
	}
}
