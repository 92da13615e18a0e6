/*
 * Keeps the active strategy-cluster version as a string blob in the wow database and toggles it
 * between 1 and 2. It also reads a simulator version's timestamp from the WowSimVersions metadata
 * table. FlipStrategyClusterVersionAsync reads through StrategyClusterVersionAsync, so a missing
 * value is first seeded as 1 and then flipped to 2.
 */
using System;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator.Data
{
    public class DbWowVersionService : IWowVersionService
    {
        protected readonly WowSettings _wowSettings;
        protected readonly IWowDatabase _wowDb;
        protected readonly IWowSimMetadataDatabase _metaDb;

        public DbWowVersionService(WowSettings wowSettings, IWowDatabase wowDb, IWowSimMetadataDatabase metaDb)
        {
            _wowSettings = wowSettings;
            _wowDb = wowDb;
            _metaDb = metaDb;
        }

        public virtual async Task<int> StrategyClusterVersionAsync()
        {
            var version = await _wowDb.GetBlobAsync<string>("wow-stratclusters", "activeversion");

            // A missing or empty blob is seeded with "1" and written back, so later reads and
            // flips start from a stored value.
            if( string.IsNullOrEmpty(version) )
            {
                version = "1";
                await _wowDb.UpdateBlobAsync("wow-stratclusters", "activeversion", version);
            }

            return int.Parse(version);
        }

        public virtual async Task<int> FlipStrategyClusterVersionAsync()
        {
            int version = await StrategyClusterVersionAsync();

            // Any version other than 1 becomes 1, so 2 gives 1 and a stray 3 also gives 1.
            if( version == 1 )
            {
                version = 2;
            } else
            {
                version = 1;
            }

            await _wowDb.UpdateBlobAsync("wow-stratclusters", "activeversion", version.ToString());
            
            return version;
        }

        public virtual async Task<string> SimulatorVersionTimestampAsync(string version)
        {
            if( version == null)
            {
                // A null version falls back to the settings' default version, passed through alias
                // resolution.
                version = _wowSettings.ResolveSimVersionAlias(_wowSettings.DefaultSimVersion);
            }

            // The same version key serves as both the partition key and the row key.
            var versionrec = await _metaDb.GetRowAsync<SimVersion>("WowSimVersions", DbSimMetadataRepository.VersionRowKey(version), DbSimMetadataRepository.VersionRowKey(version));

            if( versionrec != null && versionrec.Timestamp != null)
            {
                return versionrec.Timestamp;
            } else
            {
                return null;
            }
        }
    }
}
