/*
 * Keeps an in-memory cache of mechanics collections per subspec and version, and updates cached
 * collections by replaying rows from the WowSimMechanicsHistory table instead of reloading them.
 * GetMechanicsAsync returns a cached collection whose Timestamp matches, loads through the base
 * class on a first miss, and otherwise scans the version's history partition for rows not yet
 * read. Queued rows are applied to the cached collection of every spec for that version. One lock
 * guards all cache state and is released while awaiting storage.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CyvaRa;
using CyvaRa.Wow.Simulator.Input;
using Microsoft.Extensions.Logging;

namespace CyvaRa.Wow.Simulator.Data {
    // This is the cached version of SimMetadataRepository
    public class DevSimMetadataRepository : RefCachedSimMetadataRepository {
        private readonly IWowSimMetadataDatabase _db;

        /// <summary>
        /// Keyed by MechanicsCacheKey(subspec, version); history replay mutates these entries in
        /// place, so callers holding a returned collection see the changes.
        /// </summary>
        private readonly Dictionary<string, MechanicsCollection> _mechanicsCache = new Dictionary<string, MechanicsCollection>();
        /// <summary>
        /// Keyed by version only, holding the inverted timestamp of the newest history row applied,
        /// since one scan updates the collections of all specs for that version.
        /// </summary>
        private readonly Dictionary<string, string> _mechanicHistoryLastRead = new Dictionary<string, string>();
        private readonly object _mechanicsLock = new object();

        public DevSimMetadataRepository(TrSettings trSettings, WowSettings wowSettings, IWowSimMetadataDatabase db) : base(trSettings, wowSettings, db) {
            _db = db;
        }

        /// <summary>
        /// Subtracting from MaxValue ticks and padding to 19 digits makes later times give smaller
        /// strings, and ordinal order matches numeric order; a time 5 ticks before MaxValue gives
        /// 0000000000000000005, which sorts before any earlier time.
        /// </summary>
        private string ToTimestamp(DateTime dt) {
            return string.Format("{0:D19}", DateTime.MaxValue.Ticks - dt.Ticks);
        }

        public override async Task<MechanicsCollection> GetMechanicsAsync(SubSpecs subspec, string version, string versionTimestamp) {
            string cacheKey = MechanicsCacheKey(subspec, version);
            MechanicsCollection mechanics;
            lock (_mechanicsLock) {
                // A hit with a different Timestamp leaves mechanics non-null, which sends the call
                // to the history path below rather than a reload.
                if (_mechanicsCache.TryGetValue(cacheKey, out mechanics) && mechanics.Timestamp == versionTimestamp) {
                    return mechanics;
                }
            }

            if (mechanics == null) { // Didn't have it cached yet. Evil race condition possible, but well, whatever 2nd one catches up
                mechanics = await base.GetMechanicsAsync(subspec, version, versionTimestamp);
                lock (_mechanicsLock) {
                    if (!_mechanicsCache.ContainsKey(cacheKey)) {
                        _mechanicsCache[cacheKey] = mechanics;
                    } else { // if we race, pick 1 and only check for history updates from there
                        mechanics = _mechanicsCache[cacheKey];
                    }
                    _mechanicHistoryLastRead[version] = ToTimestamp(mechanics.LastUpdated == null ? DateTime.UtcNow : mechanics.LastUpdated.Value); // for ones that haven't been generated, we'll have to start at the beginning next dev session
                }
                return mechanics;
            }

            // Handle mechanics history
            string lastRead;
            lock (_mechanicsLock) {
                _mechanicHistoryLastRead.TryGetValue(version, out lastRead);
            }
            string newLastRead = null;

            var ops = new List<(string json, string rowKey, bool isDelete)>();
            await _db.ProcessPartitionAsJsonAsync("WowSimMechanicsHistory", DbSimMetadataRepository.MechanicPartitionKey(version), (json, row) => {
                var parsedKey = ParseMechanicHistoryKey(row);                

                // The first row seen becomes the new last-read mark for this version.
                if (newLastRead == null) newLastRead = parsedKey.timestamp;
                if (lastRead != null) {                    
                    // A larger inverted timestamp is an older row than the last one read, so it is
                    // not queued; a row equal to lastRead is still queued and applied again.
                    if (parsedKey.timestamp.CompareTo(lastRead) > 0) {
                        return true;
                    }
                }

                ops.Add((json, parsedKey.rowKey, parsedKey.isDelete));
                return false;
            });
            lock (_mechanicsLock) {
                _mechanicHistoryLastRead.TryGetValue(version, out lastRead);
                // A stored mark sorting before newLastRead is newer than this scan, meaning
                // another call already applied later history, so nothing is replayed.
                if (lastRead != null && lastRead.CompareTo(newLastRead) < 0) return mechanics;
                foreach (var subspecCheck in WowConstants.AllSpecs) {
                    string subspecCheckKey = MechanicsCacheKey(subspecCheck, version);
                    if (_mechanicsCache.TryGetValue(subspecCheckKey, out var collection)) {
                        // Walking the queue backwards applies rows in the reverse of the order the
                        // scan returned them, so the first row seen for an entry is applied last
                        // and wins.
                        for (int i = ops.Count - 1; i >= 0; i--) {
                            var (json, key, isDelete) = ops[i];
                            string prefix = DbSimMetadataRepository.MechanicRowKeyToPrefix(key);
                            string name = DbSimMetadataRepository.MechanicRowKeyToName(key);                            
                            switch (prefix) {
                                // Arrays, functions, lookups and spells match by lowercased Name,
                                // so a row name matches only in lower case; enchants and items
                                // match by Id, stats by lowercased Stat.
                                case "array": UpdateMechanicsEntry<ArrayJson>(collection.Arrays, subspecCheck, json, isDelete, (ArrayJson a) => a.Name.ToLower() == name); break;
                                case "class":
                                    // Deleting class, talent tree or character sheet rows throws,
                                    // and the last-read mark is then not updated.
                                    if (isDelete) throw new NotImplementedException();
                                    // The name is tried as a subspec, then as a class; a row for
                                    // another spec or class hits continue, which skips to the next
                                    // op in the for loop.
                                    if (TrEnum.TryParse<SubSpecs>(name, out var subSpec)) {
                                        if (collection.Class.SubSpec != subSpec) continue;
                                        collection.Class = JsonUtility.DeserializeObject<ClassJson>(json);
                                    } else if (TrEnum.TryParse<Classes>(name, out var cls)) {
                                        if (collection.Class.Class != cls) continue;
                                        collection.Class = JsonUtility.DeserializeObject<ClassJson>(json);
                                    } else throw new InvalidOperationException("Got a class row for an unknown spec or class...");
                                    break;
                                case "talent":
                                    if (isDelete) throw new NotImplementedException();
                                    var parsedSpec = TrEnum.Parse<SubSpecs>(name);
                                    if (collection.TalentTree.SubSpec != parsedSpec) continue;
                                    collection.TalentTree = JsonUtility.DeserializeObject<TalentTreeJson>(json);
                                    break;
                                case "charactersheet":
                                    if (isDelete) throw new NotImplementedException();
                                    var parsedSpec2 = TrEnum.Parse<SubSpecs>(name);
                                    if (collection.CharacterSheet.SubSpec != parsedSpec2) continue;
                                    collection.CharacterSheet = JsonUtility.DeserializeObject<CharacterSheetJson>(json);
                                    break;
                                case "enchant": UpdateMechanicsEntry<SpellJson>(collection.Enchants, subspecCheck, json, isDelete, (SpellJson a) => a.Id.ToString() == name); break;
                                case "func": UpdateMechanicsEntry<FuncJson>(collection.Functions, subspecCheck, json, isDelete, (FuncJson a) => a.Name.ToLower() == name); break;
                                case "item": UpdateMechanicsEntry<SpellJson>(collection.Items, subspecCheck, json, isDelete, (SpellJson a) => a.Id.ToString() == name); break;
                                case "lookup": UpdateMechanicsEntry<LookupJson>(collection.Lookups, subspecCheck, json, isDelete, (LookupJson a) => a.Name.ToLower() == name); break;
                                case "spell": UpdateMechanicsEntry<SpellJson>(collection.Spells, subspecCheck, json, isDelete, (SpellJson a) => a.Name.ToLower() == name); break;
                                case "stat": UpdateMechanicsEntry<StatJson>(collection.Stats, subspecCheck, json, isDelete, (StatJson a) => a.Stat.ToString().ToLower() == name); break;
                                default: continue;
                            }
                        }
                    }
                }
                // Set only after every cached spec collection for the version has been updated.
                _mechanicHistoryLastRead[version] = newLastRead;
            }

            return mechanics;
        }

        /// <summary>
        /// A delete removes only the first match. Otherwise a PlayerFilteredJson entry is kept only
        /// if IsValid for this spec: an invalid one is removed if present, a valid one replaces the
        /// first match or is appended.
        /// </summary>
        private void UpdateMechanicsEntry<T>(List<T> list, SubSpecs spec, string json, bool isDelete, Func<T, bool> isTheThing) {
            if (isDelete) {
                for (int i = 0; i < list.Count; i++) {
                    if (isTheThing(list[i])) {
                        list.RemoveAt(i);
                        return;
                    }
                }
            } else {
                T newObj = JsonUtility.DeserializeObject<T>(json);
                bool shouldBeInList = true;
                switch (newObj) {
                    case PlayerFilteredJson filteredObj: shouldBeInList = filteredObj.IsValid(spec); break;
                    default: break;
                }
                bool found = false;
                for (int i = 0; i < list.Count; i++) {
                    if (isTheThing(list[i])) {
                        if (!shouldBeInList) list.RemoveAt(i);
                        else list[i] = JsonUtility.DeserializeObject<T>(json); // replace with the newer version
                        found = true;
                        break;
                    }
                }
                if (!found && shouldBeInList) list.Add(newObj);
            }
        }
    }
}
