namespace CyvaRa.Wow.Raw
{
	public class RawSpellEffect
	{
		// ID (32460)
		public int Id { get; set; }

		// Effect # (1/2/3) (computed)
		public int Index { get; set; }

		// 1st effect type/subtype dropdown combo (computed)
		// the following are used:
		// direct
		// dot
		// cast
		// hit
		// tick
		// trigger
		// proc
		// stat
		// -
		public string Type { get; set; }

		public string Subtype { get; set; }

		// 3rd row
		// Avg, delta

		// Avg; Damage; 50 => 50-100% of damage available, Healing for example there's 20-40% above actual -> 40% (delta is 40 and X spell power => if you already had 0 spell power, and get 100, 20 => 20-40% above healing) 
		public double Average { get; set; }

		// delta value is 1 above, and upper (min-100%) limit in effect
		public double Delta { get; set; }

		// 4th row
		// Spell Power Coefficent, Attack Power Coefficent
		public double SpCoeff { get; set; }

		public double ApCoeff { get; set; }

		// 5th row
		// Amplitude (s), 
		public double Amplitude { get; set; }

		// radius min max
		public double RadiusMin { get; set; }
		public double RadiusMax { get; set; }

		// base val for periodic actions
		public double BaseValue { get; set; }

		public int MiscValue { get; set; }

		public int MiscValue2 { get; set; }

		/// <summary>
		/// No initializer, so this stays null when the source omits it. Check for null before
		/// indexing.
		/// </summary>
		public ulong[] ClassFlags { get; set; }

		public int TriggersSpellId { get; set; }

		// for chain EffectType they can have chained modifier for next chained target from main target => * math.pow(ChainMultiplier, Index)
		public double ChainMultiplier { get; set; }

		public double PointsPerComboPoints { get; set; }

		public double RealPointsPerLevel { get; set; }

		public int Mechanic { get; set; }

		public int ChainTargets { get; set; }

		public int Targeting1 { get; set; }

		public int Targeting2 { get; set; }

		// the value specified for this effect, not affected by random scaling or spell power
		public double EValue { get; set; }

		/// <summary>
		/// Type and Subtype are the only string fields, so afterwards no string here is empty.
		/// Callers test only for null.
		/// </summary>
		public void RemoveEmptyStrings()
		{
			if (string.IsNullOrEmpty(Type)) Type = null;
			if (string.IsNullOrEmpty(Subtype)) Subtype = null;
		}
	}
}
