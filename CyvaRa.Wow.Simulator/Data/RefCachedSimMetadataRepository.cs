using System;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;

using CyvaRa;
using CyvaRa.Wow.Simulator.Input;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace CyvaRa.Wow.Simulator.Data {
    /// <summary>
    /// This specifically adds caching to the references. This is _not_ safe by itself as it does not ensure the references
    /// are update with the newest items. So you must make sure to manage that yourself. An example is the dev client that
    /// reads from the undeployed json files or the history audit to then upload/edit/delete them to the tables or blob storage, 
    /// so then it can update the timestamp so that once that checks for an updated timestamp itself it will notice the change and 
    /// bypass using the cache, thinking it is outdated
    /// </summary>
    public class RefCachedSimMetadataRepository : DbSimMetadataRepository {
        private readonly TrSettings _trSettings;
        private readonly WowSettings _wowSettings;
        private readonly IWowSimMetadataDatabase _db;

        /// <summary>
        /// Keyed by spec and version. Entries are replaced whole and are not edited in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, EntityReferenceCollection> _referencesCache = new ConcurrentDictionary<string, EntityReferenceCollection>();

        public RefCachedSimMetadataRepository(TrSettings trSettings, WowSettings wowSettings, IWowSimMetadataDatabase db) : base(trSettings, wowSettings, db) {
            _trSettings = trSettings;
            _wowSettings = wowSettings;
            _db = db;
        }

        public override async Task<EntityReferenceCollection> GetMechanicsReferencesAsync(SubSpecs subspec, string version, string versionTimestamp) {
            string cacheKey = MechanicReferencesCacheKey(subspec, version);
            EntityReferenceCollection refs = null;
            // The in-memory cache is only read in development or the Dev2 beta, where a matching
            // timestamp allows skipping storage entirely.
            if (_trSettings.IsDevelopment || _trSettings.ClosedBetaVersion == "Dev2") {
                // Locally, check to see if we have an in-memory reference before looking to storage
                if (_referencesCache.TryGetValue(cacheKey, out refs) && refs.Timestamp == versionTimestamp) {
                    return refs;
                }
                // No in-memory version, was a new instance, or we purposely are doing this for testing, check to see if we need
                // to refresh from storage. no break, we purposely fall into the next if, which then stores it in cache for later versions
            }
            // Outside those environments refs is still null here, so the blob is always read.
            // Otherwise the stored timestamp blob decides whether the cached refs are stale.
            if (refs == null || await _db.GetBlobAsync<string>("wowsim-metacache", MechanicsReferenceTimestampKey(version)) != refs.Timestamp) {
                // Cleared so that a failed or empty load returns null instead of the stale refs.
                refs = null;
                try {
                    refs = await _db.GetGzippedBlobAsync<EntityReferenceCollection>("wowsim-metacache", cacheKey, false);
                    if (refs != null) {
                        _referencesCache[cacheKey] = refs;
                    }
                    // no else, if we didn't get a reference from storage, we just leave the cache as is, trying to downgrade in versions is not supported here
                } catch (Exception ex) when (ex.IsOfType<JsonSerializationException>()) {
                    // the reference cache is not currently up, just continue w/o any references
                }
            }
            return refs;
        }
    }
}
