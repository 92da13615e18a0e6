/*
 * Carries one status update for a report chunk: report and chunk number, a message, total
 * milliseconds, iterations, count, sub-spec, boss and the global-network flag.
 */
namespace CyvaRa.Wow.Simulator.Data
{
    public class SimStatusMessage
    {
        public string ReportId { get; set; }

        public int ChunkNumber { get; set; }

        public string Message { get; set; }

        public int TotalMs { get; set; }

        public int Iterations { get; set; }

        public int Count { get; set; }

        public SubSpecs SubSpec { get; set; }

        public string Boss { get; set; }

        public bool IsGlobalNetwork { get; set; }
    }
}
