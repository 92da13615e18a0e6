namespace CyvaRa.Wow
{
	/// <summary>
	/// Zero means no faction.
	/// </summary>
	public enum Factions {
		None = 0,
		Alliance = 1,
		Horde = 2,
		Neutral = 3,
		/// <summary>
		/// A player who may use items of either faction.
		/// </summary>
		Any = 4
	}
}
