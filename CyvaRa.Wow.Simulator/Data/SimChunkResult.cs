/*
 * One chunk run's outcome: its CSV lines, timing, continuation flag and error details, used when
 * finishing or failing that chunk.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Batch;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimChunkResult
    {
		public bool IsGlobalNetwork;
		public string ReportId;
		public int[] BatchChunks;
		public int ChunkNumber;
		public SimBatchQueueMessage Chunk;
		public List<string> Data;
		public bool IsContinuation;
		public DateTime StartDate;
		public long RuntimeMs;
		public SimRunErrorTypes ErrorType;
		public string ErrorId;
		public string ErrorMessage;
	}
}
