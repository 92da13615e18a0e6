using System;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// Progress of one chunk, one row per chunk in the report's "_status" partition of the chunk
    /// table.
    /// </summary>
    public class SimBatchChunkStatus
    {
        public int ChunkNumber { get; set; }

        /// <summary>
        /// Setups in the chunk, and how many of them have finished.
        /// </summary>
        public int Total { get; set; }
        public int Completed { get; set; }

        /// <summary>
        /// Run time summed over every pass of the chunk.
        /// </summary>
        public long RuntimeMs { get; set; }

        public DateTime? StartDate { get; set; }

        /// <summary>
        /// Set once no setups remain.
        /// </summary>
        public DateTime? EndDate { get; set; }

        public bool Error { get; set; }
        public string ErrorId { get; set; }
    }
}
