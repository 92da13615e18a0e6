/*
 * Holds an HttpClient for the sim notifier; Configure sets a client's HTTPS base address on the
 * configured host.
 */
using System;
using System.Net.Http;

namespace CyvaRa.Wow.Simulator.Services
{
    public class SimNotifierHttpClient
    {
        public HttpClient Client { get; }
        public SimNotifierHttpClient(HttpClient client)
        {
            Client = client;
        }

        public static void Configure(HttpClient client, WowSettings wowSettings)
        {
            // The trailing slash makes relative request paths resolve after notify/.
            client.BaseAddress = new Uri("https://" + wowSettings.SimNotifierHost + "/svc/wow/sim/notify/");
        }
    }
}
