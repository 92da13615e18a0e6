/*
 * Internal contract for a batch aggregator: settable Count and InMemory, a getter-only DataPoints
 * list of SimDataPoint, a synchronous Start and an asynchronous EndAsync.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal interface IBatchAggregator
    {
        int Count { get; set; }
        bool InMemory { get; set; }
        List<SimDataPoint> DataPoints { get; }

        void Start();
        Task EndAsync();
    }
}
