namespace CyvaRa.Wow
{
	/// <summary>
	/// Ordered from most to least spending allowed.
	/// </summary>
	public enum EnchantThresholds
	{
		/// <summary>
		/// Spend lots of wowhead-class gold and lots of materials to enchant
		/// </summary>
		All,
		/// <summary>
		/// Spend lots of wowhead-class gold organically to enchant
		/// </summary>
		SomeExpensiveMats,
		/// <summary>
		/// Like SomeExpensiveMats, but no epic enchants outside the weapon slots
		/// </summary>
		NoEmbellishments,
		/// <summary>
		/// Spend lots of wowhead-class gold providing easier mats for enchanter to enchant
		/// </summary>
		NoExpensiveMats,
		/// <summary>
		/// Don't spend more than an estimated 200 gold to enchant
		/// </summary>
		None
	}
}
