/*
 * Collects debug data points. It counts each one and keeps it in DataPoints when InMemory is set.
 * Each point is written as a CSV row to the given writer, with the header written before the first
 * row after each Start. EndAsync does no work.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    public class DebugAggregator : IBatchAggregator
    {
        public int Count { get; set; }
        public List<SimDataPoint> DataPoints { get; private set; } = new List<SimDataPoint>();
        public bool InMemory { get; set; }

        private SimReport _report;
        private readonly StreamWriter _sw;
        private bool _headerWritten;

        public DebugAggregator(SimReport report, StreamWriter sw)
        {
            _report = report;
            _sw = sw;
        }

        public void Start()
        {
            _headerWritten = false;
        }

        public void AddResult(SimDataPoint dp)
        {
            Count++;
            if(InMemory)
            {
                DataPoints.Add(dp);
            }

            // The header is taken from whichever data point arrives first after Start.
            if(!_headerWritten)
            {
                _sw.WriteLine(dp.CsvHeader());
                _headerWritten = true;
            }
            _sw.WriteLine(dp.ToCsv());
        }

        public Task EndAsync()
        {
            return Task.FromResult(0);
        }
    }
}
