/*
 * Sends report status and completion to a notifier service over HTTP and reads a report's status
 * back; the one HttpClient, made in the constructor, carries every request.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using CyvaRa;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace fenvelin
{
    /// <summary>
    /// Report notifications over HTTP, relative to the notifier base address. A broadcast that
    /// fails is logged and the run goes on; reading a status throws on failure.
    /// </summary>
    public class WebSimNotifier : ISimNotifier
    {
        private readonly HttpClient _http;
        private readonly IErrorLogger _logger;

        public WebSimNotifier(IOptions<WowSettings> wowSettings, IErrorLogger logger)
        {
            _logger = logger;
            _http = new HttpClient();
            SimNotifierHttpClient.Configure(_http, wowSettings.Value);
        }

        public async Task<SimReportStatus> GetStatusAsync(string reportId)
        {
            return JsonUtility.DeserializeObject<SimReportStatus>(await _http.GetStringAsync($"status/{reportId}"));
        }

        public Task BroadcastStatusAsync(string id, string status)
        {
            // The status string goes out as its JSON serialization in a UTF-8 body, not as raw
            // text.
            return PostAsync($"status/{id}", new StringContent(JsonUtility.SerializeObject(status), Encoding.UTF8, "application/json"));
        }

        public Task BroadcastCompleteAsync(string id)
        {
            // Completion sends no body; the id in the path is all the receiver gets.
            return PostAsync($"complete/{id}", null);
        }

        private async Task PostAsync(string path, HttpContent content)
        {
            try
            {
                var response = await _http.PostAsync(path, content);
                // A non-success status becomes an exception here, so the catch logs it just like a
                // network failure.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // The task still completes normally after logging, so SimWorker's
                // ReportFinishedAsync finishes even when the broadcast fails.
                await _logger.LogExceptionAsync(ex);
            }
        }
    }
}
