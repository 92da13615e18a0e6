/*
 * Reads a report's status and broadcasts status strings and completion by id, all asynchronously.
 */
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Services
{
    public interface ISimNotifier
    {
        Task<SimReportStatus> GetStatusAsync(string reportId);
        Task BroadcastStatusAsync(string id, string status);
        Task BroadcastCompleteAsync(string id);
    }
}
