using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using CyvaRa;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace fenvelin
{
    /// <summary>
    /// Runs the reports and chunks the simulation source hands out, and holds the running state
    /// the source reads through ClientServices: the report in progress, whether the worker or the
    /// global-network worker is busy, and the pokes that ask a running chunk to give way.
    /// </summary>
    public class SimWorker
    {
        /// <summary>
        /// The report run in progress. Running turns false when the run ends, however it ends.
        /// </summary>
        public class RunningSim
        {
            public string ReportId { get; set; }
            public bool Running { get; set; }
        }

        private readonly IOptions<WowSettings> _wowSettings;
        private readonly ISimulationSource _source;
        private readonly SimulationProcessor _processor;
        private readonly SimulationProcessor _gnProcessor;
        private readonly ISimNotifier _notifier;
        private readonly IErrorLogger _logger;

        public RunningSim Sim { get; private set; }
        public bool QueueBusy { get; set; }
        public bool WorkerRunning { get; private set; }
        public bool GlobalNetworkWorkerRunning { get; private set; }
        public bool PokeWorkerQueue { get; set; }
        public bool PokeGloQueue { get; set; }
        /// <summary>
        /// Called by the source every few milliseconds while a report runs, with the report and the
        /// priority of its queue message; null when nothing needs it.
        /// </summary>
        public Action<RunningSim, int> UpdateReference { get; set; }

        /// <summary>
        /// The provider is reached through the processors, which were built with it.
        /// </summary>
        public SimWorker(IOptions<WowSettings> wowSettings, ISimDataProvider provider, ISimulationSource source,
            SimulationProcessor processor, SimulationProcessor gnProcessor, ISimNotifier notifier, IErrorLogger logger)
        {
            _wowSettings = wowSettings;
            _source = source;
            _processor = processor;
            _gnProcessor = gnProcessor;
            _notifier = notifier;
            _logger = logger;
        }

        /// <summary>
        /// Blocks until the token is cancelled. A SimUpgradeException from the source ends it.
        /// </summary>
        public void Run(Action<SimReport, long> finished, Action<string> simpleStatus, Action<SimStatusMessage> status,
            string chunkQueueName, string chunkTableName, string csvFolder, CancellationToken canceller)
        {
            // Status goes out on another thread: the source holds ClientServices.QueueLock while a
            // report runs, and the status handler takes that lock to record runtimes.
            Action<SimStatusMessage> post = message => Task.Run(() => status(message));
            while (!canceller.IsCancellationRequested)
            {
                _source.ListenAsync(
                    (targetError, reportId, runtimeMs, token) => RunReportAsync(targetError, reportId, runtimeMs, chunkQueueName,
                        chunkTableName, csvFolder, finished, post, token),
                    (chunk, runtimeMs, token) => RunChunkAsync(chunk, chunkQueueName, chunkTableName, csvFolder, finished, post,
                        canceller, token),
                    simpleStatus, canceller).GetAwaiter().GetResult();
                // The source returns before cancellation when it finds a report still running;
                // listening starts again after a pause.
                canceller.WaitHandle.WaitOne(Program.GLONET_IDLE_MS);
            }
        }

        /// <summary>
        /// The source does not await this, so errors are logged here.
        /// </summary>
        private async Task RunReportAsync(int targetError, string reportId, Dictionary<string, int> runtimeMs, string chunkQueueName,
            string chunkTableName, string csvFolder, Action<SimReport, long> finished, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            // Marked running before the first await: the source watches Sim.Running as soon as
            // this call returns.
            var sim = new RunningSim { ReportId = reportId, Running = true };
            Sim = sim;
            WorkerRunning = true;
            try
            {
                var timer = Stopwatch.StartNew();
                var report = await _processor.RunAsync(reportId, targetError, runtimeMs, chunkQueueName, chunkTableName, csvFolder, status, canceller);
                await ReportFinishedAsync(report, timer.ElapsedMilliseconds, finished);
            }
            catch (Exception ex) when (!ex.IsCancellation())
            {
                await _logger.LogExceptionAsync(ex);
            }
            finally
            {
                WorkerRunning = false;
                sim.Running = false;
            }
        }

        /// <summary>
        /// Chunks from the global-network queue go to the global-network processor, which has no
        /// chunk table. The user's own sims come first: a poke stops a running chunk, and a
        /// global-network chunk also stops for the global-network poke or a busy queue.
        /// </summary>
        private async Task RunChunkAsync(SimBatchQueueMessage chunk, string chunkQueueName, string chunkTableName, string csvFolder,
            Action<SimReport, long> finished, Action<SimStatusMessage> status, CancellationToken canceller, CancellationToken chunkCanceller)
        {
            var queueName = ChunkQueueHelpers.ExecutingQueueName;
            var isGloNet = queueName != null && queueName == _wowSettings.Value.GlobalNetworkChunkQueueName;
            using (var chunkSource = CancellationTokenSource.CreateLinkedTokenSource(canceller, chunkCanceller))
            {
                // A poke from before this chunk started is not meant for it.
                PokeWorkerQueue = false;
                PokeGloQueue = false;
                WorkerRunning = true;
                GlobalNetworkWorkerRunning = isGloNet;
                try
                {
                    var timer = Stopwatch.StartNew();
                    var run = isGloNet
                        ? _gnProcessor.RunChunkAsync(chunk, queueName, null, csvFolder, status, chunkSource.Token)
                        : _processor.RunChunkAsync(chunk, chunkQueueName, chunkTableName, csvFolder, status, chunkSource.Token);
                    while (!run.IsCompleted)
                    {
                        if (PokeWorkerQueue || (isGloNet && (PokeGloQueue || QueueBusy)))
                        {
                            PokeWorkerQueue = false;
                            PokeGloQueue = false;
                            chunkSource.Cancel();
                            // Cleared at once, so a source waiting on the flags goes on while the
                            // chunk winds down.
                            WorkerRunning = false;
                            GlobalNetworkWorkerRunning = false;
                            break;
                        }
                        await Task.WhenAny(run, Task.Delay(100));
                    }
                    await ReportFinishedAsync(await run, timer.ElapsedMilliseconds, finished);
                }
                finally
                {
                    WorkerRunning = false;
                    GlobalNetworkWorkerRunning = false;
                }
            }
        }

        /// <summary>
        /// A null report is not finished yet, e.g. while other chunks of it still run.
        /// </summary>
        private async Task ReportFinishedAsync(SimReport report, long runMs, Action<SimReport, long> finished)
        {
            if (report == null)
            {
                return;
            }
            // A chunked report's time spans all its chunks, which BatchTimeMs holds once finished.
            finished(report, report.BatchTimeMs > 0 ? report.BatchTimeMs : runMs);
            await _notifier.BroadcastCompleteAsync(report.Id);
        }
    }
}
