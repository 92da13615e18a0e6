/*
 * Mutable record of one spell's raw data: text and icon, school and masks, range, cooldowns and
 * charges, power costs, proc and RPPM settings, cast time, scaling and its effects. Its one
 * method, RemoveEmptyStrings, turns blank text into null on the spell and then calls the same
 * method on its effects. After that, empty and missing strings look alike to later code.
 */
namespace CyvaRa.Wow.Raw
{
	public class RawSpell
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Tooltip { get; set; }
		public string DescVars { get; set; }
		public string Icon { get; set; }
		public double ProjectileSpeed { get; set; } // traveling speed of spell
		public SpellSchools School { get; set; }
		public ulong ClassMask { get; set; }
		public ulong RaceMask { get; set; }
		public int ScalingType { get; set; }
		public int MaxScalingLevel { get; set; }
		public int SpellLearnedLevel { get; set; }
		public int MaxLevel { get; set; }
		public double MinRange { get; set; }
		public double MaxRange { get; set; }
		public int MaxAffectedNum { get; set; }

		public int CooldownMs { get; set; }
		public int GcdMs { get; set; }
		public int Charges { get; set; }
		public int ChargeCooldownMs { get; set; }

		public RawPowerCost[] Power { get; set; }

		public int Category { get; set; }
		public int CategoryCooldownMs { get; set; }
		public int DurationMs { get; set; }
		public int MaxStack { get; set; }

		public double ProcChance { get; set; }
		public int ProcCharges { get; set; }
		public string ProcRules { get; set; }
		public int ProcIcdMs { get; set; }

		public double Rppm { get; set; }
		public bool RppmScalesWithHaste { get; set; }
		public bool RppmScalesWithCrit { get; set; }
		public bool RppmScalesWithItemLevel { get; set; }
		public string RppmSpecModifiers { get; set; }
		public string RppmUnknownModifiers { get; set; }

		// cast time for spell
		public int CastMinMs { get; set; }
		public int CastMaxMs { get; set; }


		// scaling multiplier for spell effects when calculating their values; this doesn't change actual stat/percentage value
		public double ScalingMult { get; set; }
		public int ScalingMultLevel { get; set; }

		public int ReplaceSpellId { get; set; }

		public int ArtifactPowerId { get; set; }

		public RawSpellEffect[] Effects { get; set; }

		/// <summary>
		/// Each of the eight string properties that is null or empty ends up as null. A value made
		/// only of spaces is kept, because IsNullOrEmpty does not count whitespace as empty:
		/// Tooltip "" becomes null, while " " stays as it is.
		/// </summary>
		public void RemoveEmptyStrings()
		{
			if (string.IsNullOrEmpty(Name)) Name = null;
			if (string.IsNullOrEmpty(Description)) Description = null;
			if (string.IsNullOrEmpty(Tooltip)) Tooltip = null;
			if (string.IsNullOrEmpty(DescVars)) DescVars = null;
			if (string.IsNullOrEmpty(Icon)) Icon = null;
			if (string.IsNullOrEmpty(ProcRules)) ProcRules = null;
			if (string.IsNullOrEmpty(RppmSpecModifiers)) RppmSpecModifiers = null;
			if (string.IsNullOrEmpty(RppmUnknownModifiers)) RppmUnknownModifiers = null;

			// The effects pass through If() before they are enumerated, and each one clears its
			// own Type and Subtype the same way.
			foreach (var effect in Effects.If())
			{
				effect.RemoveEmptyStrings();
			}
		}
	}
}
