/*
 * Collects simulation results for a chunk, writing each as a CSV row to a stream writer or a list
 * of lines, whichever the constructor was given. It can also keep the data points in memory. Run
 * time and iterations are summed, with a status message sent after every 25th result and once more
 * at EndAsync for anything left over. Start resets the per-chunk totals but not Count, which keeps
 * growing across Start calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    public class ExecuteAggregator : IBatchAggregator
    {
        public int Count { get; set; }
        public List<SimDataPoint> DataPoints { get; private set; } = new List<SimDataPoint>();
        public bool InMemory { get; set; }
        public int ChunkNumber { get; set; }

        private SimReport _report;
        private readonly StreamWriter _sw;
        private readonly List<string> _lines;
        private Action<SimStatusMessage> _status;
        private bool _headerWritten;

        private long _ms;
        private int _iterations;
        /// <summary>
        /// Count at the last status message or Start, so each message reports only the results
        /// since then.
        /// </summary>
        private int _lastCount;

        public ExecuteAggregator(SimReport report, StreamWriter sw, Action<SimStatusMessage> status)
        {
            _report = report;
            _sw = sw;
            _status = status;
        }

        public ExecuteAggregator(SimReport report, List<string> lines, Action<SimStatusMessage> status)
        {
            _report = report;
            _lines = lines;
            _status = status;
        }

        public void Start()
        {
            _headerWritten = false;
            _ms = 0;
            _iterations = 0;
            _lastCount = Count;
        }

        public void AddResult(SimDataPoint dp, long ms, int iterations)
        {
            Count++;
            if(InMemory)
            {
                DataPoints.Add(dp);
            }

            if(!_headerWritten)
            {
                var header = dp.CsvHeader();
                _lines?.Add(header);
                _sw?.WriteLine(header);
                _headerWritten = true;
            }

            var line = dp.ToCsv();
            _lines?.Add(line);
            _sw?.WriteLine(line);

            _ms += ms;
            _iterations += iterations;

            // Count is cumulative. With _lastCount at 10 after an earlier Start, the first message
            // goes out at Count 25 and its text ends in 15.
            if(_status != null && Count > 0 && Count % 25 == 0)
            {
                _status?.Invoke(new SimStatusMessage
                {
                    ReportId = _report.Id,
                    ChunkNumber = ChunkNumber,
                    TotalMs = (int)_ms,
                    Iterations = _iterations,
                    Count = Count,
                    Message = $"status_{ChunkNumber}_{Count - _lastCount}",
                    SubSpec = dp.SubSpec,
                    Boss = dp.Boss,
                    IsGlobalNetwork = _report.IsGlobalNetwork
                });

                // Totals restart so the next message covers only the results after this one.
                _ms = 0;
                _iterations = 0;
                _lastCount = Count;
            }
        }

        public Task EndAsync()
        {
            // Sends only when iterations were added since the last message. The sub-spec and boss
            // come from the report's run setup, since no data point is at hand here.
            if(_status != null && _iterations > 0)
            {
                _status?.Invoke(new SimStatusMessage
                {
                    ReportId = _report.Id,
                    ChunkNumber = ChunkNumber,
                    TotalMs = (int)_ms,
                    Iterations = _iterations,
                    Count = Count,
                    Message = $"status_{ChunkNumber}_{Count - _lastCount}",
                    SubSpec = _report.RunSetup.Setup.ProfileCollection.ActiveProfile().Character.SubSpec,
                    Boss = _report.RunSetup.Setup.Parameters.Boss,
                    IsGlobalNetwork = _report.IsGlobalNetwork
                });

                _ms = 0;
                _iterations = 0;
                _lastCount = Count;
            }

            return Task.FromResult(0);
        }
    }
}
