/*
 * Describes a boss for listing and sorting. The JSON constructor resolves the zone and boss
 * against known constants. It falls back to an "unspecified" zone named "Imaginary", with
 * int.MaxValue orders, when they don't match. Validate recomputes both orders from the stored
 * ZoneKey and Boss.
 */
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
	public class SimBossDescriptor
	{
		public string Name { get; set; }
		public string Title { get; set; }
		public string ZoneKey { get; set; }
		public string ZoneText { get; set; }
		public int ZoneOrder { get; set; }
		public string Boss { get; set; }
		public int BossOrder { get; set; }
		public Difficulties Difficulty { get; set; }
		public System.Collections.Generic.HashSet<RotationModes> Modes { get; set; }

		public bool IsUser { get; set; }
		public string ShareId { get; set; }
		public string Username { get; set; }
		public bool NoDps { get; set; }
		public bool NoHeal { get; set; }
		public bool NoTank { get; set; }
		public int LengthSec { get; set; }
		public double LengthVaryPercent { get; set; }
		public int MinLengthSec { get; set; }
		public int MaxLengthSec { get; set; }

		public SimBossDescriptor()
		{
			// Used for deserialization
		}

		public SimBossDescriptor(BossJson json)
		{
			// The zone is used only when both names are given, the zone is known and its boss list
			// contains the boss.
			bool tryZone = json.Zone != null && json.Boss != null &&
				WowConstants.Zones.ZoneKeyToName.ContainsKey(json.Zone) &&
				WowConstants.Bosses.BossesByZoneKey[json.Zone].Contains(json.Boss);
			Name = json.Name;
			Title = json.Title ?? json.Name;
			ZoneKey = tryZone ? json.Zone : "unspecified";
			ZoneText = tryZone ? WowConstants.Zones.ZoneKeyToName[json.Zone] : "Imaginary";
			// Unmatched entries get int.MaxValue, so they sort after all known zones and bosses.
			ZoneOrder = tryZone ? System.Array.IndexOf(WowConstants.Zones.RaidZonesOrdered, json.Zone) : int.MaxValue;
			// Falls back to Title, then Name, when no boss is given.
			Boss = json.Boss ?? json.Title ?? json.Name;
			BossOrder = tryZone ? System.Array.IndexOf(WowConstants.Bosses.BossesByZoneKey[json.Zone], json.Boss) : int.MaxValue;

			Difficulty = json.Difficulty;
			Modes = json.Modes;
			NoDps = json.NoDps;
			NoHeal = json.NoHeal;
			NoTank = json.NoTank;
			LengthSec = json.LengthSec;
			LengthVaryPercent = json.LengthVaryPercent;
			MinLengthSec = json.MinLengthSec;
			MaxLengthSec = json.MaxLengthSec;
		}

		/// <summary>
		/// Unknown zones or bosses get int.MaxValue. BossOrder is left unchanged when Boss is empty
		/// or the zone has no boss list, and nothing changes when ZoneKey is empty.
		/// </summary>
		public void Validate()
		{
			if (!string.IsNullOrEmpty(ZoneKey))
			{
				ZoneOrder = System.Array.IndexOf(WowConstants.Zones.RaidZonesOrdered, ZoneKey);
				if (ZoneOrder == -1)
					ZoneOrder = int.MaxValue;
				if (!string.IsNullOrEmpty(Boss) &&
					WowConstants.Bosses.BossesByZoneKey.TryGetValue(ZoneKey, out string[] bosses))
				{
					BossOrder = System.Array.IndexOf(bosses, Boss);
					if (BossOrder == -1)
						BossOrder = int.MaxValue;
				}
			}
		}
	}
}
