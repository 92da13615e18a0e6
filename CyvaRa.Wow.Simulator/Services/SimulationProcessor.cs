/*
 * Runs simulation reports, either in this process or split into queued chunks. RunAsync loads a
 * report, rebuilds its payload and character, and applies this machine's thread, time and
 * iteration limits. It then simulates a single setup, writes a debug CSV, hands a gearing strategy
 * to SimBatchSequencer, or builds a chain of batch iterators whose tail queues chunks.
 * RunChunkAsync runs one chunk and gives its lines to the provider, and ScoopAsync reads the
 * per-chunk status rows to see whether every chunk is done. FinishAsync then merges the data rows
 * into a CSV, compresses and uploads it and marks the report completed, while HandleErrorAsync
 * stores an error state on the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Data;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Services
{
    public class SimulationProcessor
    {
        private readonly TrSettings _settings;
        private readonly WowSettings _wowSettings;
        private readonly ISimDataProvider _provider;
        private readonly IWowSimChunkQueueDatabase _chunkDb;
        private readonly IWowSimChunkTableDatabase _chunkTableDb;
        /// <summary>
        /// Report ids whose chunk put the report into error here, so later chunks of the same
        /// report are skipped; holds up to 50 ids.
        /// </summary>
        private readonly LruCache<string> _badChunkReports = new LruCache<string>(50);
        /// <summary>
        /// 300000 ms is five minutes; the field is public, static and writable, so a change applies
        /// to every processor.
        /// </summary>
        public static int MAX_CHUNK_TIME_MS = 300000;

        public SimulationProcessor(TrSettings settings, WowSettings wowSettings, ISimDataProvider provider, 
            IWowSimChunkQueueDatabase chunkDb, IWowSimChunkTableDatabase chunkTableDb)
        {
            _settings = settings;
            _wowSettings = wowSettings;
            _provider = provider;
            _chunkDb = chunkDb;
            _chunkTableDb = chunkTableDb;
        }

        /// <summary>
        /// Runs a report. A single sim is run here and the completed report returned; a batch or a
        /// gearing strategy is queued as chunks and null returned, as the report finishes with its
        /// last chunk. A failed report is returned in its error state.
        /// </summary>
        public async Task<SimReport> RunAsync(string reportId, int targetError, Dictionary<string, int> runtimeMs, string chunkQueueName, string chunkTableName, string csvFolder, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            // Stays null until the report loads, so the catch filter below lets a failure to load
            // it reach the caller instead of saving an error state.
            SimReport report = null;
            try
            {
                report = await _provider.GetReportAsync(reportId);
                var runSetup = report.RunSetup;
                // ActiveProfile is only called when ProfileCollection is set; a missing collection
                // or profile both give null and throw, and the catch then stores the error on the
                // report.
                var profile = runSetup.Setup.ProfileCollection?.ActiveProfile();
                if (profile == null)
                {
                    throw new ArgumentException("No active spec profile was provided in the SimSetup.");
                }

                var payload = await _provider.CreatePayloadAsync(runSetup);
                var charComplete = new CharacterComplete(profile);
                charComplete.Initialize(payload);

                var wowParams = runSetup.Setup.Parameters;
                var batchParams = runSetup.Setup.BatchParameters;
                // The thread, time and iteration limits of this machine apply to every run.
                wowParams.Threads = _wowSettings.SimulationThreads;
                wowParams.TimeoutMs = _wowSettings.SimulationMaxTimeSec * 1000;
                wowParams.MaxIterations = _wowSettings.SimulationMaxIterations;
                // A zero or negative ally item level falls back to the character's average, as in
                // FinishAsync; every queued setup carries it from here.
                if (wowParams.AllyItemLevel <= 0)
                {
                    wowParams.AllyItemLevel = charComplete.AverageItemLevel();
                }

                // Only a setup with no sequence type and no batch parameters is simulated in this
                // process, with the report saved as started before and as completed after.
                if (wowParams.SequenceType == SimSequenceTypes.None && batchParams == null)
                {
                    report.Status = SimRunStatuses.Started;
                    await _provider.UpdateReportAsync(report);
                    var timer = Stopwatch.StartNew();
                    var wrapper = new SimulatorFactory().Create(charComplete, wowParams, payload, _provider);
                    // Checked once before the simulation starts; during it, the token is passed to
                    // Simulate.
                    canceller.ThrowIfCancellationRequested();
                    report.Result = wrapper.Simulate(canceller);
                    timer.Stop();
                    // Reported like a batch status, so the client records its run time.
                    status(new SimStatusMessage
                    {
                        ReportId = report.Id,
                        TotalMs = (int)timer.ElapsedMilliseconds,
                        Iterations = report.Result.Iterations,
                        Count = 1,
                        Message = "status_0_1",
                        SubSpec = profile.Character.SubSpec,
                        Boss = wowParams.Boss,
                        IsGlobalNetwork = report.IsGlobalNetwork
                    });
                    report.Status = SimRunStatuses.Completed;
                    await _provider.UpdateReportAsync(report);
                    // A report with a DalekId is announced as completed after it is saved, as the
                    // debug path, FinishAsync and HandleErrorAsync also do.
                    if (report.DalekId != null)
                    {
                        await _provider.DalekCompletedAsync(report.DalekId, report.Id);
                    }
                    return report;
                }

                // Set before the gearing and batch paths, so the report they save carries the
                // batch start.
                report.BatchStartTime = DateTime.UtcNow;
                if (wowParams.SequenceType == SimSequenceTypes.GearingStrategy)
                {
                    // With no batch loaded the sequencer queues its steps and saves the report.
                    var sequencer = new SimBatchSequencer(_settings, _provider, payload, charComplete, _chunkDb, _wowSettings);
                    await sequencer.RunAsync(wowParams, batchParams, chunkQueueName, report, csvFolder, status, canceller);
                    return null;
                }

                // A debug run only writes the setups the batch would run, here, into the report's
                // CSV.
                if (batchParams.DebugOnly)
                {
                    var debugTimer = Stopwatch.StartNew();
                    using (var ms = new MemoryStream())
                    {
                        DebugAggregator debugAgg;
                        // The GZip stream leaves ms open, so disposing it and the writer flushes
                        // the compressed data into ms without closing it; ms is then rewound and
                        // uploaded.
                        using (var gs = new GZipStream(ms, CompressionMode.Compress, true))
                        using (var sw = new StreamWriter(gs))
                        {
                            debugAgg = new DebugAggregator(report, sw);
                            var debugTail = new DebugSimBatchIterator(wowParams, _provider, payload, charComplete, batchParams, debugAgg);
                            var debugHead = BuildChain(wowParams, payload, charComplete, batchParams, debugTail);
                            debugAgg.Start();
                            // Runs before the chain, so the reference setups reach the aggregator
                            // first.
                            await debugTail.ExecuteReferenceAsync();
                            await debugHead.RunAsync(wowParams);
                            await debugAgg.EndAsync();
                        }
                        ms.Position = 0;
                        await _provider.UpdateReportCsvAsync(report.Id, ms);
                        // Every written setup counts as both run and completed, since nothing is
                        // simulated.
                        report.BatchRuns = debugAgg.Count;
                        report.BatchRunsCompleted = debugAgg.Count;
                    }
                    report.Status = SimRunStatuses.Completed;
                    // Only the time spent writing the debug CSV is recorded.
                    report.BatchTimeMs = debugTimer.ElapsedMilliseconds;
                    await _provider.UpdateReportAsync(report);
                    if (report.DalekId != null)
                    {
                        await _provider.DalekCompletedAsync(report.DalekId, report.Id);
                    }
                    return report;
                }

                // The aggregator saves the report as started with its chunk sizes, then queues the
                // chunks.
                var agg = new QueueAggregator(report, _wowSettings.SimVersion, chunkQueueName, _provider, _chunkDb);
                // The queue link is the tail of the chain, so every setup the chain produces
                // reaches the aggregator, which queues the chunks.
                var tail = new QueueSimBatchIterator(report, wowParams, _provider, payload, charComplete, batchParams, agg);
                var head = BuildChain(wowParams, payload, charComplete, batchParams, tail);
                agg.Start();
                // The reference setups lead the first chunk; the queue link holds its chunk only
                // once started.
                await head.RunAsync(wowParams, tail.ExecuteReference);
                // The report finishes when its last chunk runs in RunChunkAsync, so null is
                // returned here.
                await agg.EndAsync();
                return null;
            }
            catch (Exception ex) when (report != null && !ex.IsCancellation())
            {
                await HandleErrorAsync(ex, report);
                return report;
            }
        }

        /// <summary>
        /// Links General, FightLength, Talent, SetBonus, Enchant, Item, Stat and RotationParam in front
        /// of tail and returns the first link. Built from the last link up, so the stat link reads
        /// the item overrides before the item link changes them. Listed setups are complete, so
        /// they go straight to tail, as in SimBatchSequencer.
        /// </summary>
        private SimBatchIterator BuildChain(WowSimulatorParameters wowParams, SimPayload payload, CharacterComplete charComplete, SimBatchParameters batchParams, SimBatchIterator tail)
        {
            // A null or empty ExplicitSetups list fails this test, as comparing a null count gives
            // false, and the full chain is built.
            if (batchParams.ExplicitSetups?.Count > 0)
            {
                return new ExplicitSimBatchIterator(wowParams, payload, charComplete, batchParams, tail);
            }
            // The rotation parameter link sits directly in front of tail, so it is the last link
            // to see each setup.
            SimBatchIterator it = new RotationParamSimBatchIterator(payload, charComplete, batchParams, tail);
            it = new StatSimBatchIterator(wowParams, _provider, payload, charComplete, batchParams, it);
            it = new ItemSimBatchIterator(wowParams, _provider, payload, charComplete, batchParams, it);
            it = new EnchantSimBatchIterator(wowParams, payload, charComplete, batchParams, it);
            it = new SetBonusSimBatchIterator(wowParams, payload, charComplete, batchParams, it);
            it = new TalentSimBatchIterator(wowParams, payload, charComplete, batchParams, it);
            it = new FightLengthIterator(payload, charComplete, batchParams, it);
            return new GeneralSimBatchIterator(payload, charComplete, batchParams, it);
        }

        /// <summary>
        /// Runs one queued chunk within MAX_CHUNK_TIME_MS; the setups left over are queued again.
        /// Returns the report once its last chunk is done, or in its error state when this chunk
        /// failed it; otherwise null. A null chunk table means a global-network chunk, whose result
        /// goes to the provider and which always returns null.
        /// </summary>
        public async Task<SimReport> RunChunkAsync(SimBatchQueueMessage chunk, string chunkQueueName, string chunkTableName, string csvFolder, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            // Chunks of a report failed by an earlier chunk here are dropped.
            if (_badChunkReports.TryGet(chunk.ReportId, out _))
            {
                return null;
            }

            var timer = Stopwatch.StartNew();
            // IsGlobalNetwork comes from the table name alone: a null chunkTableName marks a
            // global-network chunk whatever the report says.
            var result = new SimChunkResult
            {
                IsGlobalNetwork = chunkTableName == null,
                ReportId = chunk.ReportId,
                ChunkNumber = chunk.ChunkNumber,
                Chunk = chunk,
                StartDate = DateTime.UtcNow
            };
            SimReport report = null;
            SimRunSetup runSetup = null;
            SimPayload payload = null;
            CharacterComplete charComplete = null;
            try
            {
                report = await _provider.GetReportAsync(chunk.ReportId);
                // BatchChunks holds the setup count each chunk started with, with chunk number 1
                // at position 0.
                result.BatchChunks = report.BatchChunks;
                // A chunk queued again after running out of time holds fewer setups than it began
                // with.
                result.IsContinuation = chunk.Setups.Count < report.BatchChunks[chunk.ChunkNumber - 1];
                runSetup = report.RunSetup;
                var profile = runSetup.Setup.ProfileCollection?.ActiveProfile();
                if (profile == null)
                {
                    throw new ArgumentException("No active spec profile was provided in the SimSetup.");
                }

                payload = await _provider.CreatePayloadAsync(runSetup);
                // The item link makes blank items for the slots it empties; the service has none,
                // so they are made again for the setups that hold them.
                foreach (var id in chunk.Setups.SelectMany(x => x.ItemOverrides.If().Select(y => y.Value)))
                {
                    // Ids that are not integers, or have no blank item in GearConstants, are
                    // skipped; a blank replaces any payload item with the same UniqueId.
                    var blank = int.TryParse(id, out var itemId) ? GearConstants.GetBlankItem(itemId) : null;
                    if (blank != null) payload.Items[blank.UniqueId] = blank;
                }
                charComplete = new CharacterComplete(profile);
                charComplete.Initialize(payload);

                var wowParams = runSetup.Setup.Parameters;
                // Global-network chunks use their own thread count; both kinds keep this machine's
                // time and iteration limits.
                wowParams.Threads = chunkTableName == null ? _wowSettings.GnSimulationThreads : _wowSettings.SimulationThreads;
                wowParams.TimeoutMs = _wowSettings.SimulationMaxTimeSec * 1000;
                wowParams.MaxIterations = _wowSettings.SimulationMaxIterations;

                // Collects the CSV lines the aggregator produces for this chunk; they are sent as
                // result.Data.
                var lines = new List<string>();
                var agg = new ExecuteAggregator(report, lines, status) { ChunkNumber = chunk.ChunkNumber };
                var execute = new ExecuteSimBatchIterator(report, wowParams, _provider, payload, charComplete, runSetup.Setup.BatchParameters, null, canceller, agg);
                // The chunk link replays the queued setups into the execute link, the only link
                // given the canceller and the aggregator.
                var head = new ChunkSimBatchIterator(chunk, wowParams, payload, charComplete, runSetup.Setup.BatchParameters, execute);
                agg.Start();
                await head.RunAsync(wowParams);
                await agg.EndAsync();

                result.Data = lines;
                result.RuntimeMs = timer.ElapsedMilliseconds;
                // The runtime covers loading, simulating and aggregating the chunk; the provider
                // stores the result with the queue and table names.
                await _provider.FinishChunkAsync(result, chunkQueueName, chunkTableName);
            }
            catch (Exception ex) when (!ex.IsCancellation())
            {
                // Logged and typed as in HandleErrorAsync; the provider marks the chunk and, unless
                // it runs on the global network, the report as failed.
                var realEx = ex.GetFirstReal();
                result.RuntimeMs = timer.ElapsedMilliseconds;
                result.ErrorId = realEx is INonCriticalException ? null : _provider.LogException(realEx);
                result.ErrorType = realEx is ChillTimeoutException ? SimRunErrorTypes.TooSlow : SimRunErrorTypes.None;
                result.ErrorMessage = _settings.IsDevelopment || _settings.ClosedBetaVersion == "Dev2" ? ex.ToString() : realEx.Message;
                // The provider returns the report it updated, if any; only a report left in the
                // Error state is returned from here.
                var failed = await _provider.ChunkErrorAsync(result, chunkTableName);
                // A null result or any other status returns null without marking the report
                // locally.
                if (failed?.Status != SimRunStatuses.Error)
                {
                    return null;
                }
                // Its other chunks are dropped here from now on.
                _badChunkReports.Add(chunk.ReportId, chunk.ReportId);
                return failed;
            }

            // A global-network chunk stops once the provider has its result; collecting and
            // finishing are only done for chunks with a table.
            if (chunkTableName == null)
            {
                return null;
            }

            try
            {
                // A separate try, so a failure while collecting or finishing puts the report into
                // its error state rather than the chunk.
                return await ScoopAsync(charComplete, payload, report, runSetup, chunkQueueName, chunkTableName, csvFolder, status, canceller);
            }
            catch (Exception ex) when (!ex.IsCancellation())
            {
                await HandleErrorAsync(ex, report);
                return report;
            }
        }

        /// <summary>
        /// Scans the report's status partition, one row per chunk, and returns the finished chunk
        /// count, the runs completed, the time from earliest start to latest end, and an error id
        /// if a row failed.
        /// </summary>
        public async Task<(int, int, long, string)> GetChunkStatusAsync(string reportId, string chunkTableName)
        {
            int chunks = 0;
            int chunksDone = 0;
            int runsDone = 0;
            long totalMs = 0;
            string errorId = null;
            DateTime? startDate = null, endDate = null;
            await _chunkTableDb.ProcessPartitionAsync<SimBatchChunkStatus>(
                chunkTableName,
                reportId + "_status",
                (chunkStatus, row) =>
                {
                    chunks++;
                    if (chunkStatus.Error)
                    {
                        // A failed chunk with no ErrorId still yields a non-null errorId, so
                        // callers can test errorId alone.
                        errorId = chunkStatus.ErrorId ?? "unknown";
                        // An errored row adds nothing to the runs, dates or finished chunks.
                        return true;
                    }

                    // Runs are summed over every row without an error, finished or not, so a
                    // summary can show partial progress.
                    runsDone += chunkStatus.Completed;
                    if (startDate == null)
                    {
                        startDate = chunkStatus.StartDate;
                    }
                    else if (chunkStatus.StartDate < startDate)
                    {
                        startDate = chunkStatus.StartDate;
                    }
                    if (endDate == null)
                    {
                        endDate = chunkStatus.EndDate;
                    }
                    else if (chunkStatus.EndDate > endDate)
                    {
                        endDate = chunkStatus.EndDate;
                    }

                    // A chunk counts as finished once its completed runs reach its total: 40 of 40
                    // counts, 39 of 40 does not.
                    if (chunkStatus.Completed >= chunkStatus.Total) chunksDone++;
                    return false;
                });

            // With no dated rows the time is zero; otherwise a first start at 0 s and a last end
            // at 150 s give 150000 ms, however the chunks overlapped.
            if (startDate == null || endDate == null) totalMs = 0;
            else totalMs = Convert.ToInt64((endDate.Value - startDate.Value).TotalMilliseconds);
            return (chunksDone, runsDone, totalMs, errorId);
        }

        /// <summary>
        /// Called after each chunk: finishes the report when every chunk is done, else sends a
        /// progress summary and returns null.
        /// </summary>
        private async Task<SimReport> ScoopAsync(CharacterComplete charComplete, SimPayload payload, SimReport report, SimRunSetup runSetup, string chunkQueueName, string chunkTableName, string csvFolder, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            // IsGlobalNetwork is nullable, so only an explicit true skips; null counts as a local
            // report.
            if (report.IsGlobalNetwork == true) return null;

            var (chunksDone, runsDone, totalMs, errorId) = await GetChunkStatusAsync(report.Id, chunkTableName);
            // After a failed chunk nothing is finished or summarized.
            if (errorId != null) return null;
            // Done chunks are compared with the number of chunks the report was split into, so a
            // report in 8 chunks finishes once 8 status rows reach their totals.
            if (chunksDone == report.BatchChunks.Length)
            {
                return await FinishAsync(report, runSetup, payload, charComplete, totalMs, chunkQueueName, chunkTableName, csvFolder, status, canceller);
            }
            else
            {
                // With 120 of 400 runs completed the message is summary_120_400.
                status(new SimStatusMessage() { ReportId = report.Id, Message = $"summary_{runsDone}_{report.BatchRuns}", IsGlobalNetwork = report.IsGlobalNetwork == true });
                return null;
            }
        }

        /// <summary>
        /// Rebuilds what the private overload needs from the stored report; a missing active
        /// profile throws here and is not turned into an error state.
        /// </summary>
        public async Task<SimReport> FinishAsync(string reportId, long totalMs, string chunkQueueName, string chunkTableName, string csvFolder, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            var report = await _provider.GetReportAsync(reportId);
            var runSetup = report.RunSetup;
            var profile = runSetup.Setup.ProfileCollection?.ActiveProfile();
            if (profile == null)
            {
                throw new ArgumentException("No active spec profile was provided in the SimSetup.");
            }

            var payload = await _provider.CreatePayloadAsync(report.RunSetup);
            var charComplete = new CharacterComplete(profile);
            charComplete.Initialize(payload);
            return await FinishAsync(report, runSetup, payload, charComplete, totalMs, chunkQueueName, chunkTableName, csvFolder, status, canceller);
        }

        private async Task<SimReport> FinishAsync(SimReport report, SimRunSetup runSetup, SimPayload payload,
            CharacterComplete charComplete, long totalMs, string chunkQueueName, string chunkTableName, string csvFolder,
            Action<SimStatusMessage> status, CancellationToken canceller)
        {
            // Times only the merge and finish, which is added to the chunk time span in
            // BatchTimeMs.
            var timer = Stopwatch.StartNew();
            // The random suffix keeps two finishes of one report from sharing a file in csvFolder.
            var csvFileName = report.Id + "_" + Guid.NewGuid().ToString("N");
            var csvPath = Path.Combine(csvFolder, csvFileName + ".csv");

            using (var fs = File.Create(csvPath))
            using (var sw = new StreamWriter(fs))
            {
                // Each row of the report's data partition becomes one CSV line, in the order the
                // table returns them.
                await _chunkTableDb.ProcessPartitionAsync<string>(
                    chunkTableName,
                    report.Id + "_data",
                    (data, row) =>
                    {
                        // A row ending in ~~ loses its last field, from the final comma on:
                        // 1,2,3,x~~ is written as 1,2,3.
                        if (data.EndsWith("~~"))
                        {
                            data = data.Substring(0, data.LastIndexOf(','));
                        }

                        sw.WriteLine(data);
                        return false;
                    });
            }

            // Compress CSV
            var gzPath = csvPath + ".gz";
            using (var fs = File.OpenRead(csvPath))
            {
                using (var fs2 = File.Create(gzPath))
                {
                    using (var gs = new GZipStream(fs2, CompressionMode.Compress))
                    {
                        fs.CopyTo(gs);
                    }
                }
            }

            // upload gz file to the database
            using (var fs = File.OpenRead(gzPath))
            {
                // The gzip file is uploaded; the plain CSV stays on disk until the deletes below.
                await _provider.UpdateReportCsvAsync(report.Id, fs);
            }

            bool completed = false;
            if (report.IsGearStrat2 == true)
            {
                // Every run counts as completed before the sequencer moves to its next step.
                report.BatchRunsCompleted = report.BatchRuns;
                // Fill CSV List
                var sequencer = new SimBatchSequencer(_settings, _provider, payload, charComplete, _chunkDb, _wowSettings);
                // Reads the merged CSV back into the sequencer and returns a run count, compared
                // with BatchRuns below.
                var csvList = sequencer.LoadBatchFromFile(csvPath);
                // Both files are removed outside development once the batch is read; a failed
                // delete is ignored.
                if (!_settings.IsDevelopment)
                {
                    try { if (File.Exists(csvPath)) File.Delete(csvPath); } catch { }
                    try { if (File.Exists(gzPath)) File.Delete(gzPath); } catch { }
                }
                var wowParams = runSetup.Setup.Parameters;
                var batchParams = runSetup.Setup.BatchParameters;
                // The same fallback as in RunAsync, so the setups the sequencer queues next carry
                // an ally item level.
                if (wowParams.AllyItemLevel <= 0)
                {
                    wowParams.AllyItemLevel = charComplete.AverageItemLevel();
                }

                // A run count that differs from BatchRuns throws, unless the strategy updates an
                // existing report.
                if (csvList != report.BatchRuns)
                {
                    if (string.IsNullOrEmpty(batchParams.StratParameters.UpdateReportId))
                        throw new InvalidOperationException($"Expected {report.BatchRuns} runs, but only found data for {csvList}.");
                }

                // True means the sequencer finished the strategy; false throws, ending in the
                // caller's error path.
                completed = await sequencer.RunAsync(wowParams, batchParams, chunkQueueName, report, csvFolder, status, canceller);
                if (!completed)
                {
                    throw new InvalidOperationException($"Gearing Strategy returned disallowed state.");
                }
            }
            else
            {
                if (!_settings.IsDevelopment)
                {
                    try { if (File.Exists(csvPath)) File.Delete(csvPath); } catch { }
                    try { if (File.Exists(gzPath)) File.Delete(gzPath); } catch { }
                }
                completed = true;
            }

            if (completed)
            {
                timer.Stop();
                report.Status = SimRunStatuses.Completed;
                // The chunk time span plus this finish: 150000 ms of chunks and 2000 ms here give
                // 152000.
                report.BatchTimeMs = totalMs + timer.ElapsedMilliseconds;
                await _provider.UpdateReportAsync(report);
                if (report.DalekId != null)
                {
                    await _provider.DalekCompletedAsync(report.DalekId, report.Id);
                }
            }

            return completed ? report : null;
        }

        /// <summary>
        /// Saves the error on the report: a non-critical exception is not logged and keeps a null
        /// log id, a ChillTimeoutException is typed TooSlow, and outside development and the Dev2
        /// beta version only the first real exception's message is kept.
        /// </summary>
        private async Task HandleErrorAsync(Exception ex, SimReport report)
        {
            var realEx = ex.GetFirstReal();
            string logId = null;
            if (!(realEx is INonCriticalException))
            {
                logId = _provider.LogException(realEx);
            }

            var type = realEx is ChillTimeoutException ? SimRunErrorTypes.TooSlow : SimRunErrorTypes.None;
            var errMsg = _settings.IsDevelopment || _settings.ClosedBetaVersion == "Dev2" ? ex.ToString() : realEx.Message;
            report.SetErrorState(type, logId, errMsg);
            await _provider.UpdateReportAsync(report);
            // A report with a DalekId is announced as completed even though it failed.
            if (report.DalekId != null)
            {
                await _provider.DalekCompletedAsync(report.DalekId, report.Id);
            }
        }
    }
}
