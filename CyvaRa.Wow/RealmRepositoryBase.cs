/*
 * Resolves free-form realm text to a canonical realm name. Subclasses fill _realms (region to a
 * map whose values are canonical names) and _foreignRealms (region to groups of alias-to-key
 * maps). They must then call InitializeRealmLookups before ResolveRealm, because ResolveRealm
 * reads the normalized lookup that call builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow
{
    public abstract class RealmRepositoryBase : IRealmRepository
    {
        protected Dictionary<WowRegions, Dictionary<string, string>> _realms;
        protected Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>> _foreignRealms;

        /// <summary>
        /// Normalization removes whitespace, both apostrophe forms, hyphens, parentheses and
        /// underscores, then lower-cases, so "Shadow-Moon (PvP)" keys as "shadowmoonpvp".
        /// </summary>
        static Regex _badRealmChars = new Regex(@"[\s'’\-\(\)_]");
        Dictionary<string, string> _realmNormalizedToName;
        
        protected void InitializeRealmLookups()
        {
            _realmNormalizedToName = new Dictionary<string, string>();
            foreach (var region in _realms)
            {
                foreach (var realm in region.Value.Values)
                {
                    var key = _badRealmChars.Replace(realm, "").ToLower();
                    _realmNormalizedToName[key] = realm;
                }
            }

            // Foreign aliases are added after canonical names, so when two names normalize to the
            // same key the alias entry wins. Each alias value must be a key of _realms for the
            // same region, or indexing throws KeyNotFoundException.
            foreach (var domain in _foreignRealms)
            {
                foreach (var language in domain.Value.Values)
                {
                    foreach (var realm in language)
                    {
                        var foreignRealm = realm.Key;
                        var trueName = _realms[domain.Key][realm.Value];
                        var key = _badRealmChars.Replace(foreignRealm, "").ToLower();
                        _realmNormalizedToName[key] = trueName;
                    }
                }
            }
        }

        public Dictionary<WowRegions, List<string>> Realms()
        {
            var realms = new Dictionary<WowRegions, List<string>>();
            foreach (var region in _realms.Keys)
            {
                // Values are copied into new lists, so sorting leaves the stored dictionaries
                // untouched.
                realms[region] = _realms[region].Values.ToList();
                realms[region].Sort();
            }

            return realms;
        }

        public string ResolveRealm(string realmText, WowRegions? region = null)
        {
            if (string.IsNullOrEmpty(realmText))
            {
                return null;
            }

            realmText = _badRealmChars.Replace(realmText, "").ToLower();
            string retValue;
            _realmNormalizedToName.TryGetValue(realmText, out retValue);

            // When a region is given, the resolved name must be one of that region's canonical
            // values; a region that is not a key of _realms throws KeyNotFoundException.
            if (region != null && !_realms[region.Value].ContainsValue(retValue))
            {
                return null;
            }
            return retValue;
        }
    }
}
