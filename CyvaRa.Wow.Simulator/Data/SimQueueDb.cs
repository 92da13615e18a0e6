using System;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// The database that holds the user simulation queues.
    /// </summary>
    public interface IWowSimQueueDatabase : INoSqlDatabase
    {
        /// <summary>
        /// The first message of the queue as T, left on the queue; null when the queue is empty or the peek is cancelled.
        /// </summary>
        Task<T> PeekMessageAsync<T>(string queue, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The database that holds the simulation chunk queues.
    /// </summary>
    public interface IWowSimChunkQueueDatabase : INoSqlDatabase
    {
        /// <summary>
        /// The first message of the queue, left on the queue; null when the queue is empty or the peek is cancelled.
        /// </summary>
        Task<TrQueueMessage> PeekTrMessageAsync(string queue, CancellationToken cancellationToken);
        /// <summary>
        /// Takes the first message, hidden from others for the visibility timeout; null when the queue is empty or cancelled.
        /// </summary>
        Task<TrQueueMessage> ReceiveTrMessageAsync(string queue, TimeSpan visibilityTimeout, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The database that holds the simulation chunk tables.
    /// </summary>
    public interface IWowSimChunkTableDatabase : INoSqlDatabase { }

    /// <summary>
    /// This manages queues and tables
    /// </summary>
    public static class SimQueueDb
    {
        public const string QUEUE_PENDING = "wowsim-pending";
        public const string QUEUE_POISON = "wowsim-poison";

        public const string QUEUE_USER_PREFIX = "wowsim-";
        /// <summary>
        /// "N" formats the guid as 32 hex digits with no dashes, so the name holds only lowercase
        /// letters, digits and hyphens.
        /// </summary>
        public static string UserSimulationQueueName(Guid userId) => QUEUE_USER_PREFIX + userId.ToString("N").ToLower();

        public static string UserSimulationChunkQueueName(Guid userId) => "wowsim-chunk-" + userId.ToString("N").ToLower();

        public const string TABLE_USER_PREFIX = "Chunk";
        /// <summary>
        /// The "u" follows the prefix so the table name starts with letters and has no hyphens,
        /// e.g. "Chunku" plus 32 hex digits.
        /// </summary>
        public static string UserSimulationChunkTableName(Guid userId) => TABLE_USER_PREFIX + "u" + userId.ToString("N").ToLower();

        public const string QUEUE_AMRCHUNK = "wowsim-amrchunk";
        public const string TABLE_AMRCHUNK = "WowGarmetraChunk";

        public const string TABLE_CLIENT_CONNECTIONS = "ClientConnections";
        public const string TABLE_CLIENT_STATS = "ClientStats";
        public const string QUEUE_CLIENT_STATE = "wowsim-clientstate";

        private const string TABLE_REPORTSTATUS = "WowReportStatus";

        /// <summary>
        /// The version is appended to the table name, e.g. version 3 gives "WowReportStatus3", so
        /// bumping the setting points at a fresh table.
        /// </summary>
        public static string ReportStatusTableName(int version) => $"{TABLE_REPORTSTATUS}{version}";

        public static async Task InitializeAsync(IWowSimQueueDatabase db, WowSettings wowSettings)
        {
            // Creates the shared tables and queues concurrently; per-user queues and tables are
            // created separately by InitializeUserQueueAsync.
            await Task.WhenAll(
                db.InitializeTablesAsync(TABLE_AMRCHUNK, ReportStatusTableName(wowSettings.ReportStatusTableVersion), TABLE_CLIENT_CONNECTIONS, TABLE_CLIENT_STATS),
                db.InitializeQueuesAsync(QUEUE_PENDING, QUEUE_POISON, QUEUE_AMRCHUNK, QUEUE_CLIENT_STATE)
            );
        }

        public static Task InitializeUserQueueAsync(Guid userId, IWowSimQueueDatabase db)
        {
            var queueTask = db.InitializeQueuesAsync(UserSimulationQueueName(userId), UserSimulationChunkQueueName(userId));
            var tableTask = db.InitializeTablesAsync(UserSimulationChunkTableName(userId));

            return Task.WhenAll(queueTask, tableTask);
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, so callers must check the result to
        /// learn the message was not queued.
        /// </summary>
        public static async Task<bool> QueueUserSimulationAsync(Guid userId, int simVersion, string reportId, IWowSimQueueDatabase db)
        {
            try
            {
                // Message format is "version;reportId", e.g. "7;abc123"; a report id containing
                // ';' would make the split ambiguous for readers.
                var msg = $"{simVersion};{reportId}";

                await db.AddQueueMessageAsync(UserSimulationQueueName(userId), msg);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

}
