using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// A message on a simulation queue, stored as JSON. A chunk message carries part of a batch:
    /// its setups, their position in the whole batch and the simulator version that must run them.
    /// A report message names the report to run (Id) with its arguments and priority.
    /// </summary>
    public class SimBatchQueueMessage
    {
        public string Id { get; set; }
        public string ReportId { get; set; }
        public int SimVersion { get; set; }

        /// <summary>
        /// One-based, in step with SimReport.BatchChunks.
        /// </summary>
        public int ChunkNumber { get; set; }

        /// <summary>
        /// Number of setups of the batch that come before this message's setups.
        /// </summary>
        public int Offset { get; set; }

        public List<WowSimulatorParameters> Setups { get; set; }

        /// <summary>
        /// Report run arguments, such as "ApiVersion" and "TargetError2".
        /// </summary>
        public Dictionary<string, string> Arguments { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// The message as gzipped JSON in base64, small enough for a queue message or a table row.
        /// </summary>
        public string Compress()
        {
            using (var stream = JsonUtility.SerializeObjectToGzippedStream(this))
            {
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads a message written by Compress.
        /// </summary>
        public static SimBatchQueueMessage Decompress(string data)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            {
                return JsonUtility.DeserializeObject<SimBatchQueueMessage>(gzip);
            }
        }

        public Task EnqueueAsync(string queue, INoSqlDatabase db)
        {
            return db.AddQueueMessageAsync(queue, Compress());
        }
    }
}
