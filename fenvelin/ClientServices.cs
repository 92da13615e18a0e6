/*
 * Builds and wires the client side of a distributed simulation service: it reads three settings
 * objects from configuration, sets thread counts, and opens one HttpClient to the simulation web
 * host. ConnectAsync registers with the server and stores the storage credentials it returns.
 * InitializeAsync then uses them to build the storage clients, data provider, processors, source,
 * notifier and worker, so it must run after a successful connect. KeepAlive pings the server in
 * the background, reporting runtimes and renewing credentials before they expire, until
 * DisconnectAsync or cancellation. QueueLock guards the credentials, the connected flag, the
 * global-network counters and the user settings shared between these paths.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Azure;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Services;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator;

namespace fenvelin
{
    public class ClientServices : IDisposable
    {
        /// <summary>
        /// Wraps an object that is already built so it can be passed wherever IOptions is expected.
        /// Value returns that same instance every time, so changes made through it, such as thread
        /// counts or queue names, are seen by every holder.
        /// </summary>
        public class ClientOptions<T> : IOptions<T> where T : class, new()
        {
            private T _obj;
            public ClientOptions(T obj)
            {
                _obj = obj;
            }
            public T Value
            {
                get
                {
                    return _obj;
                }
            }
        }

        public IOptions<TrSettings> TrOptions { get; private set; }
        public IOptions<WowSettings> WowOptions { get; private set; }
        public IOptions<ClientUserSettings> UserOptions { get; private set; }

        public HttpClient HttpWeb { get; private set; }
        /// <summary>
        /// These storage clients are created in InitializeAsync and get new credentials in
        /// KeepAlive. The chunk and global-network ones stay null when the server sent no
        /// credentials for them.
        /// </summary>
        public AzureNoSqlDatabase DbQueue { get; set; }
        public AzureNoSqlDatabase DbChunkQueue { get; set; }
        public AzureNoSqlDatabase DbChunkTable { get; set; }
        public AzureNoSqlDatabase DbGnChunkQueue { get; set; }
        public AzureNoSqlDatabase DbGnLockTable { get; set; }

        public IErrorLogger Logger { get; private set; }
        public ISimDataProvider Provider { get; private set; }
        public ISimulationSource Source { get; private set; }
        public SimulationProcessor Processor { get; private set; }
        public ISimNotifier Notifier { get; private set; }

        public SimWorker Worker { get; private set; }

        // The running state the simulation source shares with the worker.
        public SimWorker.RunningSim Sim => Worker.Sim;
        /// <summary>
        /// These members forward to Worker, so they can only be used after InitializeAsync has set
        /// it.
        /// </summary>
        public bool QueueBusy { get => Worker.QueueBusy; set => Worker.QueueBusy = value; }
        public bool WorkerRunning => Worker.WorkerRunning;
        public bool GlobalNetworkWorkerRunning => Worker.GlobalNetworkWorkerRunning;
        public bool PokeWorkerQueue { set => Worker.PokeWorkerQueue = value; }
        public bool PokeGloQueue { set => Worker.PokeGloQueue = value; }
        public Action<SimWorker.RunningSim, int> UpdateReference => Worker.UpdateReference;

        /// <summary>
        /// Credential sets returned by the server, each with an account, token, resource name and
        /// expiration. They are replaced under QueueLock, and any of the chunk or global-network
        /// sets may be null.
        /// </summary>
        internal SasInfo QueueInfo;
        internal SasInfo ChunkQueueInfo;
        internal SasInfo ChunkTableInfo;

        internal SasInfo GnChunkQueueInfo;
        internal SasInfo GnLockTableInfo;

        /// <summary>
        /// Guards the credential fields, _isConnected, the global-network counters and the
        /// UserOptions runtime data, which KeepAlive and the simulation threads both touch.
        /// </summary>
        internal readonly object QueueLock = new object();
        private bool _isConnected;

        private ClientServices() { }

        /// <summary>
        /// Global-network seconds and iterations recorded since the last successful ping. KeepAlive
        /// reports them and then subtracts what it sent.
        /// </summary>
        private double _glonetSec;
        private double _glonetIterations;
        private readonly string _logFolder;

        public ClientServices(
            IConfigurationRoot config,
            string logFolder)
        {
            _logFolder = logFolder;
            TrOptions = ReadSettings<TrSettings>(config);
            WowOptions = ReadSettings<WowSettings>(config);
            UserOptions = ReadSettings<ClientUserSettings>(config);
            // Overrides any configured value and keeps one minute of margin below the processor's
            // chunk time limit, converted from milliseconds to seconds.
            WowOptions.Value.SimulationMaxTimeSec = (SimulationProcessor.MAX_CHUNK_TIME_MS - 60000) / 1000;
            WowOptions.Value.SimulationMaxIterations = 100000;

            // Runs after WowOptions is read, because SetThreadCount writes its result into that
            // object.
            SetThreadCount(false, UserOptions.Value.RunMode, UserOptions.Value.Threads);
            SetThreadCount(true, UserOptions.Value.GlobalNetworkRunMode, UserOptions.Value.GlobalNetworkThreads);

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
            };
            // The trailing slash on BaseAddress lets relative paths such as "api/wow/client/ping"
            // be appended to the host instead of replacing its last segment.
            HttpWeb = new HttpClient(handler)
            {
                BaseAddress = new Uri($"https://{WowOptions.Value.SimWebHost}/")
            };
            HttpWeb.DefaultRequestHeaders.Add("Accept-Encoding", "gzip");
        }

        /// <summary>
        /// Logger is created first so a provider failure can be logged before it is rethrown. If
        /// that happens, Processor, Source and Worker stay unset. The chunk clients are built only
        /// when the connect response carried chunk credentials, and ChunkTableInfo is read whenever
        /// ChunkQueueInfo is non-null.
        /// </summary>
        public async Task InitializeAsync()
        {
            Logger = new ClientErrorLogger(HttpWeb, _logFolder);
            DbQueue = new AzureNoSqlDatabase(new AzureCredentials(QueueInfo.Account, QueueInfo.Token));
            if (ChunkQueueInfo != null)
            {
                DbChunkQueue = new AzureNoSqlDatabase(new AzureCredentials(ChunkQueueInfo.Account, ChunkQueueInfo.Token));
                DbChunkTable = new AzureNoSqlDatabase(new AzureCredentials(ChunkTableInfo.Account, ChunkTableInfo.Token));
            }

            try
            {
                var provider = new ClientSimDataProvider(WowOptions, UserOptions, HttpWeb, Logger, DbChunkQueue, DbChunkTable);
                await provider.InitializeAsync();
                Provider = provider;
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync(ex);
                throw;
            }

            Processor = new SimulationProcessor(TrOptions.Value, WowOptions.Value, Provider, DbChunkQueue, DbChunkTable);

            if (GnChunkQueueInfo != null)
            {
                DbGnChunkQueue = new AzureNoSqlDatabase(new AzureCredentials(GnChunkQueueInfo.Account, GnChunkQueueInfo.Token));
                DbGnLockTable = new AzureNoSqlDatabase(new AzureCredentials(GnLockTableInfo.Account, GnLockTableInfo.Token));
            }
            // The global-network processor gets the global-network chunk queue, which may be null,
            // and no chunk table.
            var gnProcessor = new SimulationProcessor(TrOptions.Value, WowOptions.Value, Provider, DbGnChunkQueue, null);
            // Passes this service object itself to the source, along with all five storage
            // clients, some of which may be null.
            Source = new ClientSimulationSource(this, DbQueue, DbChunkQueue, DbChunkTable, DbGnChunkQueue, DbGnLockTable);
            Notifier = new WebSimNotifier(WowOptions, Logger);

            Worker = new SimWorker(WowOptions, Provider, Source, Processor, gnProcessor, Notifier, Logger);
        }

        /// <summary>
        /// Example on 8 processors: Background gives 1, Normal 4, Max 7, and Custom 12 is capped at
        /// 8. A mode not listed keeps the default of 1. On a single processor, Normal gives 0,
        /// which the lower bound raises to 1.
        /// </summary>
        public void SetThreadCount(bool globalNetwork, RunModes runMode, int customThreads)
        {
            int threads = 1;
            switch (runMode)
            {
                case RunModes.Background:
                    threads = 1;
                    break;
                case RunModes.Normal:
                    threads = Environment.ProcessorCount / 2;
                    break;
                case RunModes.Max:
                    threads = Environment.ProcessorCount - 1;
                    break;
                case RunModes.Custom:
                    threads = customThreads;
                    break;
            }
            if (threads > Environment.ProcessorCount)
            {
                threads = Environment.ProcessorCount;
            }
            else if (threads < 1)
            {
                threads = 1;
            }
            if (globalNetwork)
            {
                WowOptions.Value.GnSimulationThreads = threads;
            }
            else
            {
                WowOptions.Value.SimulationThreads = threads;
            }
        }

        /// <summary>
        /// The settings are cloned under the lock, so the file write works on a snapshot outside
        /// the lock and does not block RecordClientRuntime.
        /// </summary>
        public void SaveUserSettings(string basePath, bool worker)
        {
            ClientUserSettings settings;
            lock (QueueLock)
            {
                settings = JsonUtility.Clone<ClientUserSettings>(UserOptions.Value);
            }
            settings.SaveToFile(basePath, worker);
        }

        /// <summary>
        /// Global-network time is kept only in the in-memory counters until the next ping, for
        /// example runtimeMs 2500 adds 2.5 seconds. Other runs are recorded in the user settings by
        /// subspec and boss.
        /// </summary>
        public void RecordClientRuntime(int runtimeMs, long count, SubSpecs subspec, string bossName, bool isGloNet)
        {
            lock (QueueLock)
            {
                if (isGloNet)
                {
                    _glonetSec += (double)runtimeMs / 1000.0;
                    _glonetIterations += count;
                }
                else
                {
                    UserOptions.Value.RecordClientRuntime(runtimeMs, count, subspec, bossName);
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while simulation threads
        /// keep recording.
        /// </summary>
        public Dictionary<string, int> GetRuntimeMs()
        {
            Dictionary<string, int> runtime;
            lock (QueueLock)
            {
                runtime = new Dictionary<string, int>(UserOptions.Value.GetRuntimeMs());
            }
            return runtime;
        }

        /// <summary>
        /// The JSON body of each keep-alive ping. It carries the live runtime digests and the
        /// unreported global-network totals.
        /// </summary>
        public class ConnectRequest
        {
            public string ClientId { get; set; }
            public Dictionary<string, QDigest> ClientRuntimeSec { get; set; }
            public bool IsGlobalNetwork { get; set; }
            public double GlobalNetworkSec { get; set; }
            public double GlobalNetworkIterations { get; set; }
        }

        /// <summary>
        /// Merges the server's runtimes into the local map. Only positive values overwrite, so keys
        /// the server omits or sends as zero keep their local value. Example: local {a:100} and
        /// server {a:0,b:200} give {a:100,b:200}. Callers hold QueueLock.
        /// </summary>
        private void UpdateMedianRuntimes(Dictionary<string, int> fromServer)
        {
            if (UserOptions.Value.RuntimeMs == null)
            {
                UserOptions.Value.RuntimeMs = new Dictionary<string, int>();
            }
            if (fromServer != null)
            {
                foreach (var kvp in fromServer)
                {
                    if (kvp.Value > 0)
                    {
                        UserOptions.Value.RuntimeMs[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Server reply to connect and ping. Credentials are only applied after connect or when a
        /// ping asked for a refresh.
        /// </summary>
        public class ConnectResponse
        {
            public SasInfo QueueInfo { get; set; }
            public SasInfo ChunkQueueInfo { get; set; }
            public SasInfo ChunkTableInfo { get; set; }
            public SasInfo GnChunkQueueInfo { get; set; }
            public SasInfo GnLockTableInfo { get; set; }
            public string ClientId { get; set; }
            public Dictionary<string, int> RuntimeMs { get; set; }
        }

        /// <summary>
        /// The simulation source reads the queue and table names from the settings; each credential
        /// set names its resource. Call under QueueLock.
        /// </summary>
        private void UpdateStorageNames()
        {
            WowOptions.Value.CpuSimQueueName = QueueInfo?.Name;
            WowOptions.Value.ChunkQueueName = ChunkQueueInfo?.Name;
            WowOptions.Value.ChunkTableName = ChunkTableInfo?.Name;
            WowOptions.Value.GlobalNetworkChunkQueueName = GnChunkQueueInfo?.Name;
            WowOptions.Value.GlobalNetworkLockTableName = GnLockTableInfo?.Name;
        }

        /// <summary>
        /// GetAsync does not throw on an error status, so this fails only when the request cannot
        /// complete.
        /// </summary>
        public async Task CheckConnectionAsync()
        {
            await HttpWeb.GetAsync("api/wow/client/ping");
        }

        /// <summary>
        /// Sends the stored ClientId, or an empty string on first use. A 409 Conflict returns false
        /// and changes nothing, and any other error status throws. On success, the credentials,
        /// storage names and runtimes are stored under the lock. The server-issued ClientId is then
        /// saved to the settings file.
        /// </summary>
        public async Task<bool> ConnectAsync(string appBasePath)
        {
            var response = await HttpWeb.PostAsJsonAsync(
                $"api/wow/client/connect?{UserQuery()}",
                UserOptions.Value.ClientId ?? "");
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // Client already connected
                return false;
            }

            response.EnsureSuccessStatusCode();

            string jsonContent = await response.Content.ReadAsStringAsync();
            var rsp = JsonUtility.DeserializeObject<ConnectResponse>(jsonContent);
            lock (QueueLock)
            {
                QueueInfo = rsp.QueueInfo;
                ChunkQueueInfo = rsp.ChunkQueueInfo;
                ChunkTableInfo = rsp.ChunkTableInfo;
                GnChunkQueueInfo = rsp.GnChunkQueueInfo;
                GnLockTableInfo = rsp.GnLockTableInfo;
                UpdateStorageNames();
                UpdateMedianRuntimes(rsp.RuntimeMs);
                _isConnected = true;
            }
            UserOptions.Value.ClientId = rsp.ClientId;
            SaveUserSettings(appBasePath, true);
            return true;
        }

        /// <summary>
        /// Runs as a fire-and-forget loop. Each pass waits 45 seconds first, so the first ping
        /// comes 45 seconds after the call. The loop ends on cancellation, or when a disconnect has
        /// cleared _isConnected.
        /// </summary>
        public async void KeepAlive(string appBasePath, CancellationTokenSource tokenSource)
        {
            // Keep alive in 45 second intervals until task is cancelled
            int loopDelay = 45000;
            while (true)
            {
                await Task.Delay(loopDelay).ConfigureAwait(false);
                if (tokenSource.IsCancellationRequested)
                {
                    break;
                }
                int retryRequests = 0;
                while (true)
                {
                    try
                    {
                        bool queueRefresh;
                        double glonetSec, glonetIterations;
                        string jsonRq;
                        lock (QueueLock)
                        {
                            if (!_isConnected)
                            {
                                return;
                            }
                            // A refresh is requested once the queue credentials expire within four
                            // hours. Example: expiration at 12:00 UTC, now 08:30, 12:30 >= 12:00,
                            // so refresh is true.
                            queueRefresh = (DateTime.UtcNow.AddHours(4) >= QueueInfo.Expiration);
                            var rq = new ConnectRequest
                            {
                                ClientId = UserOptions.Value.ClientId,
                                ClientRuntimeSec = UserOptions.Value.ClientRuntimeMs,
                                IsGlobalNetwork = (UserOptions.Value.GlobalNetworkRunMode != RunModes.None),
                                GlobalNetworkSec = _glonetSec,
                                GlobalNetworkIterations = _glonetIterations
                            };
                            // The sent totals are copied so that only they are subtracted after
                            // success. Example: 30 s is sent and 5 s more is recorded meanwhile,
                            // making 35 s; after the reply, 5 s remains for the next ping.
                            glonetSec = _glonetSec;
                            glonetIterations = _glonetIterations;
                            // The runtime digests are the live ones, so they are written out here.
                            jsonRq = JsonUtility.SerializeObject(rq, false, true, true);
                        }
                        var content = new StringContent(jsonRq, Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await HttpWeb.PostAsync(
                            $"api/wow/client/ping?{UserQuery()}&refresh={queueRefresh}",
                            content);
                        response.EnsureSuccessStatusCode();
                        var jsonContent = await response.Content.ReadAsStringAsync();
                        var rsp = JsonUtility.DeserializeObject<ConnectResponse>(jsonContent);
                        lock (QueueLock)
                        {
                            if (queueRefresh)
                            {
                                QueueInfo = rsp.QueueInfo;
                                ChunkQueueInfo = rsp.ChunkQueueInfo;
                                ChunkTableInfo = rsp.ChunkTableInfo;
                                GnChunkQueueInfo = rsp.GnChunkQueueInfo;
                                GnLockTableInfo = rsp.GnLockTableInfo;
                                UpdateStorageNames();
                                // The queue client is always refreshed. The chunk and
                                // global-network clients are refreshed only if they were created
                                // and the reply includes their credentials.
                                DbQueue.RefreshCredentials(new AzureCredentials(QueueInfo.Account, QueueInfo.Token));
                                if (DbChunkQueue != null && ChunkQueueInfo != null)
                                {
                                    DbChunkQueue.RefreshCredentials(new AzureCredentials(ChunkQueueInfo.Account, ChunkQueueInfo.Token));
                                    DbChunkTable.RefreshCredentials(new AzureCredentials(ChunkTableInfo.Account, ChunkTableInfo.Token));
                                }
                                if (DbGnChunkQueue != null && GnChunkQueueInfo != null)
                                {
                                    DbGnChunkQueue.RefreshCredentials(new AzureCredentials(GnChunkQueueInfo.Account, GnChunkQueueInfo.Token));
                                    DbGnLockTable.RefreshCredentials(new AzureCredentials(GnLockTableInfo.Account, GnLockTableInfo.Token));
                                }
                            }
                            UpdateMedianRuntimes(rsp.RuntimeMs);
                            // Math.Max keeps the counters from going below zero if they changed
                            // between sending and applying.
                            _glonetSec = Math.Max(0.0, _glonetSec - glonetSec);
                            _glonetIterations = Math.Max(0, _glonetIterations - glonetIterations);
                        }
                        // Saves on every successful ping, which persists the runtimes just merged
                        // from the server.
                        SaveUserSettings(appBasePath, true);
                        if (tokenSource.IsCancellationRequested)
                        {
                            return;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A failed ping is retried up to three times, three seconds apart. The
                        // fourth failure logs the error, sets the exit message when a ticket id
                        // comes back, and cancels the token to stop the worker.
                        if (++retryRequests <= 3)
                        {
                            await Task.Delay(3000);
                        }
                        else
                        {
                            // Retries failed - shut down worker
                            var ticketId = await Logger.LogExceptionAsync(ex);
                            if (ticketId != null)
                            {
                                Program.ExitError = $"There was an error connecting to the server. Ticket number: {ticketId}";
                            }
                            tokenSource.Cancel();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns quietly when the client is not connected or has no ClientId. Request errors are
        /// swallowed, and _isConnected is cleared only when the server confirms the delete.
        /// </summary>
        public async Task DisconnectAsync()
        {
            lock (QueueLock)
            {
                if (!_isConnected)
                {
                    return;
                }
            }
            if (string.IsNullOrEmpty(UserOptions.Value.ClientId))
            {
                return;
            }
            try
            {
                var response = await HttpWeb.DeleteAsync(
                    $"api/wow/client/connect?{UserQuery()}&clienttoken={UserOptions.Value.ClientId}");
                if (response.IsSuccessStatusCode)
                {
                    lock (QueueLock)
                    {
                        _isConnected = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every server call carries the configured username and token in its query string.
        /// </summary>
        private string UserQuery()
        {
            return $"username={UserOptions.Value.Username}&token={UserOptions.Value.Token}";
        }

        /// <summary>
        /// Unlike CheckConnectionAsync, this throws on an error status.
        /// </summary>
        public async Task ClearQueuesAsync()
        {
            var response = await HttpWeb.DeleteAsync(
                    $"api/wow/client/clearqueue?{UserQuery()}");
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Binds the configuration section named after the type, for example "WowSettings". Members
        /// absent from the section keep the defaults from new T().
        /// </summary>
        private static IOptions<T> ReadSettings<T>(IConfigurationRoot config) where T : class, new()
        {
            var configSection = config.GetSection(typeof(T).Name);
            T obj = new T();
            ConfigurationBinder.Bind(configSection, obj);
            return new ClientOptions<T>(obj);
        }

        #region IDisposable Support
        private bool _disposed;
        ~ClientServices()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed HttpClient is released, and only on explicit Dispose. The finalizer
        /// path just marks the object disposed, and later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!_disposed)
            {
                if (disposeManagedResources)
                {
                    if (HttpWeb != null)
                    {
                        HttpWeb.Dispose();
                    }
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
