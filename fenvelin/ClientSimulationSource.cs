using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Azure;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace fenvelin {

	/// <summary>
	/// Job source for a worker: polls the CPU sim queue, falls back to chunk queues, and switches
	/// to global network listening during scheduled hours.
	/// </summary>
	public class ClientSimulationSource : ISimulationSource {

		private readonly ClientServices _client;
		private readonly IWowSimQueueDatabase _db;
		private readonly IWowSimChunkQueueDatabase _chunkDb;
		private readonly IWowSimChunkTableDatabase _chunkTableDb;
		private readonly IWowSimChunkQueueDatabase _gnChunkDb;
		private readonly IWowSimChunkTableDatabase _gnLockTableDb;
		private Task _gloNetListener;

		public ClientSimulationSource(ClientServices client, IWowSimQueueDatabase db, IWowSimChunkQueueDatabase chunkDb, IWowSimChunkTableDatabase chunkTableDb,
			IWowSimChunkQueueDatabase gnChunkDb, IWowSimChunkTableDatabase gnLockTableDb) {
			_client = client;
			_db = db;
			_chunkDb = chunkDb;
			_chunkTableDb = chunkTableDb;
			_gnChunkDb = gnChunkDb;
			_gnLockTableDb = gnLockTableDb;
		}

		public Task AddAsync(SimReport report) {
			throw new NotImplementedException();
		}

		public Task<bool> AddAsync(Guid userId, string username, string reportId) {
			throw new NotImplementedException();
		}

		public void Listen(Func<int, string, Dictionary<string, int>, CancellationToken, Task> action,
			Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller) {
			ListenAsync(action, chunkAction, status, canceller).Wait();
		}


		public async Task ListenAsync(Func<int, string, Dictionary<string, int>, CancellationToken, Task> action,
			Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller) {

			CancellationTokenSource cTokenSource = null;
			CancellationTokenSource netTokenSource = null;

			var interval = 250;


			while (!canceller.IsCancellationRequested) {
				if (interval < 5000) {
					// Backoff grows by 1.5x per pass from 250ms (375, 562, 843...) and stops
					// growing once it reaches 5000, so it settles between 5000 and 6000ms.
					interval = Math.Min(6000, (int)(interval * 1.5));
				}

				//lock the client for api userOptions access
				lock (_client.QueueLock) {
					// When the global network is on and inside its hours, one GloNetListenAsync runs its
					// chunks in the background while this loop goes on polling the user's own queue:
					// an own sim found here stops a running global network chunk (QueueBusy).
					if ((_client.UserOptions.Value.GlobalNetworkRunMode != RunModes.None) &&
						(IsInGloNetActiveHours(_client.UserOptions.Value.GlobalNetworkSchedule)) && (_gloNetListener == null || _gloNetListener.IsCompleted)) {
						_gloNetListener = GloNetListenAsync(chunkAction, status, canceller);
					}
				}

				try {
					// set up a token to cancel our listen on a call to server but only after we've done a first check
					cTokenSource = new CancellationTokenSource(interval);

					// The interval-based token bounds this peek, so a slow server call gives up
					// after the current backoff.
					var task = _db.PeekMessageAsync<SimBatchQueueMessage>(_client.WowOptions.Value.CpuSimQueueName, cTokenSource.Token);

					// run the task in the background and check in on it periodically loooking for cancellation
					while (!task.IsCompleted && !canceller.IsCancellationRequested) {
						if (cTokenSource.IsCancellationRequested) {
							break;
						}
						await Task.Delay(25, canceller);
					}

					// returns null if the check was cancelled
					var message = task.Result;

					if (canceller.IsCancellationRequested) {
						break;
					}

					//look for global connect chunks if we have no other work to do
					if (message == null) {

						// Global network chunks are tried before regular chunks whenever the CPU
						// queue is empty, here only while no global network listener takes them.
						if ((_gloNetListener == null || _gloNetListener.IsCompleted) && await CheckForGnChunkAsync(chunkAction, status, canceller, false)) {
							continue;
						}
					}

					if (message == null && !await CheckForChunkAsync(_client.WowOptions.Value.ChunkQueueName, _client.WowOptions.Value.ChunkTableName, chunkAction,
						status, canceller, netTokenSource, null)) {
						status(string.Format("Ready to simulate, go to http://{0}/wow/simulator/run to submit a simulation...",
							_client.WowOptions.Value.SimWebHost));
						try {
							await Task.Delay(interval, canceller);
						} catch (Exception ex) when (ex.IsOfTypes(typeof(OperationCanceledException), typeof(TaskCanceledException))) {
							// don't care
						}
						continue;
					}

					if (canceller.IsCancellationRequested) {
						break;
					}

					// no work to do, so loop around again
					if (message == null) {
						continue;
					}

					// ensure we're only running one sim at a time per worker
					if (_client.Sim != null && _client.Sim.Running) {
						// Another sim already holds this worker, so the listen loop ends instead
						// of starting a second one.
						break;
					}

					// we have a message, so now we can take as long as we want to run
					cTokenSource = new CancellationTokenSource();

					// if we don't have the current version of the simulator, then we need to upgrade quickly
					// don't try to do one at a time since we probably have an unnecessarily downlevel version being brought in
					if (!await CheckVersionAsync(int.Parse(message.Arguments["ApiVersion"]), message.ReportId)) {
						continue;
					}

					// whenever we take queue time, make sure to say that queue is locked
					lock (_client.QueueLock) {
						// mark our queue as busy working once we've done our checks for upgrade and gotten a valid sim
						_client.QueueBusy = true;

						// we have messages to deal with, so go work, but verify that worker threads aren't busy then
						if (_client.WorkerRunning) {

							// Drops QueueBusy and pokes the worker queue each second so a running
							// worker can notice and yield, then reclaims the flag.
							while (_client.WorkerRunning) {
								_client.QueueBusy = false;
								_client.PokeWorkerQueue = true;
								Thread.Sleep(1000);
								_client.QueueBusy = true;

								// evil - but we need to grab race conditions apparently
								if (canceller.IsCancellationRequested) {
									break;
								}
							}
						}

						// set up a token source for the sim and pass off to the handler
						var simTokenSource = new CancellationTokenSource();
						var arguments = message.Arguments;
						// The message is emptied after its arguments are taken, so nothing later
						// reads the original arguments or report id from it.
						message.Arguments = new Dictionary<string, string>();
						message.ReportId = string.Empty;

						// and horray! we're off to the game, send them messages, run sim, send messages, repeat
						_ = action(int.Parse(arguments["TargetError2"]), message.Id, _client.UserOptions.Value.GetRuntimeMs(), simTokenSource.Token);

						// check for updates until we're done
						while (_client.Sim != null && _client.Sim.Running) {

							// check for cancellation on our loop
							if (canceller.IsCancellationRequested) {
								simTokenSource.Cancel();
								break;
							}

							// check to run the update routine
							var sim = _client.Sim;
							if (sim != null && _client.UpdateReference != null) {
								_client.UpdateReference(sim, message.Priority);
							}

							Thread.Sleep(30);
						}
					}

					// done so we no longer care about telling folks we're busy
					_client.QueueBusy = false;

				} catch (Exception ex) when (ex.IsOfTypes(typeof(OperationCanceledException), typeof(TaskCanceledException))) {
					// don't care
				}
			}
		}

		/// <summary>
		/// Returns true when a chunk was executed, false when the queue was empty or the loop was
		/// cancelled. With a glonet source and task, a chunk matching that token may cancel the
		/// glonet task and run a received chunk instead.
		/// </summary>
		private async Task<bool> CheckForChunkAsync(string chunkQueueName, string chunkTableName, Func<SimBatchQueueMessage,
			Dictionary<string, int>, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller,
				CancellationTokenSource gloNetTokenSource, Task gloNetTask) {

			CancellationTokenSource cTokenSource=null;
			CancellationTokenSource localGloNetTokenSource=null;
			Task localGloNetTask=null;

			// global network names are served by the global network stores
			var isGloNet = chunkQueueName == _client.WowOptions.Value.GlobalNetworkChunkQueueName;
			var chunkDb = isGloNet ? _gnChunkDb : _chunkDb;
			var lockTableDb = isGloNet ? _gnLockTableDb : _chunkTableDb;

			// return false for failure
			// return true if it worked

			// if we get cancelled inside this routine it's not good...
			// first check for chunks without a token - requires no checking
			while ((!canceller.IsCancellationRequested) && ((localGloNetTask == null) || (!localGloNetTask.IsCompleted))) {

				//stop making connect requests when we take too long
				//possibility exists that that we are being cancelled now
				try  {
					cTokenSource = new CancellationTokenSource(5000);

					//sleep gives the message time to spread through the network
					await Task.Delay(250, canceller);
					var message = await chunkDb.PeekTrMessageAsync(chunkQueueName, cTokenSource.Token);
					if (canceller.IsCancellationRequested) {
						break;
					}

					if (message == null) {
						return false;
					}


					// so create a local copy of our glonet tokenSource,
					// - if localGloNetTask.IsCompleted, then the remote may have grabbed a long run chunk already
					// - if glonet didin't clean up after its self, we cancel
					// - if glonet grabbed, but didn't complete, we let that glonet finish
					if (gloNetTokenSource != null && gloNetTask != null && message.ContentEquals(gloNetTokenSource.Token)) {
						localGloNetTokenSource = gloNetTokenSource;
						localGloNetTask = gloNetTask;
					}

					//evil - but we need to grab race conditions apparently
					if (canceller.IsCancellationRequested) {
						break;
					}

					cTokenSource?.Dispose();
					cTokenSource = null;
					await ChunkQueueHelpers.ExecuteChunkMessageAsync(lockTableDb, chunkDb, chunkQueueName, chunkTableName,
						TimeSpan.FromSeconds(25), message, _client.UserOptions.Value.Username, chunkAction, canceller);

					// keep trying to get overflow if we have some, once that's done we take more regular batches until
					// we run out of all globals, then connect again
					if (localGloNetTokenSource == null) {
						return true;
					}



					// Receives with a 60 second visibility timeout; a missing or different message
					// means the remote runner took over, so this exits without cancelling glonet.
					message = await chunkDb.ReceiveTrMessageAsync(chunkQueueName, TimeSpan.FromSeconds(60), canceller);
					if (canceller.IsCancellationRequested) {
						break;
					}

					// our remote runner found something better for us to do, bail...
					if (message == null || !message.ContentEquals(localGloNetTokenSource.Token)) {
						break;
					}

					// looks like we've got time to cancel glonet and run the chunk
					localGloNetTokenSource.Cancel();
					//poke it to jar it loose and let us get back to processing
					if (_client.UserOptions.Value.GlobalNetworkThreads == 0) {
						_client.PokeWorkerQueue = true;
					} else {
						_client.PokeGloQueue = true;
					}

					await Task.Delay(250);

					cTokenSource?.Dispose();
					cTokenSource = null;
					await ChunkQueueHelpers.ExecuteChunkMessageAsync(lockTableDb, chunkDb, chunkQueueName, chunkTableName,
						TimeSpan.FromSeconds(25), message, _client.UserOptions.Value.Username, chunkAction, canceller);

					return true;

				} catch (Exception ex) when (ex.IsOfTypes(typeof(OperationCanceledException), typeof(TaskCanceledException))) {
					// don't care
					break;
				} finally {
					//cleanup gn
					//we still have a chance for jar loose since we only cancel our gloNetToken after an exec
					//we can get stuck a chunk open and uncompleted ,which is not ideal and really should never happen, but is possible
					if ((localGloNetTokenSource != null) && (localGloNetTokenSource.IsCancellationRequested)) {
						while (true) {
							var task = await Task.WhenAny(localGloNetTask, Task.Delay(100));
							if (canceller.IsCancellationRequested) {
								cTokenSource?.Dispose();
								cTokenSource = null;
								cTokenSource = new CancellationTokenSource();
								cTokenSource.Token.Register(() => {
									if (!localGloNetTask.IsCompleted) {
										localGloNetTokenSource.Cancel();
									}
								});
							}

							if (task == localGloNetTask || canceller.IsCancellationRequested) {
								break;
							}


						}
					}
					// Cleared so the while condition does not watch an adopted task on the next
					// pass.
					localGloNetTask = null;

				}
			}

			cTokenSource?.Dispose();
			cTokenSource = null;
			return false;
		}

		/// <summary>
		/// Schedule holds flat start/end hour pairs from local midnight, e.g. [8, 17.5] is active
		/// 08:00 through 17:30. Null or empty means always active. An odd count throws on the
		/// missing end.
		/// </summary>
		internal bool IsInGloNetActiveHours(List<double> schedule) {
			if (schedule?.Count > 0) {
				var now = DateTime.Now;
				var midnight = now.Date;
				for (var i = 0; i < schedule.Count; i += 2) {
					var start = midnight.AddHours(schedule[i]);
					var end = midnight.AddHours(schedule[i + 1]);
					if (now >= start && now <= end) {
						return true;
					}
				}
				return false;
			}
			return true;
		}

		private async Task GloNetListenAsync(Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction,
			Action<string> status, CancellationToken canceller, bool remote = false) {

			// Polls every 10s under a debugger, otherwise every 30s.
			var checkTime = Debugger.IsAttached ? 10000 : 30000;

			//if our options go away, drop out of global network mode
			while (!canceller.IsCancellationRequested) {

				//check to exit global network mode
				bool work;
				lock (_client.QueueLock) {
					if (_client.UserOptions.Value.GlobalNetworkRunMode == RunModes.None || !IsInGloNetActiveHours(_client.UserOptions.Value.GlobalNetworkSchedule)) {
						break;
					}
				}

				work = await CheckForGnChunkAsync(chunkAction, status, canceller, remote);
				if (canceller.IsCancellationRequested) {
					break;
				}

				if (work) {
					continue;
				}

				status($"Ready to simulate, go to http://{_client.WowOptions.Value.SimWebHost}/wow/simulator/run to submit a simulation...");

				try {
					await Task.Delay(checkTime, canceller);
				} catch (Exception ex) when (ex.IsOfTypes(typeof(OperationCanceledException), typeof(TaskCanceledException))) {
					// don't care
					break;
				}

			}
		}

		/// <summary>
		/// Outside a remote runner, a nested listener (the remote runner) takes chunks of the same
		/// queue alongside this check, under its own token: a chunk this check finds to be the one
		/// the runner holds is taken over, cancelling the runner. The runner starts none of its own
		/// and is stopped when this check ends.
		/// </summary>
		private async Task<bool> CheckForGnChunkAsync(Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction,
			Action<string> status, CancellationToken canceller, bool remote) {
			//check if gn mode is on, if so,
			while (!canceller.IsCancellationRequested) {
				CancellationTokenSource tokenSource = null;
				CancellationTokenSource gloNetTokenSource = null;
				Task gloNetTask = null;
				bool work;

				//do our gloNetmodeCheck
				lock (_client.QueueLock) {

					if (_client.UserOptions.Value.GlobalNetworkRunMode == RunModes.None || !IsInGloNetActiveHours(_client.UserOptions.Value.GlobalNetworkSchedule)) {
						return false;
					}
				}

				//stop making connect requests when we take too long
				//possibility exists that that we are being cancelled now
				try {
					tokenSource?.Dispose();
					tokenSource = new CancellationTokenSource(5000);

					status("Hello Global Network");

					// we have a message, so now we can take as long as we want to run
					gloNetTokenSource = new CancellationTokenSource();

					// Starts a nested glonet listener under its own token, which
					// CheckForChunkAsync may cancel when it takes over a matching chunk.
					gloNetTask = remote ? null : GloNetListenAsync(chunkAction, status, gloNetTokenSource.Token, true);
					work = await CheckForChunkAsync(_client.WowOptions.Value.GlobalNetworkChunkQueueName, _client.WowOptions.Value.GlobalNetworkLockTableName,
						chunkAction, status, canceller, gloNetTokenSource, gloNetTask);

					//we didn't get work, so shutdown gloNet task,
					if (work == false && gloNetTask != null && !gloNetTask.IsCompleted) {
						var task = await Task.WhenAny(gloNetTask, Task.Delay(500));
						if (canceller.IsCancellationRequested || task == gloNetTask) {
							tokenSource?.Dispose();
							tokenSource = null;
							tokenSource = new CancellationTokenSource();
							tokenSource.Token.Register(() => {
								if (!gloNetTask.IsCompleted) {
									gloNetTokenSource.Cancel();
								}
							});
						}

						// spin through our sim poll delay
						while (_client.GlobalNetworkWorkerRunning) {
							Thread.Sleep(1000);

							//evil - but we need to grab race conditions apparently
							if (canceller.IsCancellationRequested) {
								break;
							}
						}
					}

					return work;
				} catch (Exception ex) when (ex.IsOfTypes(typeof(OperationCanceledException), typeof(TaskCanceledException))) {
					// don't care
					break;
				} finally {
					//cleanup gn: the nested listener is cancelled whenever this check ends, then waited for
					//we can get stuck a chunk open and uncompleted ,which is not ideal and really should never happen, but is possible
					if (gloNetTask != null) {
						gloNetTokenSource.Cancel();
						while (true) {
							var task = await Task.WhenAny(gloNetTask, Task.Delay(100));
							if (canceller.IsCancellationRequested) {
								tokenSource?.Dispose();
								tokenSource = null;
								tokenSource = new CancellationTokenSource();
								tokenSource.Token.Register(() => {
									if (!gloNetTask.IsCompleted) {
										gloNetTokenSource.Cancel();
									}
								});
							}

							if (task == gloNetTask || canceller.IsCancellationRequested) {
								break;
							}
						}
					}

					tokenSource?.Dispose();
					tokenSource = null;
				}
			}

			return false;
		}


		/// <summary>
		/// Returns true when versions match. If the server now reports the message's version,
		/// throws SimUpgradeException to force a restart; otherwise marks the report failed, best
		/// effort, and skips it.
		/// </summary>
		private async Task<bool> CheckVersionAsync(int simVersion, string reportId) {
			if (_client.WowOptions.Value.SimVersion != simVersion) {
				var newVersion = await GetSimulatorVersionAsync();
				if (_client.WowOptions.Value.SimVersion != newVersion && newVersion == simVersion) {
					// keep restarting until up to date
					throw new SimUpgradeException(newVersion);
				}

				// this one will never run correctly since the simulator version changed
				try {
					var report = await _client.Provider.GetReportAsync(reportId);
					report.SetErrorState(SimRunErrorTypes.Loading, null,
						"The simulator was updated before this simulation was able to run. Please try starting a new run.");
					await _client.Provider.UpdateReportAsync(report);
					try {
						await _client.Notifier.BroadcastCompleteAsync(report.Id);
					} catch {
						// didn't get broadcast to client, no big deal
					}
					Console.WriteLine($"{reportId} {report.Status}");
				} catch {
					// ignored - if this doesn't work it's really not the end of the world...
				}
				return false;
			}
			return true;
		}


		private async Task<int> GetSimulatorVersionAsync() {
			using (var http = new HttpClient()) {
				var url = $"http://{_client.WowOptions.Value.SimWebHost}/api/wow/sim/version2";
				var json = await http.GetStringAsync(url);
				// The endpoint body must be a bare integer or this throws.
				return int.Parse(json);
			}
		}
	}
}
