/*
 * Names the queues, tables and blob containers of the Global Network database and creates them.
 * InitializeAsync starts the blob container, table and queue initializations together through
 * Task.WhenAll. The returned task completes only after all three have finished, and a failure in
 * any of them faults it.
 */
using System;
using System.Threading.Tasks;
using CyvaRa;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// The database that holds the Global Network queues and tables.
    /// </summary>
    public interface IWowSimGlobalNetworkDatabase : INoSqlDatabase { }

    public static class GlonetDb
    {
        public const string QUEUE_GN_PENDING = "wowsim-gn-pending";
        public const string QUEUE_GN_CHUNK = "wowsim-gn-chunk";

        public const string TABLE_GN_LOCK = "WowGnLock";
        public const string TABLE_GN_CHUNK = "WowGnChunk";
        public const string TABLE_GN_STATE = "WowGnState";
        public const string TABLE_GN_CACHE = "WowGnCache";
        public const string TABLE_GN_API = "WowGnApi";
        public const string PARTITION_GN_STATE = "glonetstate";

        public const string PARTITION_GN_API_CURRENT = "currentstatus";

        public const string BLOB_AB_RESOURCES = "glonetresources";
        public const string BLOB_AB_POOLS = "glonetpools";

        public const string BLOBID_AB_CURRENT_POOL = "currentpool";

        public static async Task InitializeAsync(IWowSimGlobalNetworkDatabase db)
        {
            // Only the two blob containers, five tables and two queues listed here are created;
            // the PARTITION_ and BLOBID_ constants are not passed to any initializer.
            await Task.WhenAll(
                db.InitializeBlobContainersAsync(new string[] { BLOB_AB_RESOURCES, BLOB_AB_POOLS }),
                db.InitializeTablesAsync(new string[] { TABLE_GN_LOCK, TABLE_GN_CHUNK, TABLE_GN_STATE, TABLE_GN_CACHE, TABLE_GN_API }),
                db.InitializeQueuesAsync(new string[] { QUEUE_GN_PENDING, QUEUE_GN_CHUNK}));
        }
    }
}
