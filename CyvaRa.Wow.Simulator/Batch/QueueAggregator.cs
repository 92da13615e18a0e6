/*
 * Collects chunks of simulator setups for a report, may split them again more evenly, then records
 * the batch on the report and puts every chunk on a named queue. Start must be called before
 * PushChunk, because Start creates the pending list. PushChunk gives each chunk a sequential
 * number and an offset equal to the runs already pushed. EndAsync may rebuild the chunks and then
 * updates the report. For global-network reports it also caches the compressed chunks, and it
 * enqueues the chunks in groups of up to twenty concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
namespace CyvaRa.Wow.Simulator.Batch
{
    class QueueAggregator : IBatchAggregator
    {
        /// <summary>
        /// Thresholds when the report is not on the global network: fewer than this many chunks,
        /// with at least MIN_CHUNK_COUNT * MIN_CHUNK_RUNS runs in total, causes an even resplit
        /// into this many chunks.
        /// </summary>
        private const int MIN_CHUNK_COUNT = 3;
        private const int MIN_CHUNK_RUNS = 10;
        /// <summary>
        /// Thresholds on the global network: fewer than MIN_GLONET_COUNT chunks, with any chunk
        /// above MIN_GLONET_RUNS_PER_CHUNK runs, causes a resplit aimed at about that many runs per
        /// chunk or fewer.
        /// </summary>
        private const int MIN_GLONET_COUNT = 100;
        private const int MIN_GLONET_RUNS_PER_CHUNK = 50;
        /// <summary>
        /// Lowest chunk size allowed after a rebuild.
        /// </summary>
        private const int MIN_RUNS_PER_CHUNK = 5;
        private SimReport _report;
        private int _simVersion;
        private string _queueName;
        private readonly ISimDataProvider _provider;
        private readonly IWowSimChunkQueueDatabase _db;
        private List<SimBatchQueueMessage> _pendingChunks;
        private int _chunkCounter = 0;
        /// <summary>
        /// Run count of each pending chunk in push order; the sum of this list is the offset of the
        /// next chunk.
        /// </summary>
        private List<int> _chunkCounts = new List<int>();
        public List<int> ChunkCounts => _chunkCounts;
        public int Count { get; set; }
        public bool InMemory { get; set; }
        public List<SimDataPoint> DataPoints { get; private set; } = new List<SimDataPoint>();
        public QueueAggregator(SimReport report, int simVersion, string queueName, ISimDataProvider provider,
            IWowSimChunkQueueDatabase db)
        {
            _report = report;
            _simVersion = simVersion;
            _queueName = queueName;
            _provider = provider;
            _db = db;
        }
        public void Start()
        {
            _pendingChunks = new List<SimBatchQueueMessage>();
            _chunkCounts = new List<int>();
            _chunkCounter = 1;
        }
        public void PushChunk(List<WowSimulatorParameters> chunk)
        {
            // The offset is computed before this chunk's count is added, so chunks sized 10, 10
            // and 5 get offsets 0, 10 and 20.
            var msg = new SimBatchQueueMessage()
            {
                Offset = _chunkCounts.SumOrZero(),
                ChunkNumber = _chunkCounter++,
                SimVersion = _simVersion,
                ReportId = _report.Id,
                Setups = chunk
            };
            _pendingChunks.Add(msg);
            _chunkCounts.Add(chunk.Count);
            Count += chunk.Count;
        }
        public async Task EndAsync()
        {
            // post processing
            bool rebuild;
            int minChunks;
            if (_report.IsGlobalNetwork)
            {
                // Example: two chunks of 100 runs give 2 < 100 and 100 > 50, so the chunks are
                // rebuilt with minChunks = 200 / 50 + 1 = 5.
                rebuild = _chunkCounts.Count < MIN_GLONET_COUNT && _chunkCounts.Max() > MIN_GLONET_RUNS_PER_CHUNK;
                minChunks = _chunkCounts.SumOrZero() / MIN_GLONET_RUNS_PER_CHUNK + 1;
            }
            else
            {
                // Example: one chunk of 40 runs gives 1 < 3 and 40 >= 30, so it is rebuilt into
                // three chunks; a single chunk of 25 runs stays as pushed.
                rebuild = _chunkCounts.Count < MIN_CHUNK_COUNT && _chunkCounts.SumOrZero() >= MIN_CHUNK_COUNT * MIN_CHUNK_RUNS;
                minChunks = MIN_CHUNK_COUNT;
            }
            if (rebuild)
            {
                // rebuild
                var chunkSize = 0;
                var sum = _chunkCounts.SumOrZero();
                // Ceiling division: 40 runs over 3 chunks is 13 remainder 1, which becomes 14 and
                // produces chunks of 14, 14 and 12; 200 over 5 is exactly 40.
                chunkSize = sum / minChunks;
                if (sum % minChunks > 0)
                {
                    chunkSize++;
                }
                if (chunkSize < MIN_RUNS_PER_CHUNK)
                {
                    chunkSize = MIN_RUNS_PER_CHUNK;
                }
                // Setups are flattened in their original order and renumbered from 1 with fresh
                // offsets, so the rebuilt chunks cover the same runs in the same sequence.
                var remaining = _pendingChunks.SelectMany(x => x.Setups).ToList();
                _chunkCounter = 1;
                _chunkCounts = new List<int>();
                _pendingChunks = new List<SimBatchQueueMessage>();
                while (remaining.Count > 0)
                {
                    var chunk = new List<WowSimulatorParameters>();
                    while (chunk.Count < chunkSize && remaining.Count > 0)
                    {
                        chunk.Add(remaining[0]);
                        remaining.RemoveAt(0);
                    }
                    var msg = new SimBatchQueueMessage()
                    {
                        Offset = _chunkCounts.SumOrZero(),
                        ChunkNumber = _chunkCounter++,
                        SimVersion = _simVersion,
                        ReportId = _report.Id,
                        Setups = chunk
                    };
                    _chunkCounts.Add(chunk.Count);
                    _pendingChunks.Add(msg);
                }
            }
            // prepare for simulation
            _report.BatchRuns = Count;
            _report.BatchChunks = _chunkCounts.ToArray();
            _report.Status = SimRunStatuses.Started;
            await _provider.UpdateReportAsync(_report);
            if (_report.IsGlobalNetwork)
            {
                var cache = new Dictionary<string, string>();
                foreach (var pending in _pendingChunks)
                {
                    // The key is the chunk number as text, matching the ChunkNumber carried in
                    // each message.
                    cache[pending.ChunkNumber.ToString()] = pending.Compress();
                }
                await _db.BatchUpdateRowsAsync("WowGnCache", _report.Id, cache);
            }
            // Reversing the list and then taking from its end enqueues the chunks in their
            // original order while each removal works on the list tail.
            _pendingChunks.Reverse();
            while (_pendingChunks.Count > 0)
            {
                var to_do = new List<Task>();
                // At most twenty enqueue calls run at once, and the next group starts only after
                // every call in the current group has finished.
                while (to_do.Count < 20 && _pendingChunks.Count > 0)
                {
                    var pending = _pendingChunks.Last();
                    _pendingChunks.RemoveAt(_pendingChunks.Count - 1);
                    to_do.Add(pending.EnqueueAsync(_queueName, _db));
                }
                await Task.WhenAll(to_do);
            }
        }
    }
}
