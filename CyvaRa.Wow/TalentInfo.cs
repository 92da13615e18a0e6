/*
 * Describes the talent rules for a seven-tier, three-column talent grid and uses them to map any
 * talent choice onto a canonical one. Allowed sets, fallback remaps and conditional links come in
 * single-target and AoE forms, with cluster maps layered on top of both. GetFallbacks, GetLinks
 * and GetAllowed merge these into copies on each call. NormalizeTalents applies the merged rules
 * in passes until the result stops changing. TraverseTalentCombos walks all 3^7 = 2187
 * combinations and reports each distinct normalized result once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
	public class TalentInfo
	{
		public class TalentLink
		{
			public Dictionary<int, HashSet<int>>	RequiredTalents;
			public int								Fallback;

			/// <summary>
			/// A link holds only when, for every tier key in RequiredTalents, the talent chosen at
			/// that tier is in its set, so the keys index into talents and must lie in 0–6.
			/// </summary>
			public bool IsActive(int[] talents)
			{
				return (RequiredTalents.If()).All(x => x.Value.Contains(talents[x.Key]));
			}
		}

		public SubSpecs																						SubSpec						{ get; set; }
		public bool																							IsClustered					{ get; set; }
		public HashSet<string>																				BadNames					{ get; set; }
		public Dictionary<string, string>																	BadFallbacks				{ get; set; }
		public Dictionary<int, HashSet<int>>																ValuableSt					{ get; set; }
		public Dictionary<int, HashSet<int>>																ValuableAoe					{ get; set; }
		public Dictionary<int, Dictionary<int, int>>														FallbackSt					{ get; set; }
		public Dictionary<int, Dictionary<int, int>>														FallbackAoe					{ get; set; }
		public Dictionary<int, Dictionary<int, int>>														FallbackStCluster			{ get; set; }
		public Dictionary<int, Dictionary<int, int>>														FallbackAoeCluster			{ get; set; }
		public Dictionary<int, Dictionary<int, TalentLink>>													LinksSt						{ get; set; }
		public Dictionary<int, Dictionary<int, TalentLink>>													LinksAoe					{ get; set; }
		public Dictionary<int, Dictionary<int, TalentLink>>													LinksStCluster				{ get; set; }
		public Dictionary<int, Dictionary<int, TalentLink>>													LinksAoeCluster				{ get; set; }

		/// <summary>
		/// The AoE fallback and link maps are used only when at least one AoE map is non-empty;
		/// otherwise AoE requests use the single-target maps.
		/// </summary>
		private bool HasAoeStuff()
		{
			return FallbackAoe?.Count > 0 ||
				   LinksAoe?.Count > 0 ||
				   FallbackAoeCluster?.Count > 0 ||
				   LinksAoeCluster?.Count > 0;
		}

		private Dictionary<int, Dictionary<int, int>> GetFallbacks(bool aoe, bool cluster)
		{
			var fallbacks = (aoe && HasAoeStuff() ? FallbackAoe : FallbackSt) ?? new Dictionary<int, Dictionary<int, int>>();
			// Copying the inner dictionaries lets the cluster overrides below, and the removals in
			// TraverseTalentCombos, change the result without touching the stored properties.
			var final = fallbacks.ToDictionary(x => x.Key, x => new Dictionary<int, int>(x.Value));
			if (cluster)
			{
				var clusFallback = (aoe && HasAoeStuff() ? FallbackAoeCluster : FallbackStCluster) ?? new Dictionary<int, Dictionary<int, int>>();
				foreach (var tier in clusFallback)
				{
					// Cluster entries overwrite base entries with the same key: a base tier map
					// {1→2} plus a cluster map {1→3} yields 1→3.
					var innerFinal = final.GetOrAdd(tier.Key);
					foreach (var pair in tier.Value)
						innerFinal[pair.Key] = pair.Value;
				}
			}
			return final;
		}

		/// <summary>
		/// Returns col unchanged when the map, tier or column is missing. Each lookup is one step,
		/// so with 1→2 and 2→3 it returns 2 for 1; the chain is followed by later normalization
		/// passes.
		/// </summary>
		private static int GetFallback(int tier, int col, Dictionary<int, Dictionary<int, int>> fallbacks)
		{
			if (fallbacks == null)
				return col;
			if (fallbacks.TryGetValue(tier, out var b) && b.TryGetValue(col, out var c))
				return c;
			return col;
		}

		public int GetFallback(int tier, int col, bool aoe, bool cluster)
		{
			var fallbacks = GetFallbacks(aoe, cluster);
			return GetFallback(tier, col, fallbacks);
		}

		private Dictionary<int, Dictionary<int, TalentLink>> GetLinks(bool aoe, bool cluster)
		{
			var links = (aoe && HasAoeStuff() ? LinksAoe : LinksSt) ?? new Dictionary<int, Dictionary<int, TalentLink>>();
			var final = new Dictionary<int, Dictionary<int, TalentLink>>();
			foreach (var kv in links)
				final[kv.Key] = new Dictionary<int, TalentLink>(kv.Value);

			if (cluster)
			{
				var clusLinks = (aoe && HasAoeStuff() ? LinksAoeCluster : LinksStCluster) ?? new Dictionary<int, Dictionary<int, TalentLink>>();
				foreach (var tier in clusLinks)
				{
					var finalTier = final.GetOrAdd(tier.Key);
					foreach (var pair in tier.Value)
						finalTier[pair.Key] = pair.Value;
				}
			}

			return final;
		}

		public Dictionary<int, HashSet<int>> GetAllowed(bool aoe, bool cluster)
		{
			var allowed = aoe ? ValuableAoe : ValuableSt;
			// A single-target request with no single-target set uses the AoE set.
			if (allowed == null && ValuableAoe != null)
				allowed = ValuableAoe;
			var final = allowed.If().ToDictionary(x => x.Key, x => new HashSet<int>(x.Value));

			var fallbacks = GetFallbacks(aoe, cluster);
			// Every fallback target is added to the allowed set, so a remapped talent is not
			// replaced again as disallowed.
			foreach (var tier in fallbacks)
				foreach (var pair in tier.Value)
					final.GetOrAdd(tier.Key).Add(pair.Value);

			return final;
		}

		public static string TalentsToString(int[] talents)
		{
			// The two converters map arrays to digit strings and back, e.g. [2,1,3,1,2,2,3] ↔
			// "2131223". A null or empty string gives null, and a non-digit character makes
			// int.Parse throw.
			return talents == null ? "" : string.Join("", talents);
		}

		public static int[] TalentsToArray(string talents)
		{
			return !string.IsNullOrEmpty(talents) ? talents.Select(x => int.Parse(x.ToString())).ToArray() : null;
		}

		public string NormalizeTalents(string talents, string boss, Difficulties diff, bool aoe, bool cluster)
		{
			return TalentsToString(NormalizeTalents(TalentsToArray(talents), boss, diff, aoe, cluster));
		}

		public int[] NormalizeTalents(int[] talents, string boss, Difficulties diff, bool aoe, bool cluster)
		{
			var fallbacks = GetFallbacks(aoe, cluster);
			var links = GetLinks(aoe, cluster);
			var allowed = GetAllowed(aoe, cluster);
			return NormalizeTalents(talents, allowed, fallbacks, links, boss, diff, aoe);
		}

		private int[] NormalizeTalents(int[] talents, Dictionary<int, HashSet<int>> allowed, Dictionary<int, Dictionary<int, int>> fallbacks, Dictionary<int, Dictionary<int, TalentLink>> links, string boss, Difficulties diff, bool aoe, int counter = 0)
		{
			// When not clustered, every input becomes all 1s, so CountCombos returns 1.
			if (!IsClustered)
				return new[] { 1, 1, 1, 1, 1, 1, 1 };

			var modified = false;
			// Works on a copy, so the caller's array is unchanged. Links are checked against
			// normed, where earlier tiers are already rewritten, while the talent itself is read
			// from the input.
			var normed = talents.ToArray();
			for (var i = 0; i < normed.Length; ++i)
			{
				var talent = talents[i];
				if (links.TryGetValue(i, out var tier) && tier.TryGetValue(talent, out var link))
					normed[i] = link.IsActive(normed) && allowed[i].Contains(talent) ? talent : link.Fallback;
				else
				{
					normed[i] = GetFallback(i, talent, fallbacks);
					// A talent that is neither remapped nor allowed becomes the first member of
					// the tier's allowed set in enumeration order, or 1 if the set is empty
					// (FirstOrDefault gives 0), and that value is then remapped.
					if (normed[i] == talent && !allowed[i].Contains(talent))
					{
						normed[i] = allowed[i].FirstOrDefault();
						if (normed[i] == 0)
							normed[i] = 1;
						normed[i] = GetFallback(i, normed[i], fallbacks);
					}
				}
				modified |= normed[i] != talent;
			}

			// Passes repeat while anything changes, up to ten extra passes, so cycles still stop.
			// With 1→2 and 2→3 and 3 allowed, talent 1 becomes 2, then 3, then a third pass
			// changes nothing.
			if (modified && counter < 10)
				normed = NormalizeTalents(normed, allowed, fallbacks, links, boss, diff, aoe, counter + 1);
			return normed;
		}

		public int CountCombos(string boss, Difficulties diff, bool aoe, bool cluster)
		{
			var fallbacks = GetFallbacks(aoe, cluster);
			var links = GetLinks(aoe, cluster);
			var finalAllowed = GetAllowed(aoe, cluster);

			var combos = new HashSet<string>();
			// The shared combo array is safe to hand over because NormalizeTalents copies it.
			TraverseTalentCombos(0, new int[7], combo =>
			{
				var normed = TalentsToString(NormalizeTalents(combo, finalAllowed, fallbacks, links, boss, diff, aoe));
				if (!combos.Contains(normed))
					combos.Add(normed);
			});

			return combos.Count;
		}

		public void TraverseTalentCombos(string boss, Difficulties diff, bool aoe, bool cluster, Action<int[]> action, IList<(int tier, int talent)> extraAllowed = null)
		{
			var fallbacks = GetFallbacks(aoe, cluster);
			var links = GetLinks(aoe, cluster);
			var finalAllowed = GetAllowed(aoe, cluster);

			// Each extra talent is made allowed and its fallback entry is removed, so it survives
			// normalization. Both changes apply only to the per-call copies.
			foreach (var (tier, talent) in extraAllowed.If())
			{
				finalAllowed.GetOrAdd(tier).Add(talent);
				if (fallbacks.TryGetValue(tier, out var fallback))
				{
					if (fallback.ContainsKey(talent))
						fallback.Remove(talent);
				}
			}

			var combos = new HashSet<string>();
			TraverseTalentCombos(0, new int[7], combo =>
			{
                var normed = NormalizeTalents(combo, finalAllowed, fallbacks, links, boss, diff, aoe);
                var normedStr = TalentsToString(normed);
				// The action gets each distinct normalized array once, and each array is a new
				// instance.
				if (combos.Add(normedStr))
					action.Invoke(normed);
			});
		}

		public void PrintAllowedTalents(bool aoe, bool cluster)
		{
			var allowedSubSpec = GetAllowed(aoe, cluster);
			// Prints one row per tier, with X for each allowed column from 1 to 3.
			for (var y = 0; y < 7; ++y)
			{
				for (var x = 1; x <= 3; ++x)
				{
					if (allowedSubSpec[y].Contains(x))
						Console.Write("X ");
					else
						Console.Write("_ ");
				}
				Console.WriteLine();
			}
		}

		public static void TraverseTalentCombos(Action<int[]> action)
		{
			TraverseTalentCombos(0, new int[7], action);
		}

		/// <summary>
		/// Depth-first, columns 1 to 3 in order, so the first combo is 1111111 and the last is
		/// 3333333. The same array goes to the action every time and is reset to 0 on unwind, so
		/// the action must copy it to keep it.
		/// </summary>
		private static void TraverseTalentCombos(int pos, int[] combo, Action<int[]> action)
		{
			if (pos == 7)
				action(combo);
			else
				for (var i = 1; i <= 3; ++i)
				{
					combo[pos] = i;
					TraverseTalentCombos(pos + 1, combo, action);
					combo[pos] = 0;
				}
		}
	}
}
