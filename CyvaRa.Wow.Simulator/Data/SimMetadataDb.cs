/*
 * Names the tables, blob containers and queue that store simulation metadata, and creates all of
 * them in one call on an IWowSimMetadataDatabase.
 */
using System;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// The database that holds the simulation metadata.
    /// </summary>
    public interface IWowSimMetadataDatabase : INoSqlDatabase { }

    /// <summary>
    /// Every name declared here is passed to InitializeAsync, so a new table, container or queue
    /// also needs adding to the matching call there.
    /// </summary>
    public static class SimMetadataDb
    {
        public const string TABLE_VERSIONS = "WowSimVersions";
        public const string TABLE_VERSION_INDEX = "WowSimVersionIndex";
        public const string TABLE_MECHANICS = "WowSimMechanics";
        public const string TABLE_BOSS = "WowSimBoss";
        public const string TABLE_BOSS_INDEX = "WowSimBossIndex";
        public const string TABLE_BOSS_SHARE = "WowSimBossShare";
        public const string TABLE_ROTATION = "WowSimRotation";
        public const string TABLE_ROTATION_INDEX = "WowSimRotationIndex";
        public const string TABLE_ROTATION_SHARE = "WowSimRotationShare";
        public const string TABLE_MECHANIC_HISTORY = "WowSimMechanicsHistory";
        public const string TABLE_CHANGE_LOG = "WowSimChangeLog";
        public const string BLOB_MECHANICS_CACHE = "wowsim-metacache";
        public const string BLOB_STRATPARAMS = "wowsim-stratparams";
        public const string BLOB_CHANGE_LOG = "wowsim-changelog";
        public const string QUEUE_MECHANICS_CHANGED = "wowsim-mechanicschanged";
        public const string BLOB_SERVER = "wowsim-server";
        public const string BLOB_SIMC = "wowsim-simc";

        /// <summary>
        /// Starts table, blob container and queue setup together and waits for all three. If any of
        /// them fails, the returned task faults once the others have finished.
        /// </summary>
        public static async Task InitializeAsync(IWowSimMetadataDatabase db)
        {
            await Task.WhenAll(
                db.InitializeTablesAsync(TABLE_VERSIONS, TABLE_VERSION_INDEX, TABLE_BOSS,
                    TABLE_BOSS_INDEX, TABLE_BOSS_SHARE, TABLE_MECHANICS, TABLE_ROTATION,
                    TABLE_ROTATION_INDEX,TABLE_ROTATION_SHARE, TABLE_MECHANIC_HISTORY, 
                    TABLE_CHANGE_LOG),
                db.InitializeBlobContainersAsync(BLOB_MECHANICS_CACHE, BLOB_STRATPARAMS, BLOB_CHANGE_LOG, BLOB_SERVER, BLOB_SIMC),
                db.InitializeQueuesAsync(QUEUE_MECHANICS_CHANGED));
        }
    }
}
