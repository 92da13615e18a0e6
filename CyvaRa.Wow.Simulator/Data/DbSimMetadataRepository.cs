/*
 * Stores and reads simulator metadata in a table, blob and queue database reached through
 * IWowSimMetadataDatabase: versions, per-version mechanics, bosses, rotations, share records and
 * strategy parameters. Each entity kind has its own key helpers that lowercase and escape names,
 * and user-owned rows sit in a partition named after the user while built-in rows use a "!"
 * partition. Mechanics for one subspec are assembled from every row of a version's partition,
 * filtered, and stored as a gzipped blob tagged with the version timestamp, so later calls read
 * the blob until the timestamp changes. Built-in boss and rotation lists, single public bosses and
 * rotations, and strategy parameters are cached in memory and dropped when a caller passes a
 * different version timestamp. Every mechanic write or delete posts the version to a "mechanics
 * changed" queue.
 */
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// Implements ISimMetadataRepository over the injected database. One instance is meant to be
    /// shared, since its caches are guarded by locks and concurrent dictionaries.
    /// </summary>
    public class DbSimMetadataRepository : ISimMetadataRepository
    {
        /// <summary>
        /// Maps each mechanic type to the row-key prefix that MechanicRowKey uses when no prefix is
        /// given. Enchants and items are stored as SpellJson and have no entry, so their callers
        /// pass "enchant" or "item" explicitly. Otherwise their keys would collide with spells.
        /// </summary>
        private static Dictionary<Type, string> _typeToPrefix = new Dictionary<Type, string>
        {
            { typeof(ArrayJson), "array" },
            { typeof(ClassJson), "class" },
            { typeof(FuncJson), "func" },
            { typeof(LookupJson), "lookup" },
            { typeof(SpellJson), "spell" },
            { typeof(StatJson), "stat" },
            { typeof(TalentTreeJson), "talent" },
            { typeof(TalentTreeInfoJson), "talentinfo" },
            { typeof(CharacterSheetJson), "charactersheet" },
        };

        private TrSettings _trSettings;
        private WowSettings _wowSettings;
        private IWowSimMetadataDatabase _db;

        /// <summary>
        /// Public rotations keyed by name, filled by GetRotationAsync and cleared by
        /// GetRotationsAsync when the version timestamp changes.
        /// </summary>
        private ConcurrentDictionary<string, RotationJson> _rotationCache = new ConcurrentDictionary<string, RotationJson>();
        /// <summary>
        /// Built-in rotation descriptors, valid only for _publicRotationTimestamp. Null means not
        /// loaded or invalidated.
        /// </summary>
        private List<SimRotationDescriptor> _publicRotationListCache = null;
        private string _publicRotationTimestamp = null;

        /// <summary>
        /// Public bosses keyed by name, filled by GetBossAsync and cleared by GetBossesAsync when
        /// the version timestamp changes.
        /// </summary>
        private ConcurrentDictionary<string, BossJson> _bossCache = new ConcurrentDictionary<string, BossJson>();
        private List<SimBossDescriptor> _publicBossListCache = null;
        private string _publicBossTimestamp = null;

        /// <summary>
        /// Guards the pair of built-in list cache and its timestamp so a reader never sees one
        /// updated without the other. _publicBossLock plays the same role for bosses.
        /// </summary>
        private object _publicRotationLock = new object();
        private object _publicBossLock = new object();

        /// <summary>
        /// Strategy parameters keyed by "{subspec}_{boss}". The whole dictionary is valid for one
        /// _stratParamTimestamp, and a null value is cached as well.
        /// </summary>
        private ConcurrentDictionary<string, SimStratParameters> _stratParamCache = new ConcurrentDictionary<string, SimStratParameters>();
        private string _stratParamTimestamp = null;
        private object _stratParamLock = new object();

        public DbSimMetadataRepository(TrSettings trSettings, WowSettings wowSettings, IWowSimMetadataDatabase db)
        {
            this._trSettings = trSettings;
            this._wowSettings = wowSettings;
            this._db = db;
        }

        public Task<SimVersion> GetVersionAsync(string version)
        {
            // Versions live in their own partition: partition key and row key are both the escaped
            // version id.
            return _db.GetRowAsync<SimVersion>
                ("WowSimVersions", VersionRowKey(version), VersionRowKey(version));
        }

        /// <summary>
        /// Returns built-in versions first, followed by the user's own. With an empty username only
        /// built-ins come back.
        /// </summary>
        public async Task<IEnumerable<SimVersionIndexEntry>> GetVersionsAsync(string username)
        {
            List<SimVersionIndexEntry> ret = new List<SimVersionIndexEntry>();

            // first get built-ins.
            var builtInTask = _db.GetPartitionAsync<SimVersionIndexEntry>
                    ("WowSimVersionIndex", VersionPartitionKey(null), int.MaxValue);

            if (!String.IsNullOrEmpty(username))
            {
                var userItemsT = _db.GetPartitionAsync<SimVersionIndexEntry>
                    ("WowSimVersionIndex", VersionPartitionKey(username), int.MaxValue);
                var userItems = await userItemsT;
                ret.AddRange(userItems);
            }
            var builtIn = await builtInTask;
            // Inserted at index 0 after the user rows were added, which puts built-ins ahead of
            // user entries in the result.
            ret.InsertRange(0, builtIn);

            return ret;
        }

        public async Task CreateVersionAsync(SimVersion version)
        {
            // Writes the main row first with CreateRowAsync. If that throws, the index entry is
            // never written.
            string rowKey = VersionRowKey(version.Id);
            await _db.CreateRowAsync("WowSimVersions", rowKey, rowKey, version);
            // The index row is keyed by the owner's partition, with "!" for no user, so
            // GetVersionsAsync can list versions per user.
            await _db.UpdateRowAsync<SimVersionIndexEntry>("WowSimVersionIndex", VersionPartitionKey(version.Username), 
                    rowKey, new SimVersionIndexEntry(version));
        }

        public Task UpdateVersionAsync(SimVersion version)
        {
            string rowKey = VersionRowKey(version.Id);
            // The main row and its index entry are written concurrently. WhenAll completes after
            // both finish and surfaces any failure.
            var mainTask = _db.UpdateRowAsync("WowSimVersions", rowKey, rowKey, version);
            var indexTask = _db.UpdateRowAsync<SimVersionIndexEntry>("WowSimVersionIndex", 
                    VersionPartitionKey(version.Username), rowKey, new SimVersionIndexEntry(version));
            return Task.WhenAll(mainTask, indexTask);
        }

        /// <summary>
        /// Removes the version row and its index entry. With hard set, it also removes every
        /// mechanic row in the version's partition.
        /// </summary>
        public async Task DeleteVersionAsync(string username, string version, bool hard = false)
        {
            string versionKey = VersionRowKey(version);
            var mainTask = _db.DeleteRowAsync("WowSimVersions", versionKey, versionKey);
            var indexTask = _db.DeleteRowAsync("WowSimVersionIndex", VersionPartitionKey(username), versionKey);
            await Task.WhenAll(mainTask, indexTask);

            if (hard)
            {
                // Hard delete: also delete the mechanics.
                // Delete with sub rows of > 100 items is going to be expensive.
                // They will be cleaned up in background if needed.
                List<string> mechanicRows = new List<string>();
                // First pass only gathers row keys. The rows are removed afterwards in a single
                // batch call for the same partition.
                await _db.ProcessPartitionAsJsonAsync("WowSimMechanics", MechanicPartitionKey(version),
                    (json, row) =>
                    {
                        mechanicRows.Add(row);
                        return false;
                    });
                await _db.BatchDeleteRowsAsync("WowSimMechanics", MechanicPartitionKey(version), mechanicRows);
            }
        }

        public static string MechanicReferencesCacheKey(SubSpecs subspec, string version)
        {
            // Blob name of the reference collection for one subspec and version in the
            // "wowsim-metacache" container, e.g. "{version}/{subspec}-references".
            return $"{version}/{subspec}-references";
        }

        public static string MechanicsReferenceTimestampKey(string version)
        {
            // Builds "{version}/references-timestamp".
            return $"{version}/references-timestamp";
        }

        /// <summary>
        /// Returns the cached reference collection when its Timestamp equals versionTimestamp.
        /// Otherwise, or when the blob fails to deserialize, it runs MechanicsReferenceUpdater for
        /// the version and reads the blob again. If the second read still doesn't match, it returns
        /// whatever was read, which can be null or carry another timestamp.
        /// </summary>
        public virtual async Task<EntityReferenceCollection> GetMechanicsReferencesAsync(
                SubSpecs subspec, string version, string versionTimestamp)
        {
            string cacheKey = MechanicReferencesCacheKey(subspec, version);

            EntityReferenceCollection ret = null;
            try
            {
                ret = await _db.GetGzippedBlobAsync<EntityReferenceCollection>("wowsim-metacache", cacheKey);
                // A missing blob gives a null ret, so ret?.Timestamp is null. That equals
                // versionTimestamp only when the caller also passed null.
                if (ret?.Timestamp == versionTimestamp)
                {
                    return ret;
                }
            }
            catch (Exception ex) when (ex.IsOfType<JsonSerializationException>())
            {
                // out of date, regenerate.
            }

            var regenerator = new MechanicsReferenceUpdater(_db);
            await regenerator.UpdateAsync(version, versionTimestamp);

            try
            {
                ret = await _db.GetGzippedBlobAsync<EntityReferenceCollection>("wowsim-metacache", cacheKey);
                if (ret?.Timestamp == versionTimestamp)
                {
                    return ret;
                }
            }
            catch (Exception ex) when (ex.IsOfType<JsonSerializationException>())
            {
                // still out of date.
            }

            return ret;
        }

        protected string MechanicsCacheKey(SubSpecs subspec, string version)
        {
            // Blob name of the assembled mechanics collection, "{version}/{subspec}". It shares
            // the "wowsim-metacache" container with the reference blobs, and the "-references"
            // suffix keeps the two kinds apart.
            return $"{version}/{subspec}";
        }

        /// <summary>
        /// Builds the mechanics a simulation of one subspec needs for a version. It serves the
        /// cached blob when its timestamp matches, and otherwise scans the version's partition,
        /// keeps the matching rows and rewrites the blob. A null versionTimestamp is resolved from
        /// the version row. An unknown version throws ArgumentException.
        /// </summary>
        public virtual async Task<MechanicsCollection> GetMechanicsAsync(SubSpecs subspec, string version,
                string versionTimestamp)
        {
            if (versionTimestamp == null)
            {
                var v = await GetVersionAsync(version);
                if (v == null)
                {
                    throw new ArgumentException("The specified version does not exist: " + version);
                }
                versionTimestamp = v.Timestamp;
            }

            string cacheKey = MechanicsCacheKey(subspec, version);

            try
            {
                MechanicsCollection ret = await _db.GetGzippedBlobAsync<MechanicsCollection>("wowsim-metacache", cacheKey);
                if (ret?.Timestamp == versionTimestamp)
                {
                    return ret;
                }
            }
            catch (Exception ex) when (ex.IsOfType<JsonSerializationException>())
            {
                // invalid collection, generate again.
            }

            // LastUpdated records when this collection was built. Timestamp ties the blob to the
            // version state it was built from.
            MechanicsCollection returnVal = new MechanicsCollection
            {
                SubSpec = subspec,
                Version = version,
                Timestamp = versionTimestamp,
                LastUpdated = DateTime.UtcNow,
            };

            // Each row is routed by the prefix before the first comma of its row key. Rows whose
            // prefix has no case, such as "talentinfo", are skipped.
            await _db.ProcessPartitionAsJsonAsync("WowSimMechanics", MechanicPartitionKey(version),
                    (json, row) =>
                    {
                        var prefix = MechanicRowKeyToPrefix(row);
                        switch (prefix)
                        {
                            case "array":
                                returnVal.Arrays.Add(JsonUtility.DeserializeObject<ArrayJson>(json));
                                break;
                            case "class":
                                // A class row is kept if it is for this exact subspec, or if it is
                                // class-wide (SubSpec None) for the subspec's class. Once an exact
                                // match is stored, later class rows are not examined. A stored
                                // class-wide row can still be replaced by a later exact match.
                                // Example: the class-wide row is read first and stored, then the
                                // subspec row replaces it; in the reverse order the subspec row
                                // stays.
                                if (returnVal.Class == null || returnVal.Class.SubSpec == SubSpecs.None)
                                {
                                    var cls = JsonUtility.DeserializeObject<ClassJson>(json);
                                    if (cls.SubSpec == subspec || (cls.SubSpec == SubSpecs.None && cls.Class == subspec.ToClass()))
                                    {
                                        returnVal.Class = cls;
                                    }
                                }
                                break;
                            case "talent":
                                var tree = JsonUtility.DeserializeObject<TalentTreeJson>(json);
                                // Only an exact subspec match is kept. If several rows match, the
                                // last one scanned wins; the same holds for character sheets.
                                if (tree.SubSpec == subspec)
                                {
                                    returnVal.TalentTree = tree;
                                }
                                break;
                            case "charactersheet":
                                var sheet = JsonUtility.DeserializeObject<CharacterSheetJson>(json);
                                if (sheet.SubSpec == subspec)
                                {
                                    returnVal.CharacterSheet = sheet;
                                }
                                break;
                            case "enchant":
                                returnVal.Enchants.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                                break;
                            case "func":
                                returnVal.Functions.Add(JsonUtility.DeserializeObject<FuncJson>(json));
                                break;
                            case "item":
                                returnVal.Items.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                                break;
                            case "lookup":
                                returnVal.Lookups.Add(JsonUtility.DeserializeObject<LookupJson>(json));
                                break;
                            case "spell":
                                returnVal.Spells.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                                break;
                            case "stat":
                                returnVal.Stats.Add(JsonUtility.DeserializeObject<StatJson>(json));
                                break;
                        }
                        return false;
                    });

            // The list entries were added unfiltered. IsValid(subspec) decides which of them apply
            // to this subspec. Class, talent tree and character sheet were already matched above.
            returnVal.Items.RemoveAll(x => !x.IsValid(subspec));
            returnVal.Enchants.RemoveAll(x => !x.IsValid(subspec));
            returnVal.Spells.RemoveAll(x => !x.IsValid(subspec));
            returnVal.Arrays.RemoveAll(x => !x.IsValid(subspec));
            returnVal.Lookups.RemoveAll(x => !x.IsValid(subspec));
            returnVal.Functions.RemoveAll(x => !x.IsValid(subspec));

            // The rebuilt collection overwrites the cached blob, so the next call with the same
            // timestamp returns it without a scan.
            await _db.UpdateGzippedBlobAsync<MechanicsCollection>("wowsim-metacache", cacheKey, returnVal);

            return returnVal;
        }

        /// <summary>
        /// Copies every mechanic row of sourceVersion into destVersion's partition in the same
        /// table. The source rows are read from the given database, or from this repository's own
        /// when none is passed.
        /// </summary>
        public async Task CloneMechanicsAsync(string sourceVersion, string destVersion, 
                IWowSimMetadataDatabase source = null)
        {
            const string table = "WowSimMechanics";
            var partitionSource = MechanicPartitionKey(sourceVersion);
            var partitionDest = MechanicPartitionKey(destVersion);
            await _db.CopyJsonPartitionAsync(table, partitionSource, table, partitionDest, source ?? _db);
        }

        public Task RequestReferenceUpdateAsync(string version)
        {
            // Posts the version to the queue that signals mechanics changed. UpdateMechanicAsync
            // and DeleteMechanicAsync post the same message after each write.
            return _db.AddQueueMessageAsync("wowsim-mechanicschanged", version);
        }

        /// <summary>
        /// Compares the mechanic rows of two versions, possibly in different databases. The added,
        /// removed and changed row keys are written as a changelog blob named
        /// "{destVersion}/{source timestamp}" in the destination. It returns the keys present only
        /// in the destination and throws ArgumentException when the source version row is missing.
        /// </summary>
        public static async Task<IEnumerable<string>> DiffVersionsAsync(IWowSimMetadataDatabase sourceDb, string sourceVersion, 
                IWowSimMetadataDatabase destDb, string destVersion)
        {
            SimVersion source = await sourceDb.GetRowAsync<SimVersion>
                ("WowSimVersions", DbSimMetadataRepository.VersionRowKey(sourceVersion),
                DbSimMetadataRepository.VersionRowKey(sourceVersion));
            if (source == null)
            {
                throw new ArgumentException(sourceVersion + " source version could not be found.");
            }

            // enumerate through all entities in the partition in source and put them in a dictionary
            Dictionary<string, string> sourceEntities = new Dictionary<string, string>();
            Dictionary<string, string> destEntities = new Dictionary<string, string>();

            // Both partitions are read concurrently. Each callback writes only to its own
            // dictionary, keyed by row key with the raw JSON as value.
            var sourceListTask = sourceDb.ProcessPartitionAsJsonAsync("WowSimMechanics", MechanicPartitionKey(sourceVersion),
                (json, row) =>
                    {
                        sourceEntities[row] = json;
                        return false;
                    });
            var destListTask = destDb.ProcessPartitionAsJsonAsync("WowSimMechanics", MechanicPartitionKey(destVersion),
                (json, row) =>
                {
                    destEntities[row] = json;
                    return false;
                });
            await Task.WhenAll(sourceListTask, destListTask);

            // These Where queries are deferred, so they run against both dictionaries after the
            // reads complete. The returned "removed" sequence is evaluated each time it is
            // enumerated.
            IEnumerable<string> removed = destEntities.Keys.Where(x => !sourceEntities.ContainsKey(x));
            IEnumerable<string> added = sourceEntities.Keys.Where(x => !destEntities.ContainsKey(x));
            var changed = new JObject();
            // Only keys present in both versions are compared. The destination object is passed
            // before the source one, and a row enters "changed" only when CompareObject leaves
            // difference non-null.
            foreach (var node in destEntities)
            {
                var rowKey = node.Key;
                if (sourceEntities.ContainsKey(rowKey))
                {
                    JObject obj1 = JObject.Parse(sourceEntities[rowKey]);
                    JObject obj2 = JObject.Parse(node.Value);

                    JObject difference = null;
                    JsonUtility.CompareObject(new Stack<string>(), ref difference, obj2, obj1, -1, -1);
                    if (difference != null)
                    {
                        changed[rowKey] = difference;
                    }
                }
            }

            var addedArray = new JArray();
            foreach (string s in added)
            {
                addedArray.Add(s);
            }

            var removedArray = new JArray();
            foreach (string s in removed)
            {
                removedArray.Add(s);
            }

            var diff = new JObject
                {
                    { "added", addedArray },
                    { "removed", removedArray },
                    { "changed", changed }
                };
            // The blob name uses the source version's timestamp, so diffing the same source state
            // into the same destination rewrites the same changelog entry.
            await destDb.UpdateGzippedBlobAsync("wowsim-changelog", destVersion + "/" + source.Timestamp, diff);
            return removed;
        }

        /// <summary>
        /// Returns built-in bosses, served from memory while versionTimestamp matches the cached
        /// one, followed by the user's bosses. Every descriptor read from the database has
        /// Validate() called on it before it is returned.
        /// </summary>
        public async Task<IEnumerable<SimBossDescriptor>> GetBossesAsync(string username, string versionTimestamp)
        {
            List<SimBossDescriptor> builtIn;
            lock (_publicBossLock)
            {
                // A timestamp change drops the built-in list and the per-name boss cache together,
                // so GetBossAsync refetches public bosses for the new version. The new timestamp
                // is recorded only once a list has been loaded.
                if (_publicBossTimestamp != versionTimestamp)
                {
                    this._publicBossListCache = null;
                    _bossCache.Clear();
                    builtIn = null;
                }
                else
                {
                    builtIn = _publicBossListCache;
                }
            }

            if (builtIn == null)
            {
                builtIn = (await _db.GetPartitionAsync<SimBossDescriptor>(
                    "WowSimBossIndex", BossPartitionKey(null),
                    int.MaxValue)).ToList();
                foreach (var b in builtIn)
                {
                    b.Validate();
                }
                // Another caller may have stored a list while this one was reading. The first
                // stored list is kept and used by both, so all callers share one instance.
                lock (_publicBossLock)
                {
                    if (_publicBossListCache == null)
                    {
                        _publicBossListCache = builtIn;
                        _publicBossTimestamp = versionTimestamp;
                    }
                    builtIn = _publicBossListCache;
                }
            }

            // Copies the shared cached list so that appending user bosses never alters the cache.
            var ret = builtIn.ToList();

            if (!String.IsNullOrEmpty(username))
            {
                var userItemsT = _db.GetPartitionAsync<SimBossDescriptor>(
                                "WowSimBossIndex", BossPartitionKey(username),
                                int.MaxValue);
                List<SimBossDescriptor> userBosses = (await userItemsT).ToList();
                foreach (var b in userBosses)
                {
                    b.Validate();
                }
                ret.AddRange(userBosses);
            }
            
            return ret;
        }

        public async Task<IEnumerable<SimRotationDescriptor>> GetRotationsAsync(SubSpecs subspec, string username, 
                string versionTimestamp)
        {
            List<SimRotationDescriptor> builtIn;
            // Uses the same check-load-publish pattern as GetBossesAsync, with its own lock, list
            // cache and per-name rotation cache.
            lock (_publicRotationLock)
            {
                if (_publicRotationTimestamp != versionTimestamp)
                {
                    this._publicRotationListCache = null;
                    _rotationCache.Clear();
                    builtIn = null;
                }
                else
                {
                    builtIn = _publicRotationListCache;
                }
            }
            
            if (builtIn == null)
            {
                builtIn = (await _db.GetPartitionAsync<SimRotationDescriptor>(
                    "WowSimRotationIndex", RotationPartitionKey(null),
                    int.MaxValue)).ToList();

                lock(_publicRotationLock)
                {
                    if (_publicRotationListCache == null)
                    {
                        _publicRotationListCache = builtIn;
                        _publicRotationTimestamp = versionTimestamp;
                    }
                    builtIn = _publicRotationListCache;
                }
            }

            List<SimRotationDescriptor> ret = builtIn.ToList();

            if (!String.IsNullOrEmpty(username))
            {
                var userItems = await _db.GetPartitionAsync<SimRotationDescriptor>(
                                "WowSimRotationIndex", RotationPartitionKey(username),
                                int.MaxValue);
                ret.AddRange(userItems);

            }

            // remove all rotations not intended for this subspec, otherwise they cause problems with the UI.
            ret.RemoveAll(x => x.SubSpecs?.Count > 0 && !x.SubSpecs.Contains(subspec));

            return ret;
        }

        #region Mechanics

        /// <summary>
        /// The mechanic accessors below all call the generic Get, Update and Delete helpers. Most
        /// derive the row-key prefix from the type through _typeToPrefix. Enchants and items pass
        /// "enchant" or "item" because they share SpellJson with spells.
        /// </summary>
        public Task<ArrayJson> GetArrayAsync(string version, string name)
        {
            return GetMechanicAsync<ArrayJson>(version, name);
        }

        public Task UpdateArrayAsync(string version, ArrayJson array, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, array.Name, array, failIfExists: failIfExists);
        }

        public Task DeleteArrayAsync(string version, string name)
        {
            return DeleteMechanicAsync<ArrayJson>(version, name);
        }

        /// <summary>
        /// Class rows are keyed by subspec, or by class name when the subspec is None. This is the
        /// same key that GetMechanicsAsync's class-wide fallback reads.
        /// </summary>
        public Task<ClassJson> GetClassAsync(string version, Classes cls, SubSpecs subspec)
        {
            return GetMechanicAsync<ClassJson>(version, ClassRowKey(cls, subspec));
        }

        public Task UpdateClassAsync(string version, ClassJson cls, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, ClassRowKey(cls.Class, cls.SubSpec), cls, failIfExists: failIfExists);
        }

        public Task DeleteClassAsync(string version, Classes cls, SubSpecs subspec)
        {
            return DeleteMechanicAsync<ClassJson>(version, ClassRowKey(cls, subspec));
        }

        public Task<TalentTreeJson> GetTalentTreeAsync(string version, SubSpecs subspec)
        {
            return GetMechanicAsync<TalentTreeJson>(version, TalentTreeRowKey(subspec));
        }

        public Task UpdateTalentTreeAsync(string version, TalentTreeJson tree, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, TalentTreeRowKey(tree.SubSpec), tree, failIfExists: failIfExists);
        }

        public Task DeleteTalentTreeAsync(string version, SubSpecs subspec)
        {
            return DeleteMechanicAsync<TalentTreeJson>(version, TalentTreeRowKey(subspec));
        }

        /// <summary>
        /// Uses the same subspec row name as the talent tree. Its type maps to the "talentinfo"
        /// prefix, so the two are stored in separate rows.
        /// </summary>
        public Task<TalentTreeInfoJson> GetTalentTreeInfoAsync(string version, SubSpecs subspec)
        {
            return GetMechanicAsync<TalentTreeInfoJson>(version, TalentTreeRowKey(subspec));
        }

        public Task UpdateTalentTreeInfoAsync(string version, TalentTreeInfoJson tree, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, TalentTreeRowKey(tree.SubSpec), tree, failIfExists: failIfExists);
        }

        public Task DeleteTalentTreeInfoAsync(string version, SubSpecs subspec)
        {
            return DeleteMechanicAsync<TalentTreeInfoJson>(version, TalentTreeRowKey(subspec));
        }

        public Task<CharacterSheetJson> GetCharacterSheetAsync(string version, SubSpecs subspec)
        {
            return GetMechanicAsync<CharacterSheetJson>(version, CharacterSheetRowKey(subspec));
        }

        public Task UpdateCharacterSheetAsync(string version, CharacterSheetJson sheet, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, CharacterSheetRowKey(sheet.SubSpec), sheet, failIfExists: failIfExists);
        }

        public Task DeleteCharacterSheetAsync(string version, SubSpecs subspec)
        {
            return DeleteMechanicAsync<CharacterSheetJson>(version, CharacterSheetRowKey(subspec));
        }

        public Task<SpellJson> GetEnchantAsync(string version, int id)
        {
            return GetMechanicAsync<SpellJson>(version, id.ToString(), "enchant");
        }

        public Task UpdateEnchantAsync(string version, SpellJson ench, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, ench.Id.ToString(), ench, "enchant", failIfExists: failIfExists);
        }

        public Task DeleteEnchantAsync(string version, int id)
        {
            return DeleteMechanicAsync<SpellJson>(version, id.ToString(), "enchant");
        }

        public Task<FuncJson> GetFunctionAsync(string version, string name)
        {
            return GetMechanicAsync<FuncJson>(version, name);
        }

        public Task UpdateFunctionAsync(string version, FuncJson func, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, func.Name, func, failIfExists: failIfExists);
        }

        public Task DeleteFunctionAsync(string version, string name)
        {
            return DeleteMechanicAsync<FuncJson>(version, name);
        }

        public Task<SpellJson> GetItemAsync(string version, int id)
        {
            return GetMechanicAsync<SpellJson>(version, id.ToString(), "item");
        }

        public Task UpdateItemAsync(string version, SpellJson item, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, item.Id.ToString(), item, "item", failIfExists: failIfExists);
        }

        public Task DeleteItemAsync(string version, int id)
        {
            // The explicit "item" prefix decides the row key, so the type argument is not used to
            // build it.
            return DeleteMechanicAsync<ArrayJson>(version, id.ToString(), "item");
        }

        public Task<LookupJson> GetLookupAsync(string version, string name)
        {
            return GetMechanicAsync<LookupJson>(version, name);
        }

        public Task UpdateLookupAsync(string version, LookupJson lookup, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, lookup.Name, lookup, failIfExists: failIfExists);
        }

        public Task DeleteLookupAsync(string version, string name)
        {
            return DeleteMechanicAsync<LookupJson>(version, name);
        }

        public Task<SpellJson> GetSpellAsync(string version, string name)
        {
            return GetMechanicAsync<SpellJson>(version, name);
        }

        public Task UpdateSpellAsync(string version, SpellJson spell, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, spell.Name, spell, failIfExists: failIfExists);
        }

        public Task DeleteSpellAsync(string version, string name)
        {
            return DeleteMechanicAsync<SpellJson>(version, name);
        }

        /// <summary>
        /// Stats are keyed by the enum member's name, lowercased later by MechanicRowKey.
        /// </summary>
        public Task<StatJson> GetStatAsync(string version, WowStats stat)
        {
            return GetMechanicAsync<StatJson>(version, stat.ToString());
        }

        public Task UpdateStatAsync(string version, StatJson stat, bool failIfExists = false)
        {
            return UpdateMechanicAsync(version, stat.Stat.ToString(), stat, failIfExists: failIfExists);
        }

        public Task DeleteStatAsync(string version, WowStats stat)
        {
            return DeleteMechanicAsync<StatJson>(version, stat.ToString());
        }

        #endregion

        /// <summary>
        /// Bosses with an empty username, or whose name passes IsPublic, are read from the built-in
        /// partition and cached by name. Any other name is read from the user's partition on every
        /// call.
        /// </summary>
        public async Task<BossJson> GetBossAsync(string username, string name)
        {
            bool isPublic = String.IsNullOrEmpty(username) || IsPublic(name);

            BossJson ret = null;
            if (isPublic)
            {
                _bossCache.TryGetValue(name, out ret);
            }

            // A cached null counts as a miss, so a public boss that was missing is looked up again
            // on the next call.
            if (ret != null)
            {
                return ret;
            }

            var pk = BossPartitionKey(isPublic ? null : username);
            ret = await _db.GetRowAsync<BossJson>("WowSimBoss", pk, BossRowKey(name));

            // If another caller cached this name first, its instance is returned so all callers
            // share one object.
            if (isPublic && !_bossCache.TryAdd(name, ret))
            {
                _bossCache.TryGetValue(name, out ret);
            }

            return ret;
        }

        /// <summary>
        /// Writes the boss row, with CreateRowAsync when failIfExists is set, then writes its index
        /// descriptor under the same partition and row key. The descriptor is written only after
        /// the boss write succeeds. IsUser is true for any non-null username, including an empty
        /// one.
        /// </summary>
        public async Task UpdateBossAsync(string username, BossJson boss, bool failIfExists = false)
        {
            const string table = "WowSimBoss";
            var partition = BossPartitionKey(username);
            var row = BossRowKey(boss.Name);
            if (failIfExists)
            {
                await _db.CreateRowAsync(table, partition, row, boss);
            }
            else
            {
                await _db.UpdateRowAsync(table, partition, row, boss);
            }

            var desc = new SimBossDescriptor(boss)
            {
                IsUser = username != null,
            };
            await _db.UpdateRowAsync("WowSimBossIndex", partition, row, desc);
        }

        /// <summary>
        /// Gives a boss a share id and registers it in the share table. If the boss already has a
        /// share id whose share row exists, that id is returned unchanged. Otherwise a new id is
        /// made: a GUID in 32-digit "N" form, lowercased.
        /// </summary>
        public async Task<string> ShareBossAsync(string username, BossJson boss)
        {
            SimBossDescriptor desc = null;
            if (!String.IsNullOrEmpty(boss.ShareId))
            {
                desc = await _db.GetRowAsync<SimBossDescriptor>("WowSimBossShare", boss.ShareId, boss.ShareId);
            }

            if (desc != null)
            {
                return boss.ShareId;
            }

            desc = new SimBossDescriptor
            {
                Username = username,
                Name = boss.Name,
                ShareId = Guid.NewGuid().ToString("N").ToLower(),
            };

            // The share row is written concurrently with the boss row that now carries the id, and
            // it is awaited last. Both writes must finish before the id is returned.
            var descTask = _db.UpdateRowAsync("WowSimBossShare", desc.ShareId, desc.ShareId, desc);
            boss.ShareId = desc.ShareId;

            const string table = "WowSimBoss";
            var pk = BossPartitionKey(username);
            var rk = BossRowKey(boss.Name);
            await _db.UpdateRowAsync(table, pk, rk, boss);

            await descTask;

            return boss.ShareId;
        }

        /// <summary>
        /// Removes a boss and its index row. A boss that was shared keeps its row, marked Deleted,
        /// so its share id can still find the record. An unshared or missing boss has its row
        /// deleted.
        /// </summary>
        public async Task DeleteBossAsync(string username, string name)
        {
            const string table = "WowSimBoss";
            var partition = BossPartitionKey(username);
            var row = BossRowKey(name);
            var indexTask = _db.DeleteRowAsync("WowSimBossIndex", partition, row);

            var boss = await GetBossAsync(username, name);
            if (!String.IsNullOrEmpty(boss?.ShareId))
            {
                // if this is a shared boss, ensure the descriptor is here
                boss.Deleted = true;
                await _db.UpdateRowAsync(table, partition, row, boss);
            }
            else
            {
                await _db.DeleteRowAsync(table, partition, row);
            }

            await indexTask;
        }

        /// <summary>
        /// Resolves a share id to the sharer's boss. It returns null when the share record or the
        /// boss row is missing. Without a username the pair holds the share descriptor. With one,
        /// it holds the caller's own index entry for the share, which is null if the caller never
        /// added it.
        /// </summary>
        public async Task<KeyValuePair<SimBossDescriptor, BossJson>?> GetSharedBossAsync(string username, string shareId)
        {
            var desc = await this.GetSharedBossDescriptorAsync(shareId);
            if (desc == null)
            {
                return null;
            }

            const string table = "WowSimBoss";
            // Started before the optional user-index read so the two database calls overlap.
            var bossTask = _db.GetRowAsync<BossJson>(table, DbSimMetadataRepository.BossPartitionKey(desc.Username),
                DbSimMetadataRepository.BossRowKey(desc.Name));

            const string indexTable = "WowSimBossIndex";
            SimBossDescriptor userIndex = null;
            if (!String.IsNullOrEmpty(username))
            {
                userIndex = await _db.GetRowAsync<SimBossDescriptor>(indexTable,
                    BossPartitionKey(username), BossShareRowKey(shareId));
            }
            var boss = await bossTask;
            if (boss == null)
            {
                return null;
            }

            // update record if any details have changed.
            if (userIndex != null)
            {
                // Rebuilt from the current boss, keeping the user's share id. Comparing the two
                // serialized forms means the index row is rewritten only when some stored detail
                // differs.
                var newIndex = new SimBossDescriptor(boss)
                {
                    ShareId = userIndex.ShareId,
                    IsUser = true,
                };

                var oldJson = JsonUtility.SerializeObject(userIndex, false, true);
                var newJson = JsonUtility.SerializeObject(newIndex, false, true);
                if (oldJson != newJson)
                {
                    await _db.UpdateRowAsync(indexTable, BossPartitionKey(username), 
                        BossShareRowKey(shareId), newIndex);
                }
            }

            return new KeyValuePair<SimBossDescriptor, BossJson>(
                String.IsNullOrEmpty(username) ? desc : userIndex, boss);
        }

        public Task<SimBossDescriptor> GetSharedBossDescriptorAsync(string shareId)
        {
            return _db.GetRowAsync<SimBossDescriptor>("WowSimBossShare", shareId, shareId);
        }

        /// <summary>
        /// Adds a shared boss to a user's list. The entry uses a "share,{id}" row key, which keeps
        /// it apart from rows named after the user's own bosses. A null title falls back to the
        /// boss's title.
        /// </summary>
        public Task AddSharedBossAsync(string username, string title, string desc, BossJson boss)
        {
            string pk = BossPartitionKey(username);
            string rk = BossShareRowKey(boss.ShareId);
            SimBossDescriptor descriptor = new SimBossDescriptor(boss)
                {
                    Title = title ?? boss.Title,
                    ShareId = boss.ShareId,
                    IsUser = true,
                };
            return _db.UpdateRowAsync("WowSimBossIndex", pk, rk, descriptor);
        }

        public Task RemoveSharedBossAsync(string username, string shareId)
        {
            return _db.DeleteRowAsync("WowSimBossIndex", BossPartitionKey(username), BossShareRowKey(shareId));
        }

        /// <summary>
        /// Same lookup and caching rules as GetBossAsync, applied to the rotation table and the
        /// rotation cache.
        /// </summary>
        public async Task<RotationJson> GetRotationAsync(string username, string name)
        {
            bool isPublic = String.IsNullOrEmpty(username) || IsPublic(name);

            RotationJson ret = null;
            if (isPublic)
            {
                _rotationCache.TryGetValue(name, out ret);
            }

            if (ret != null)
            {
                return ret;
            }

            var pk = RotationPartitionKey(isPublic ? null : username);
            ret = await _db.GetRowAsync<RotationJson>("WowSimRotation", pk, RotationRowKey(name));

            if (isPublic && !_rotationCache.TryAdd(name, ret))
            {
                _rotationCache.TryGetValue(name, out ret);
            }

            return ret;
        }

        /// <summary>
        /// Writes the rotation row, created when failIfExists is set and otherwise updated, then
        /// its index descriptor. The descriptor copies name, title, description and subspecs so
        /// GetRotationsAsync can filter by subspec without loading rotations.
        /// </summary>
        public async Task UpdateRotationAsync(string username, RotationJson rotation, bool failIfExists = false)
        {
            const string table = "WowSimRotation";
            var partition = RotationPartitionKey(username);
            var row = RotationRowKey(rotation.Name);
            if (failIfExists)
            {
                await _db.CreateRowAsync(table, partition, row, rotation);
            }
            else
            {
                await _db.UpdateRowAsync(table, partition, row, rotation);
            }
            var desc = new SimRotationDescriptor
            {
                Name = rotation.Name,
                Title = rotation.Title,
                Description = rotation.Description,
                SubSpecs = rotation.SubSpecs,
                IsUser = username != null,
            };
            await _db.UpdateRowAsync("WowSimRotationIndex", partition, row, desc);
        }

        /// <summary>
        /// Unlike ShareBossAsync, an existing share id is returned without checking that its share
        /// row exists. A new id from TrUtil.NewGuid() is saved in the share table and on the
        /// rotation row concurrently.
        /// </summary>
        public async Task<string> ShareRotationAsync(string username, RotationJson rotation)
        {
            // if the rotation has a share ID, just return that
            if (!String.IsNullOrEmpty(rotation.ShareId))
            {
                return rotation.ShareId;
            }

            var desc = new SimRotationDescriptor
            {
                 Username = username,
                 Name = rotation.Name,
                 ShareId = TrUtil.NewGuid(),
            };
            rotation.ShareId = desc.ShareId;
            await Task.WhenAll(
                _db.UpdateRowAsync("WowSimRotationShare", desc.ShareId, desc.ShareId, desc),
                _db.UpdateRowAsync("WowSimRotation", RotationPartitionKey(username), 
                    RotationRowKey(rotation.Name), rotation));

            return rotation.ShareId;
        }

        /// <summary>
        /// Case-insensitive check of the name against a fixed prefix. A null name is never public.
        /// </summary>
        public static bool IsPublic(string codeName)
        {
            return codeName?.ToLowerInvariant().StartsWith("garmetra") ?? false;
        }

        /// <summary>
        /// Mirrors DeleteBossAsync: the index row is deleted concurrently, and a shared rotation is
        /// marked Deleted instead of removed.
        /// </summary>
        public async Task DeleteRotationAsync(string username, string name)
        {
            const string table = "WowSimRotation";
            var partition = RotationPartitionKey(username);
            var row = RotationRowKey(name);
            var indexTask = _db.DeleteRowAsync("WowSimRotationIndex", partition, row);

            var rot = await GetRotationAsync(username, name);
            if (!String.IsNullOrEmpty(rot?.ShareId))
            {
                // if this is a shared rotation, ensure the descriptor is here
                rot.Deleted = true;
                await _db.UpdateRowAsync(table, partition, row, rot);
            }
            else
            {
                await _db.DeleteRowAsync(table, partition, row);
            }

            await indexTask;
        }
               
        public async Task<KeyValuePair<SimRotationDescriptor, RotationJson>?> GetSharedRotationAsync(string username, 
                string shareId)
        {
            var desc = await this.GetSharedRotationDescriptorAsync(shareId);
            if (desc == null)
            {
                return null;
            }

            const string table = "WowSimRotation";
            var rotTask = _db.GetRowAsync<RotationJson>(table, DbSimMetadataRepository.RotationPartitionKey(desc.Username),
                DbSimMetadataRepository.RotationRowKey(desc.Name));

            const string indexTable = "WowSimRotationIndex";
            SimRotationDescriptor userIndex = null;
            if (!String.IsNullOrEmpty(username))
            {
                userIndex = await _db.GetRowAsync<SimRotationDescriptor>(indexTable,
                    RotationPartitionKey(username), RotationShareRowKey(shareId));
            }

            var rotation = await rotTask;
            if (rotation == null)
            {
                return null;
            }

            // update record if the list of intended subspecs has changed.
            if (userIndex != null && (userIndex.SubSpecs.If().Intersect(rotation.SubSpecs.If()).Count()
                != userIndex.SubSpecs.If().Count()
                || rotation.SubSpecs.If().Except(userIndex.SubSpecs.If()).Any()))
            {
                userIndex.SubSpecs = rotation.SubSpecs;
                await _db.UpdateRowAsync(indexTable, RotationPartitionKey(username), RotationShareRowKey(shareId), userIndex);
            }

            // As in GetSharedBossAsync, the descriptor returned depends on whether a username was
            // given.
            return new KeyValuePair<SimRotationDescriptor, RotationJson>(
                String.IsNullOrEmpty(username) ? desc : userIndex, rotation);
        }

        public Task<SimRotationDescriptor> GetSharedRotationDescriptorAsync(string shareId)
        {
            return _db.GetRowAsync<SimRotationDescriptor>("WowSimRotationShare", shareId, shareId);
        }

        /// <summary>
        /// Stores the user's own title and description when supplied and falls back to the
        /// rotation's. The subspecs are copied so the entry is filtered like other rotations.
        /// </summary>
        public Task AddSharedRotationAsync(string username, string title, string desc, RotationJson rotation)
        {
            string pk = RotationPartitionKey(username);
            string rk = RotationShareRowKey(rotation.ShareId);
            SimRotationDescriptor descriptor = new SimRotationDescriptor
                {
                    ShareId = rotation.ShareId,
                    Name = rotation.Name,
                    Title = title ?? rotation.Title,
                    Description = desc ?? rotation.Description,
                    SubSpecs = rotation.SubSpecs,
                    IsUser = true,
                };
            return _db.UpdateRowAsync("WowSimRotationIndex", pk, rk, descriptor);
        }

        public Task RemoveSharedRotationAsync(string username, string shareId)
        {
            return _db.DeleteRowAsync("WowSimRotationIndex", RotationPartitionKey(username), RotationShareRowKey(shareId));
        }
        
        #region Mechanic Database Implementation

        /// <summary>
        /// Reads one mechanic row from the version's partition. The row key is the prefix and
        /// lowercased name, e.g. "spell,{name}".
        /// </summary>
        public Task<T> GetMechanicAsync<T>(string version, string name, string prefix = null)
        {
            return _db.GetRowAsync<T>(
                "WowSimMechanics", MechanicPartitionKey(version), MechanicRowKey<T>(name, prefix));
        }

        /// <summary>
        /// Writes a mechanic and posts a mechanics-changed message for the version. On development
        /// settings it also appends a history row. The history row key includes a fresh GUID, so
        /// every call adds a new row rather than overwriting one.
        /// </summary>
        public async Task UpdateMechanicAsync<T>(string version, string name, T entity, string prefix = null,
            bool failIfExists = false)
        {
            const string table = "WowSimMechanics";
            var partition = MechanicPartitionKey(version);
            var row = MechanicRowKey<T>(name, prefix);
            if (failIfExists)
            {
                await _db.CreateRowAsync(table, partition, row, entity);
            }
            else
            {
                await _db.UpdateRowAsync(table, partition, row, entity);
            }

            // The queue message is started before the optional history write and awaited last. The
            // message is posted whether or not history is kept.
            var qTask = _db.AddQueueMessageAsync("wowsim-mechanicschanged", version);

            // we have a second table that we use to keep the history of mechanics. For production, we don't
            // need this, because we rely on the diff engine for version history, and it saves us extra DB queries,
            // but we do need it on dev deployments as we're not able to diff from DB to DB.
            if (_trSettings.IsDevelopment || _trSettings.ClosedBetaVersion=="Dev2")
            {
                const string histTable = "WowSimMechanicsHistory";
                var histRow = MechanicHistoryKey(row, false);
                await _db.UpdateRowAsync(histTable, partition, histRow, entity);
            }

            await qTask;
        }

        /// <summary>
        /// Removes a mechanic row and posts a mechanics-changed message. Where history is kept, it
        /// records a "del" history row whose value is the string "DELETE".
        /// </summary>
        public async Task DeleteMechanicAsync<T>(string version, string name, string prefix = null)
        {
            var partition = MechanicPartitionKey(version);
            var row = MechanicRowKey<T>(name, prefix);
            await _db.DeleteRowAsync("WowSimMechanics", partition, row);

            var qTask = _db.AddQueueMessageAsync("wowsim-mechanicschanged", version);

            // we have a second table that we use to keep the history of mechanics. For production, we don't
            // need this, because we rely on the diff engine for version history, and it saves us extra DB queries,
            // but we do need it on dev deployments as we're not able to diff from DB to DB.
            if (_trSettings.IsDevelopment || _trSettings.ClosedBetaVersion=="Dev2")
            {
                const string histTable = "WowSimMechanicsHistory";
                var histRow = MechanicHistoryKey(row, true);
                await _db.UpdateRowAsync(histTable, partition, histRow, "DELETE");
            }

            await qTask;
        }

        /// <summary>
        /// Builds "{inverted ticks}__{row}__{upd|del}__{guid}". Ticks are subtracted from
        /// DateTime.MaxValue.Ticks and padded to 19 digits, so a later write gets a smaller number
        /// and sorts first as a string. Example: MaxValue.Ticks is 3155378975999999999. A later
        /// time with more ticks leaves a smaller difference, and zero-padding keeps string order
        /// equal to numeric order.
        /// </summary>
        private string MechanicHistoryKey(string row, bool isDelete)
        {
            // make it easy to retrieve the latest changes first, otherwise indistinguishable from regular key:
            string d = isDelete ? "del" : "upd";
            return string.Format("{0:D19}__{1}__{2}__{3}", 
                DateTime.MaxValue.Ticks - DateTime.UtcNow.Ticks, row, d, TrUtil.NewGuid());
        }

        /// <summary>
        /// Splits a key made by MechanicHistoryKey back into its four parts. The timestamp part
        /// stays in its inverted form.
        /// </summary>
        protected (string timestamp, string rowKey, bool isDelete, string guid) ParseMechanicHistoryKey(string key)
        {
            var parts = key.Split("__");
            return ( parts[0], parts[1], parts[2] == "del", parts[3] );
        }

        #endregion

        #region Strategy Parameters Database Implementation

        /// <summary>
        /// Returns strategy parameters for a subspec and boss from the "wowsim-stratparams" blob
        /// store, cached per version timestamp. A missing blob yields null, and that null is cached
        /// too: TryGetValue returns true for it, so later calls return null without reading the
        /// store until the timestamp changes.
        /// </summary>
        public async Task<SimStratParameters> GetFullStrategyParametersAsync(SubSpecs subspec, string boss,
                string versionTimestamp)
        {
            string key = $"{subspec}_{boss}";

            lock (_stratParamLock)
            {
                // Unlike the boss and rotation caches, the new timestamp is recorded at once,
                // before anything is loaded for it.
                if (_stratParamTimestamp != versionTimestamp)
                {
                    _stratParamCache.Clear();
                    _stratParamTimestamp = versionTimestamp;
                }
            }

            SimStratParameters ret;
            if (_stratParamCache.TryGetValue(key, out ret))
            {
                return ret;
            }

            ret = await _db.GetBlobAsync<SimStratParameters>(
                "wowsim-stratparams", key);
            ret?.Validate();

            // If another caller stored this key first, that stored value is returned instead.
            if (!_stratParamCache.TryAdd(key, ret))
            {
                _stratParamCache.TryGetValue(key, out ret);
            }

            return ret;
        }

        public async Task UpdateFullStrategyParametersAsync(SubSpecs subspec, string boss, SimStratParameters stratParams)
        {
            string key = $"{subspec}_{boss}";

            // The blob is written first, and the cache is updated only after the write succeeds.
            // The cache stores stratParams.Clone() rather than the passed instance.
            await _db.UpdateBlobAsync("wowsim-stratparams", key, stratParams);
            _stratParamCache[key] = stratParams.Clone();
        }

        #endregion

        #region Key Helper Functions

        /// <summary>
        /// An empty or null username maps to "!", the partition for built-in versions. Names are
        /// lowercased so partition lookups ignore case.
        /// </summary>
        private string VersionPartitionKey(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                username = "!";
            }
            return TrUtil.EscapeIfNecessary(username.ToLower());
        }

        /// <summary>
        /// Version row keys keep their case, while MechanicPartitionKey lowercases the same version
        /// string.
        /// </summary>
        public static string VersionRowKey(string version)
        {
            return TrUtil.EscapeIfNecessary(version);
        }

        public static string MechanicPartitionKey(string version)
        {
            return TrUtil.EscapeIfNecessary(version.ToLower());
        }

        /// <summary>
        /// Builds "{prefix},{name}" in lowercase before escaping. Example:
        /// MechanicRowKey&lt;ArrayJson&gt;("Haste") gives "array,haste". "function" is folded to
        /// "func" so both spellings reach the same rows. With no prefix, a type missing from
        /// _typeToPrefix makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public static string MechanicRowKey<T>(string name, string prefix = null)
        {
            if (prefix == "function")
            {
                prefix = "func";
            }
            if (prefix == null)
            {
                prefix = _typeToPrefix[typeof(T)];
            }
            return TrUtil.EscapeIfNecessary(prefix.ToLower() + "," + name.ToLower());
        }

        public static string MechanicRowKeyToPrefix(string key)
        {
            // Returns the text before the first comma, e.g. "spell" from "spell,name".
            // GetMechanicsAsync routes each row by this prefix.
            return key.Split(',')[0];
        }

        public static string MechanicRowKeyToName(string key)
        {
            // Returns the text between the first and second comma, so a name containing a comma
            // comes back cut short.
            return key.Split(',')[1];
        }

        private string ClassRowKey(Classes cls, SubSpecs subspec)
        {
            // A class-wide row (SubSpec None) is named after the class, and a subspec row after
            // the subspec. MechanicRowKey lowercases both.
            if (subspec == SubSpecs.None)
            {
                return cls.ToString();
            }
            return subspec.ToString();
        }

        private string TalentTreeRowKey(SubSpecs subspec)
        {
            return subspec.ToString();
        }

        private string CharacterSheetRowKey(SubSpecs subspec)
        {
            return subspec.ToString();
        }

        /// <summary>
        /// Built-in bosses live in the "!" partition, so BossPartitionKey(null) and
        /// BossPartitionKey("") both address them.
        /// </summary>
        public static string BossPartitionKey(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                username = "!";
            }
            return TrUtil.EscapeIfNecessary(username.ToLower());
        }

        public static string BossRowKey(string name)
        {
            return TrUtil.EscapeIfNecessary(name.ToLower());
        }

        private string BossShareRowKey(string id)
        {
            // Not escaped or lowercased. It shares the user's index partition with boss rows, and
            // the "share," prefix keeps it apart from them.
            return "share," + id;
        }

        /// <summary>
        /// Same scheme as BossPartitionKey, applied to the rotation tables.
        /// </summary>
        public static string RotationPartitionKey(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                username = "!";
            }
            return TrUtil.EscapeIfNecessary(username.ToLower());
        }

        public static string RotationRowKey(string name)
        {
            return TrUtil.EscapeIfNecessary(name.ToLower());
        }

        private string RotationShareRowKey(string id)
        {
            // Same "share,{id}" scheme as BossShareRowKey, in the rotation index.
            return "share," + id;
        }
        #endregion
    }
}
