/*
 * Extends IRawDataRepository with report, CSV, payload, strategy and chunk operations; every
 * member returns a Task except LogException, which returns a string.
 */
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using System;
using Newtonsoft.Json;
using System.IO;

namespace CyvaRa.Wow.Simulator.Data
{
    public interface ISimDataProvider : IRawDataRepository
    {
        Task<SimReport> GetReportAsync(string reportId);
        Task UpdateReportAsync(SimReport report);
        Task UpdateReportCsvAsync(string id, Stream stream);
        Task DalekCompletedAsync(string dalekId, string reportId);
        Task<SimPayload> CreatePayloadAsync(SimRunSetup runSetup);
        string LogException(Exception ex);
        Task<RawGearingStrategy> TransformRawStrategyAsync(RawGearingStrategy raw);
        Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName);
        /// <summary>
        /// Returns a SimReport, unlike FinishChunkAsync, and takes only the chunk table name, not a
        /// queue name.
        /// </summary>
        Task<SimReport> ChunkErrorAsync(SimChunkResult result, string chunkTableName);
    }
}
