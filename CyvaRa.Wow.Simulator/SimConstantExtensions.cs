/*
 * Extension helpers that turn enum values into readable labels, map the four secondary ratings to
 * and from their rating-multiplier stats, sort stats into damage, heal, shield, effect and spell
 * modifier groups, and pick the Dps, Hps or Nps figures from a SimDataPoint. GameText builds a
 * coded string from an id and a value using a rotated character table and a hash. The only shared
 * state is the label table and the regex, both built once in the static constructor and only read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

	namespace CyvaRa.Wow.Simulator
	{
		public static class SimConstantExtensions
		{
			/// <summary>
			/// Label overrides keyed first by enum type, then by the member name that ToString
			/// returns; any type or name not listed falls back to the regex split in ToDisplayText.
			/// </summary>
			static readonly Dictionary<Type, Dictionary<string, string>> _enumDisplayValues;
		static readonly Regex _enumReg;
		
		static SimConstantExtensions()
		{
			_enumDisplayValues = new Dictionary<Type, Dictionary<string, string>>
			{
				{ typeof(ProcTriggerTypes), new Dictionary<string, string>
				{
					{ "SpellCastStart", "Cast Start" },
					{ "SpellChannelEnd", "Channel End" },
					{ "SpellOnCast", "Cast Success" },
					{ "SpellCast", "Cast Complete" },
				} },
				{ typeof(WowStatCombineTypes), new Dictionary<string, string>
				{
					{ "Add", "Additive" },
					{ "Multiply", "Multiplier" },
				} },
				{ typeof(RotationActionTypes), new Dictionary<string, string>
				{
					{ "List", "Action List" },
					{ "ReTarget", "Try Another Target" },
				} },
				{ typeof(VariableTypes), new Dictionary<string, string>
				{
					{ "Bool", "Boolean" },
				} },
				{ typeof(CastInterruptModes), new Dictionary<string, string>
				{
					{ "Immediate", "Immediately" },
				} },
				{ typeof(TargetLevels), new Dictionary<string, string>
				{
					{ "PlusThree", "+3" },
					{ "PlusTwo", "+2" },
					{ "PlusOne", "+1" },
					{ "Even", "Same" },
				} },
				{ typeof(WowStats), new Dictionary<string, string>
				{
					{ "AlternatePowerCostMod", "Alternate Power Cost" },
					{ "AlternatePowerRegenMod", "Alternate Power Regen" },
					{ "CastModifier", "Cast Time" },
					{ "ChannelModifier", "Channel Time" },
					{ "GcdModifier", "Global Cooldown" },
					{ "MaxAlternatePowerMod", "Max Alternate Power" },
					{ "MaxPowerMod", "Max Power" },
					{ "MaxTargetsMod", "Max Targets" },
					{ "PowerCostMod", "Power Cost" },
					{ "PowerRegenMod", "Power Regen" },
				} },
				{ typeof(PowerTypes), new Dictionary<string, string>
				{
					{ "LunarPower", "Astral Power" },
				} },
				{ typeof(SpellSchools), new Dictionary<string, string>
				{
					{ "Shadowstorm", "Plague" },
					{ "Spellstorm", "Astral" },
					{ "Holyfire", "Radiant" },
					{ "Shadowlight", "Twilight" },
				} },
				{ typeof(PeriodicRefreshTypes), new Dictionary<string, string>
				{
					{ "Replace", "30% Rule" },
				} },
				{ typeof(SimBatchComboModes), new Dictionary<string, string>
				{
					{ "All", "Try Combos" },
					{ "Isolate", "Try Individual" },
				} },
				{ typeof(SimBatchSampleModes), new Dictionary<string, string>
				{
					{ "Random", "Random Grid" },
					{ "FullRandom", "Random Continuous" },
				} },
				{ typeof(FoodTypes), new Dictionary<string, string>
				{
					{ "PrimaryStat", "Feast" },
				} },
			};
			// Captures each run of capital letters so ToDisplayText can put a space before it,
			// e.g. "GcdModifier" becomes " Gcd Modifier" and is then trimmed to "Gcd Modifier";
			// consecutive capitals stay in one run and are not split apart.
			_enumReg = new Regex("([A-Z]+)");
		}
		
		public static string ToDisplayText(this Enum enumVal)
		{
			var displayVals = _enumDisplayValues.GetOrDefault(enumVal.GetType(), null);
			// When the type has no entry, displayVals is null and the ?. skips the name lookup, so
			// both kinds of miss end in the regex fallback.
			var displayVal = displayVals?.GetOrDefault(enumVal.ToString(), null);
			if(displayVal == null)
			{
				return _enumReg.Replace(enumVal.ToString(), " $1").Trim();
			} else
			{
				return displayVal;
			}
		}
		/// <summary>
		/// Only the four secondary ratings have a multiplier stat; every other input gives None.
		/// </summary>
		public static WowStats ToMultiplierStat(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.CriticalStrike: return WowStats.CritRatingMultiplier;
				case WowStats.Haste: return WowStats.HasteRatingMultiplier;
				case WowStats.Mastery: return WowStats.MasteryRatingMultiplier;
				case WowStats.Versatility: return WowStats.VersatilityRatingMultiplier;
			}
			return WowStats.None;
		}
		
		
		/// <summary>
		/// Inverse of ToMultiplierStat, but any other input is returned unchanged instead of None,
		/// so ToRegularStat(Haste) is Haste.
		/// </summary>
		public static WowStats ToRegularStat(this WowStats multiplierStat)
		{
			switch(multiplierStat)
			{
				case WowStats.CritRatingMultiplier: return WowStats.CriticalStrike;
				case WowStats.HasteRatingMultiplier: return WowStats.Haste;
				case WowStats.MasteryRatingMultiplier: return WowStats.Mastery;
				case WowStats.VersatilityRatingMultiplier: return WowStats.Versatility;
			}
			return multiplierStat;
		}
		

		
		/// <summary>
		/// Exactly the union of the damage, heal and shield groups below; keep it in step when a
		/// stat is added to one of them.
		/// </summary>
		public static bool IsEffectModifier(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.CriticalStrike:
				case WowStats.CritDamageMultiplier:
				case WowStats.CritHealingMultiplier:
				case WowStats.ExtraCritDamageMultiplier:
				case WowStats.IgnoreArmor:
				case WowStats.DamageMultiplier:
				case WowStats.ExtraCritHealingMultiplier:
				case WowStats.HealingMultiplier:
				case WowStats.MaxTargetsMod:
				case WowStats.ShieldMultiplier:
					return true;
			}
			return false;
		}
		
		public static bool IsDamageEffectModifier(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.CriticalStrike:
				case WowStats.CritDamageMultiplier:
				case WowStats.ExtraCritDamageMultiplier:
				case WowStats.IgnoreArmor:
				case WowStats.DamageMultiplier:
				case WowStats.MaxTargetsMod:
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// MaxTargetsMod counts for damage and heal but not shield, while shields share the healing
		/// multipliers.
		/// </summary>
		public static bool IsHealEffectModifier(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.CriticalStrike:
				case WowStats.CritHealingMultiplier:
				case WowStats.ExtraCritHealingMultiplier:
				case WowStats.HealingMultiplier:
				case WowStats.MaxTargetsMod:
					return true;
			}
			return false;
		}
		
		public static bool IsShieldEffectModifier(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.CriticalStrike:
				case WowStats.CritHealingMultiplier:
				case WowStats.ExtraCritHealingMultiplier:
				case WowStats.HealingMultiplier:
				case WowStats.ShieldMultiplier:
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// MaxTargetsMod also appears here, so a stat can be both a spell modifier and an effect
		/// modifier.
		/// </summary>
		public static bool IsSpellModifier(this WowStats stat)
		{
			switch(stat)
			{
				case WowStats.MoveCasting:
				case WowStats.GcdModifier:
				case WowStats.ChannelModifier:
				case WowStats.CastModifier:
				case WowStats.MaxTargetsMod:
				case WowStats.PowerCostMod:
				case WowStats.AlternatePowerCostMod:
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Dps, Hps and Nps read the matching fields; any other metric falls back to the point's
		/// own parameterless GetResponse. GetResponseError and GetResponseDev follow the same
		/// mapping and should change together.
		/// </summary>
		public static double GetResponse(this SimDataPoint point, GearingStrategyMetrics metric)
		{
			switch(metric)
			{
				case GearingStrategyMetrics.Dps:
					return point.Dps;
				case GearingStrategyMetrics.Hps:
					return point.Hps;
				case GearingStrategyMetrics.Nps:
					return point.Nps;
				default:
					return point.GetResponse();
			}
		}
		public static double GetResponseError(this SimDataPoint point, GearingStrategyMetrics metric)
		{
			switch(metric)
			{
				case GearingStrategyMetrics.Dps:
					return point.DpsError;
				case GearingStrategyMetrics.Hps:
					return point.HpsError;
				case GearingStrategyMetrics.Nps:
					return point.NpsError;
				default:
					return point.GetResponseError();
			}
		}
		public static double GetResponseDev(this SimDataPoint point, GearingStrategyMetrics metric)
		{
			switch(metric)
			{
				case GearingStrategyMetrics.Dps:
					return point.DpsDev;
				case GearingStrategyMetrics.Hps:
					return point.HpsDev;
				case GearingStrategyMetrics.Nps:
					return point.NpsDev;
				default:
					return point.GetResponseDev();
			}
		}
		
		public static bool IsTankHealer(this AllyHealers healer)
			=> healer.ToString().StartsWith("Tank");
		
		public static bool IsPetUnit(this UnitModes mode)
		{
			switch(mode)
			{
				case UnitModes.Pet:
				case UnitModes.PetConditional:
				case UnitModes.SpecificPets:
					return true;
			}
			return false;
		}
		
		
		
		/// <summary>
		/// Builds an alphabet from the distinct characters of id, val and the reversed id,
		/// enciphers val against a table of rotated alphabets keyed by the repeating reversed id,
		/// then hashes the result with m. An empty id with a non-empty val has no key characters
		/// and fails at the key loop.
		/// </summary>
		public static string GameText(this WowSettings blah, string id, string val, MD5 m)
		{
			var id2 = TrUtil.Z(() => new string(id.Reverse().ToArray()));
			
			var hs = new HashSet<char>(id.ToArray());
			hs.AddRange(val.ToArray());
			hs.AddRange(id2.ToArray());
			
			// cis gives each alphabet character its column index; every character of val and id2
			// is present, so the lookups at the cipher step always find an entry.
			var staticChars = hs.InOrder().ToArray();
			
			var matrix = new char[staticChars.Length][];
			var cis = new Dictionary<char, int>();
			for(int j = 0; j < staticChars.Length; j++)
				cis[staticChars[j]] = j;
			
			Action<int> matrixgen = ii =>
			{
				matrix[ii] = new char[staticChars.Length];
				// Row ii is the alphabet rotated right by ii, so matrix[r][c] is the character at
				// position (c - r) mod n. With alphabet "abc", row 1 is "cab".
				for(int i = 0, j = ii; i < staticChars.Length; matrix[ii][j] = staticChars[i++], j = ++j == staticChars.Length ? 0 : j);
			};
			
			for(int i = 0; i < staticChars.Length; i++)
				matrixgen(i);
			
			var encoder = new char[val.Length];
			// Key stream: encoder[i] is id2[i mod id2.Length]. With id2 of length 3 and val of
			// length 5, the key indices are 0,1,2,0,1.
			for(int i = 0, j = 0; i < val.Length; encoder[i++] = id2[j], j = ++j == id2.Length ? 0 : j);
			
			var ciphered = new char[val.Length];
			for(int i = 0; i < val.Length; i++)
			{
				// Row is chosen by the key character, column by the value character. With alphabet
				// "abc", key 'b' (row 1) and value 'c' (column 2) give position (2 - 1) = 1, which
				// is 'b'.
				ciphered[i] = matrix[cis[encoder[i]]][cis[val[i]]];
			}
			// Layout is the alphabet length as four digits, then the alphabet, then the
			// ciphertext; 12 characters gives prefix "0012". PadLeft does not cut lengths over
			// four digits.
			var idc = staticChars.Length.ToString().PadLeft(4, '0') + new string(staticChars) + new string(ciphered);
			
			// Hash of the unpadded text, as lowercase hex with the dashes removed; an MD5 instance
			// yields 32 characters.
			var hc = BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(idc))).Replace("-", "").ToLowerInvariant();
			var padding = 0;
			// Text shorter than 100 characters is filled with underscores to 100, and the fill
			// count is kept; length 60 gives padding 40.
			if(idc.Length < 100)
			{
				padding = 100 - idc.Length;
				idc = idc.PadRight(100, '_');
			}
			// Only the first item of the pair returned by H is kept.
			var gid = WowEnumExtensions.H(idc, hc).Item1;
			// Result is the hash length and the padding count, each as four digits, then gid; for
			// MD5 with padding 40 this starts "00320040".
			return hc.Length.ToString().PadLeft(4, '0') + padding.ToString().PadLeft(4, '0') + gid;
		}
	}
}
