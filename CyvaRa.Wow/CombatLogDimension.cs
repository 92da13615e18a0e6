namespace CyvaRa.Wow
{
	/// <summary>
	/// Values 7 to 9 are not used; the numbers are fixed and must not be changed.
	/// </summary>
	public enum CombatLogDimension
	{
		/// <summary>
		/// Who hurt whom and how much
		/// </summary>
		Damage = 0,
		/// <summary>
		/// Who healed who how much
		/// </summary>
		Healing = 1,
		/// <summary>
		/// Target only
		/// </summary>
		DamageTaken = 2,
		/// <summary>
		/// Target only
		/// </summary>
		HealingReceived = 3,
		/// <summary>
		/// Who gave which buffs to whom how long
		/// </summary>
		AuraGained = 4,
		/// <summary>
		/// Who cast what what buffs and on whom how many times
		/// </summary>
		AuraCast = 5,
		/// <summary>
		/// Target only
		/// </summary>
		PowerGained = 6,
		/// <summary>
		/// Who interrupted whom of what
		/// </summary>
		Interrupts = 10,
		/// <summary>
		/// Who dispelled whom of what
		/// </summary>
		Dispels = 11,
		/// <summary>
		/// Who summoned whom
		/// </summary>
		Summons = 12
	}
}
