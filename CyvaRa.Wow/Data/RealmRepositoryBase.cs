/*
 * Builds lookups that turn free-typed realm text into a canonical realm name. A derived class must
 * call InitializeRealmLookups before Realms or ResolveRealm, because both read fields that method
 * sets. Names are normalized by stripping whitespace, apostrophes, hyphens, parentheses and
 * underscores and then lowercasing, so spelling variants share one key. Foreign-language names go
 * into the same lookup and point at the realm's canonical name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow.Data
{
	public abstract class RealmRepositoryBase : IRealmRepository
	{
		private static Regex _badRealmChars = new Regex("[\\s'’\\-\\(\\)_]");

		private Dictionary<WowRegions, Dictionary<string, string>> _realms;
		private Dictionary<string, string> _realmNormalizedToName;
		private Dictionary<WowRegions, List<string>> _realmsSorted;

		protected void InitializeRealmLookups(Dictionary<WowRegions, Dictionary<string, string>> realms, Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>> foreignRealmMap)
		{
			_realms = realms;
			_realmsSorted = new Dictionary<WowRegions, List<string>>();
			_realmNormalizedToName = new Dictionary<string, string>();

			foreach (var region in _realms)
			{
				_realmsSorted[region.Key] = region.Value.Values.ToList();
				_realmsSorted[region.Key].Sort();

				foreach (var realmName in region.Value.Values)
				{
					// For example, "Aerie Peak" becomes "aeriepeak"; a later realm whose name
					// normalizes the same overwrites the earlier entry.
					var normalized = _badRealmChars.Replace(realmName, "").ToLower();
					_realmNormalizedToName[normalized] = realmName;
				}
			}

			foreach (var region in foreignRealmMap)
			{
				foreach (var language in region.Value)
				{
					foreach (var foreignRealm in language.Value)
					{
						var foreignName = foreignRealm.Key;
						// The map's value is a key into that region's realm dictionary, so an
						// unknown region or key throws.
						var realmName = _realms[region.Key][foreignRealm.Value];
						var normalized = _badRealmChars.Replace(foreignName, "").ToLower();
						_realmNormalizedToName[normalized] = realmName;
					}
				}
			}
		}

		public Dictionary<WowRegions, List<string>> Realms()
		{
			return _realmsSorted;
		}

		public string ResolveRealm(string realmText, WowRegions? region = null)
		{
			if (string.IsNullOrEmpty(realmText))
				return null;

			realmText = _badRealmChars.Replace(realmText, "").ToLower();
			_realmNormalizedToName.TryGetValue(realmText, out var realmName);

			// The lookup spans all regions, so a name that belongs to another region is rejected
			// here; an indexer miss on an absent region throws.
			if (region.HasValue && !_realms[region.Value].ContainsValue(realmName))
				return null;

			return realmName;
		}
	}
}
