namespace CyvaRa.Wow
{
	/// <summary>
	/// Zero means no faction.
	/// </summary>
	public enum Factions {
		None = 0,
		Alliance = 1,
		Horde = 2
	}
}
