/*
 * Declares persistence for user simulation setups and reports: setups keyed by username and id,
 * report favorites, views, CSV data, data lookups and a status query, with every member
 * asynchronous.
 */
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;

namespace CyvaRa.Wow.Simulator.Data
{
    public interface ISimDataRepository
    {
        #region Simulation Setups
        /// <summary>
        /// Setups are read and deleted by username plus id, but UpdateSetupAsync takes only the
        /// SimSetup, so its owner and id come from the object itself.
        /// </summary>
        Task<SimSetup> GetSetupAsync(string username, string id);
        Task<System.Collections.Generic.IEnumerable<SimSetupIndexEntry>> GetSetupsAsync(string username);
        
        Task DeleteSetupAsync(string username, string id);
        Task UpdateSetupAsync(SimSetup setup);
        #endregion

        #region Simulation Reports
        Task SetReportFavoriteAsync(SimReportIndexEntry index);
        Task DeleteReportFavoriteAsync(string id, string username);
        Task<SimReportIndexEntry> GetReportIndexAsync(string username, SimReport report);
        Task<System.Collections.Generic.IEnumerable<SimReportIndexEntry>> GetReportFavoritesAsync(string username);
        Task<SimReportView> GetReportViewAsync(string reportId, string viewId);
        Task<SimReportView> CreateReportViewAsync(string reportId, string username, SimReportView view);
        
        Task<SimReport> GetReportAsync(string id);
        /// <summary>
        /// range is nullable, so callers may pass null instead of a time span.
        /// </summary>
        Task<System.Collections.Generic.IEnumerable<SimReportIndexEntry>> GetReportsAsync(string username, System.TimeSpan? range);
        Task UpdateReportAsync(SimReport report);
        Task DeleteReportAsync(SimReportIndexEntry entry);

        Task<bool> ReportCsvExistsAsync(string id);
        /// <summary>
        /// The caller supplies the destination stream, and the bool result reports the outcome.
        /// </summary>
        Task<bool> GetReportCsvAsync(string id, System.IO.Stream stream);
        Task UpdateReportCsvAsync(string id, System.IO.Stream stream);

        Task<string> CreateReportCsvPlaceholderAsync(string id);

        Task CreateDataLookupCsvAsync(SimReportView view);
        Task<SimDataLookup> GetDataLookupAsync(string reportId, string viewId);

        Task<string> GlonetStatusAsync();
        #endregion
    }
}
