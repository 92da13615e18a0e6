using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;
using fenvelin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmetra.Tests
{
  // These tests change the stand-in for everyone for a moment (a forced server error, the simulator version), so nothing else
  // runs meanwhile.
  [CollectionDefinition("Worker", DisableParallelization = true)]
  public class WorkerCollection
  {
  }

  // The worker (`garmetra worker N`) as Program.Initialize builds it from settings.json and as Worker joins its parts, against
  // the web stand-in and Azurite (tests/run.sh starts both). The console parts (prompts, menu) are tried by hand.
  [Collection("Worker")]
  public class WorkerTests
  {
    private const string User = "workertest";

    [Fact]
    public void WorkerSettingsLiveOneFolderAboveTheProgram()
    {
      // The version folder ends with a separator, as the program's base path does.
      var app = Path.Combine(Path.GetTempPath(), "client", "version1165") + Path.DirectorySeparatorChar;

      // With true the settings file sits in the parent of the version folder, one level above the
      // program; with false it sits inside the version folder.
      Assert.Equal(Path.Combine(Path.GetTempPath(), "client", "settings.json"), ClientUserSettings.SettingsPath(app, true));
      Assert.Equal(Path.Combine(app, "settings.json"), ClientUserSettings.SettingsPath(app, false));
    }

    [Fact]
    public void StartDropsBadRuntimeDigestsAndKeepsTheRestOfTheSettings()
    {
      using var app = new AppFolder();
      var good = new QDigest(100d);
      good.AddValue(40);
      // One runtime digest has compression factor zero and the other is a real digest with one
      // value, so Start has to tell a bad entry from a good one.
      app.WriteSettings(new JObject
      {
        ["Username"] = "someone",
        ["ClientRuntimeMs"] = new JObject { ["MageFire_Bad"] = new JObject { ["CompressionFactor"] = 0 }, ["MageFire_Good"] = JObject.FromObject(good) }
      });

      var services = Start(app);

      // Start rewrites settings.json: the bad digest is gone from the file and from the bound
      // options, while the username and the host written by WriteSettings survive.
      var saved = JObject.Parse(File.ReadAllText(app.Settings));
      Assert.Equal(new[] { "MageFire_Good" }, ((JObject)saved["ClientUserSettings"]["ClientRuntimeMs"]).Properties().Select(x => x.Name));
      Assert.Equal("localhost", (string)saved["WowSettings"]["SimWebHost"]);
      Assert.Equal("someone", services.UserOptions.Value.Username);
      Assert.Equal(new[] { "MageFire_Good" }, services.UserOptions.Value.ClientRuntimeMs.Keys);
    }

    [Fact]
    public void StartDeletesAnUnreadableSettingsFile()
    {
      using var app = new AppFolder();
      // The JSON is cut off mid-object, so it cannot be parsed at all.
      File.WriteAllText(app.Settings, "{ \"ClientUserSettings\": { \"RunMode\": ");

      var services = Start(app);

      // The unreadable file is deleted rather than kept, and the options fall back to their
      // defaults, with RunMode None.
      Assert.False(File.Exists(app.Settings));
      Assert.Equal(RunModes.None, services.UserOptions.Value.RunMode);
    }

    // A good sign-in saves the token; the next start signs in with it and asks nothing.
    [Fact]
    public async Task ASavedTokenSignsInAgainOnTheNextStart()
    {
      using var app = new AppFolder();
      app.WriteSettings(new JObject { ["Username"] = "WorkerTest", ["Token"] = await StandIn.SignInAsync(User) });

      Assert.True(SignInShown(Start(app), app).Item1);
      // A fresh Start reads the settings the first sign-in saved, so this second sign-in works
      // only if the token was written back.
      var next = Start(app);
      Assert.True(SignInShown(next, app).Item1);

      Assert.Equal(User, next.UserOptions.Value.Username);
      Assert.Equal(User, (string)JObject.Parse(File.ReadAllText(app.Settings))["ClientUserSettings"]["Username"]);
    }

    [Fact]
    public async Task ALockedOutUserIsToldSoAndKeepsTheSavedToken()
    {
      using var app = new AppFolder();
      var token = await StandIn.SignInAsync(User);
      app.WriteSettings(new JObject { ["Username"] = User, ["Token"] = token });
      try
      {
        for (var i = 0; i < 5; i++)
        {
          await StandIn.Web.PostAsync("account/loginclient", StandIn.Json(new JObject { ["Username"] = User, ["Password"] = "wrong" }));
        }

        var (signedIn, shown) = SignInShown(Start(app), app);

        Assert.False(signedIn);
        Assert.Contains("You have entered the wrong username/password too many times.", shown);
        // The lockout does not clear the saved token from settings.json.
        Assert.Equal(token, (string)JObject.Parse(File.ReadAllText(app.Settings))["ClientUserSettings"]["Token"]);
      }
      finally
      {
        // Unlocking in finally frees the shared account for the later tests even when an assertion
        // above fails.
        await StandIn.Web.PostAsync($"standin/users/{User}/unlock", null);
      }
    }

    [Fact]
    public async Task AServerErrorOnSignInIsShownAndEndsTheSignIn()
    {
      using var app = new AppFolder();
      app.WriteSettings(new JObject { ["Username"] = User, ["Token"] = await StandIn.SignInAsync(User) });
      await StandIn.Web.PostAsync("standin/fail?path=account/loginclient&count=1", null);

      var (signedIn, shown) = SignInShown(Start(app), app);

      Assert.False(signedIn);
      Assert.Contains("There was an unexpected error on the server.", shown);
    }

    [Fact]
    public void ThreadCountsFollowTheModeWithinOneAndTheCores()
    {
      using var app = new AppFolder();
      var services = Start(app);
      var wow = services.WowOptions.Value;
      var cores = Environment.ProcessorCount;

      // On an 8-core machine this yields Background 1, Normal 4, Max 7, and Custom 13 clamped to
      // 8. Custom 0 is raised to 1. On one core, Normal and Max also give 1 through Math.Max.
      services.SetThreadCount(false, RunModes.Background, 0);
      Assert.Equal(1, wow.SimulationThreads);
      services.SetThreadCount(false, RunModes.Normal, 0);
      Assert.Equal(Math.Max(1, cores / 2), wow.SimulationThreads);
      services.SetThreadCount(false, RunModes.Max, 0);
      Assert.Equal(Math.Max(1, cores - 1), wow.SimulationThreads);
      services.SetThreadCount(false, RunModes.Custom, cores + 5);
      Assert.Equal(cores, wow.SimulationThreads);
      services.SetThreadCount(false, RunModes.Custom, 0);
      Assert.Equal(1, wow.SimulationThreads);
      // With true only the global-network thread count changes; SimulationThreads keeps the 1 set
      // by the call before.
      services.SetThreadCount(true, RunModes.Max, 0);
      Assert.Equal(Math.Max(1, cores - 1), wow.GnSimulationThreads);
      Assert.Equal(1, wow.SimulationThreads);
    }

    // The performance mode chosen (here Custom with every core) is saved, and the next start runs with it.
    [Fact]
    public void TheChosenModeIsSavedAndSetsTheThreadsOnTheNextStart()
    {
      using var app = new AppFolder();
      // An empty user section, so the mode and thread count checked next can only come from the
      // save below.
      app.WriteSettings(new JObject());
      var services = Start(app);
      services.UserOptions.Value.RunMode = RunModes.Custom;
      services.UserOptions.Value.Threads = Environment.ProcessorCount;
      // Saved from the live options, then read back by a fresh Start; the host assertion shows the
      // save keeps the WowSettings part too.
      services.SaveUserSettings(app.Path, true);

      var next = Start(app);

      Assert.Equal(RunModes.Custom, next.UserOptions.Value.RunMode);
      Assert.Equal(Environment.ProcessorCount, next.WowOptions.Value.SimulationThreads);
      Assert.Equal("localhost", next.WowOptions.Value.SimWebHost);
    }

    [Fact]
    public async Task ASecondClientOfAFreeUserIsRefusedUntilTheFirstDisconnects()
    {
      using var app = new AppFolder();
      using var other = new AppFolder();
      var first = await ConnectAsync(app);
      try
      {
        Assert.NotNull(first.UserOptions.Value.ClientId);
        // Connecting hands out the user's queue, and its name becomes the CPU simulation queue the
        // worker reads.
        Assert.Equal(first.QueueInfo.Name, first.WowOptions.Value.CpuSimQueueName);
        Assert.Equal(first.UserOptions.Value.ClientId,
          (string)JObject.Parse(File.ReadAllText(app.Settings))["ClientUserSettings"]["ClientId"]);
        // The second folder reuses the first client's token, so the refusal below can only come
        // from the one-client rule and not from a failed sign-in.
        other.WriteSettings(new JObject { ["Username"] = User, ["Token"] = first.UserOptions.Value.Token });
        var second = Start(other);

        // Refused while the first client is connected and accepted once it has disconnected.
        Assert.False(await second.ConnectAsync(other.Path));
        await first.DisconnectAsync();
        Assert.True(await second.ConnectAsync(other.Path));
        await second.DisconnectAsync();
      }
      finally
      {
        // Runs even when an assertion fails, so the account is never left connected for the tests
        // that follow.
        await first.DisconnectAsync();
      }
    }

    // Queued through the stand-in as the web site queues it, taken by the worker, run on the engine and posted completed.
    [Fact]
    public async Task AQueuedSimulationRunsAndIsPostedCompleted()
    {
      using var app = new AppFolder();
      // With initialize, the queues are emptied and iterations are capped at 200, so the first job
      // Run takes is the one queued here and it ends quickly.
      var services = await ConnectAsync(app, true);
      try
      {
        var id = await StandIn.QueueAsync($"queue/{User}", StandIn.SampleReport());

        var (report, runMs) = await RunUntilFinishedAsync(services);

        Assert.Equal(id, report.Id);
        Assert.Equal(SimRunStatuses.Completed, report.Status);
        Assert.True(report.Result.Dps > 0 && runMs > 0);
        var posted = JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{id}"));
        Assert.Equal("Completed", (string)posted["Status"]);
        Assert.Equal(report.Result.Dps, (double)posted["Result"]["Dps"]);
        Assert.Equal(report.Result.Iterations, (int)posted["Result"]["Iterations"]);
      }
      finally
      {
        await services.DisconnectAsync();
      }
    }

    [Fact]
    public async Task AFailingSimulationIsPostedAsFailedWithItsError()
    {
      using var app = new AppFolder();
      var services = await ConnectAsync(app, true);
      try
      {
        var bad = StandIn.SampleReport();
        // A boss name the data set does not have makes the engine refuse the setup and report the
        // error.
        bad["RunSetup"]["Setup"]["Parameters"]["Boss"] = "NoSuchBoss";
        var id = await StandIn.QueueAsync($"queue/{User}", bad);

        var (report, _) = await RunUntilFinishedAsync(services);

        Assert.Equal(SimRunStatuses.Error, report.Status);
        var posted = JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{id}"));
        Assert.Equal("Error", (string)posted["Status"]);
        // The engine's message reaches the web service as it was written.
        Assert.Equal("The referenced boss 'NoSuchBoss' could not be found.", (string)posted["ErrorMessage"]);
      }
      finally
      {
        await services.DisconnectAsync();
      }
    }

    // Menu "Clear Queue": everything queued for the user is gone.
    [Fact]
    public async Task ClearQueueEmptiesTheUsersQueue()
    {
      using var app = new AppFolder();
      var services = await ConnectAsync(app, true);
      try
      {
        await StandIn.QueueAsync($"queue/{User}", StandIn.SampleReport());
        await StandIn.QueueAsync($"queue/{User}", StandIn.SampleReport());
        var queue = services.WowOptions.Value.CpuSimQueueName;
        // Peeking leaves the messages in place, so the same queue can be checked again after
        // clearing.
        Assert.NotNull(await services.DbQueue.PeekMessageAsync<SimBatchQueueMessage>(queue, CancellationToken.None));

        await services.ClearQueuesAsync();

        Assert.Null(await services.DbQueue.PeekMessageAsync<SimBatchQueueMessage>(queue, CancellationToken.None));
      }
      finally
      {
        await services.DisconnectAsync();
      }
    }

    // An error is appended to logs/errors.json and posted to logerror under one id, the ticket number a lost connection shows.
    [Fact]
    public async Task AnErrorIsLoggedAndPostedUnderItsTicketNumber()
    {
      using var app = new AppFolder();
      app.WriteSettings(new JObject());
      var services = Start(app);
      var logs = Path.Combine(app.Path, "logs");
      // Removing any earlier file leaves this test's entry as the only one.
      File.Delete(Path.Combine(logs, "errors.json"));

      var ticket = await new ClientErrorLogger(services.HttpWeb, logs).LogExceptionAsync(
        new AggregateException(new InvalidOperationException("outer", new TimeoutException("inner"))));

      // The log holds entries separated by commas and newlines, not a JSON array, so the trailing
      // separators are trimmed and the text is wrapped in brackets before parsing.
      var logged = JArray.Parse("[" + File.ReadAllText(Path.Combine(logs, "errors.json")).TrimEnd('\r', '\n', ',') + "]");
      var entry = Assert.Single(logged);
      Assert.Equal(ticket, (string)entry["Id"]);
      // The AggregateException itself adds nothing; its inner exceptions are joined with a line
      // break and a space, outer first.
      Assert.Equal("outer\r\n inner", (string)entry["Message"]);
      var posted = JArray.Parse(await StandIn.Web.GetStringAsync("standin/errors")).Single(x => (string)x["Id"] == ticket);
      Assert.Equal("outer\r\n inner", (string)posted["Message"]);
    }

    // A job for a newer simulator that the web service now serves ends the worker for an update (exit code 1).
    [Fact]
    public async Task AJobForANewerSimulatorEndsTheWorkerForAnUpdate()
    {
      using var app = new AppFolder();
      var services = await ConnectAsync(app, true);
      var version = services.WowOptions.Value.SimVersion;
      try
      {
        await StandIn.Web.PostAsync($"standin/version/{version + 1}", null);
        await StandIn.QueueAsync($"queue/{User}?simVersion={version + 1}", StandIn.SampleReport());
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Run runs on the thread pool so the exception surfaces through the task; the 30-second
        // token stops the worker if no exception comes.
        var error = await Assert.ThrowsAsync<SimUpgradeException>(() => Task.Run(() => services.Worker.Run((r, ms) => { }, _ => { }, _ => { },
          services.ChunkQueueInfo.Name, services.ChunkTableInfo.Name, app.Path, cts.Token)));

        Assert.Equal(version + 1, error.Version);
      }
      finally
      {
        // Restoring the version and clearing the job that was never run keeps both from reaching
        // later tests.
        await StandIn.Web.PostAsync($"standin/version/{version}", null);
        await services.ClearQueuesAsync();
        await services.DisconnectAsync();
      }
    }

    // A job for an older simulator can never run: its report is failed and the worker goes on.
    [Fact]
    public async Task AJobForAnOlderSimulatorIsFailedAndSkipped()
    {
      using var app = new AppFolder();
      var services = await ConnectAsync(app, true);
      try
      {
        // One version below the worker's own, which it cannot load.
        var id = await StandIn.QueueAsync($"queue/{User}?simVersion={services.WowOptions.Value.SimVersion - 1}", StandIn.SampleReport());
        using var cts = new CancellationTokenSource();
        var finished = false;
        var run = Task.Run(() => services.Worker.Run((r, ms) => finished = true, _ => { }, _ => { },
          services.ChunkQueueInfo.Name, services.ChunkTableInfo.Name, app.Path, cts.Token));

        JObject posted = null;
        // Polls every 200 ms, at most 150 times (30 s), until the report shows Error.
        for (var i = 0; i < 150 && (string)posted?["Status"] != "Error"; i++)
        {
          await Task.Delay(200);
          posted = JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{id}"));
        }
        cts.Cancel();
        // Cancelling must end Run within 15 s, which shows the worker kept going after failing the
        // job.
        await run.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal("Error", (string)posted["Status"]);
        Assert.Equal("Loading", (string)posted["ErrorType"]);
        // The completion callback never ran, so the job was failed before any simulation.
        Assert.False(finished);
      }
      finally
      {
        await services.DisconnectAsync();
      }
    }

    // The mechanics of a version are fetched once; the next payload takes them from the cache.
    [Fact]
    public async Task MechanicsComeFromTheCacheOnTheNextPayload()
    {
      using var app = new AppFolder();
      app.WriteSettings(new JObject { ["Username"] = User, ["Token"] = await StandIn.SignInAsync(User) });
      var services = Start(app);
      // Only the web client and options are given; the three null dependencies are not needed to
      // build a payload here.
      var provider = new ClientSimDataProvider(services.WowOptions, services.UserOptions, services.HttpWeb, null, null, null);
      var runSetup = JsonUtility.DeserializeObject<SimReport>(StandIn.SampleReport().ToString()).RunSetup;

      var first = await provider.CreatePayloadAsync(runSetup);
      var next = await provider.CreatePayloadAsync(runSetup);

      Assert.NotNull(first.Mechanics["sample"]);
      // Both payloads hold the same object, not only equal data, which shows the second came from
      // the cache without a second fetch.
      Assert.Same(first.Mechanics["sample"], next.Mechanics["sample"]);
    }

    // Program.Initialize as the worker runs it in app.Path: reads and cleans settings.json and builds the services.
    private static ClientServices Start(AppFolder app)
    {
      const BindingFlags statics = BindingFlags.NonPublic | BindingFlags.Static;
      // Program keeps its base path and services in private statics, so each Start overwrites what
      // the previous one left.
      typeof(Program).GetField("_appBasePath", statics).SetValue(null, app.Path);
      // Initialize with true, as the worker runs it, reads and cleans settings.json and builds the
      // services.
      typeof(Program).GetMethod("Initialize", statics).Invoke(null, new object[] { true });
      return (ClientServices)typeof(Program).GetField("_services", statics).GetValue(null);
    }

    // Signs in with the saved token and returns what the sign-in wrote to the console.
    private static (bool, string) SignInShown(ClientServices services, AppFolder app)
    {
      var console = Console.Out;
      var shown = new StringWriter();
      // The console is captured only for the sign-in and restored in finally, even when
      // Authenticate throws.
      Console.SetOut(shown);
      try
      {
        return (new Authenticator(services, app.Path).Authenticate(), shown.ToString());
      }
      finally
      {
        Console.SetOut(console);
        // Clearing the flag after each sign-in keeps every test starting with it false.
        Program.ExitOnKeyPress = false;
      }
    }

    // Signs in, connects and (with initialize) builds the storage, engine and simulation worker, as Worker.Start does.
    private static async Task<ClientServices> ConnectAsync(AppFolder app, bool initialize = false)
    {
      app.WriteSettings(new JObject { ["Username"] = User, ["Token"] = await StandIn.SignInAsync(User) });
      var services = Start(app);
      Assert.True(await services.ConnectAsync(app.Path));
      if (initialize)
      {
        await services.InitializeAsync();
        // 200 iterations keep a sample run short, and clearing the queues removes jobs left by
        // earlier runs.
        services.WowOptions.Value.SimulationMaxIterations = 200;
        await services.ClearQueuesAsync();
      }
      return services;
    }

    private static async Task<(SimReport, long)> RunUntilFinishedAsync(ClientServices services)
    {
      // Continuations run asynchronously, so the awaiting test does not resume on the worker's
      // thread inside its callback.
      var finished = new TaskCompletionSource<(SimReport, long)>(TaskCreationOptions.RunContinuationsAsynchronously);
      using var cts = new CancellationTokenSource();
      var run = Task.Run(() => services.Worker.Run((report, ms) => finished.TrySetResult((report, ms)), _ => { }, _ => { },
        services.ChunkQueueInfo.Name, services.ChunkTableInfo.Name, Path.GetTempPath(), cts.Token));
      try
      {
        // The first finished report is returned; the test fails if none arrives within 60 s.
        return await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
      }
      finally
      {
        // Menu "Exit": the worker stops once cancelled.
        cts.Cancel();
        // The 15-second limit turns a worker that ignores cancellation into a failed test instead
        // of a hang.
        await run.WaitAsync(TimeSpan.FromSeconds(15));
      }
    }

    // A client folder: the program in version1165/ (Path, with the trailing separator the program's base path has) and
    // settings.json above it.
    private sealed class AppFolder : IDisposable
    {
      /// <summary>
      /// Each folder gets a unique temporary root, so tests do not share settings files.
      /// </summary>
      private readonly string _root = Directory.CreateTempSubdirectory("garmetra-worker").FullName;

      /// <summary>
      /// A property, recomputed on each use, so it always matches _root.
      /// </summary>
      public string Path => System.IO.Path.Combine(_root, "version1165") + System.IO.Path.DirectorySeparatorChar;

      public string Settings => System.IO.Path.Combine(_root, "settings.json");

      public AppFolder()
      {
        Directory.CreateDirectory(Path);
      }

      // settings.json with these user settings and the stand-in's hosts.
      public void WriteSettings(JObject user)
      {
        File.WriteAllText(Settings, new JObject
        {
          ["ClientUserSettings"] = user,
          ["WowSettings"] = new JObject { ["SimWebHost"] = "localhost", ["SimNotifierHost"] = "localhost" }
        }.ToString());
      }

      /// <summary>
      /// Deletes the whole tree, settings and any logs, when the test ends.
      /// </summary>
      public void Dispose() => Directory.Delete(_root, true);
    }
  }

  // The keep-alive pings every 45 seconds, so this test waits that long; it runs beside the others, with a user of its own.
  public class WorkerKeepAliveTests
  {
    [Fact]
    public async Task KeepAlivePingsWithTheRuntimesAndRefreshesCredentialsNearExpiry()
    {
      var root = Directory.CreateTempSubdirectory("garmetra-keepalive").FullName;
      var app = Path.Combine(root, "version1165") + Path.DirectorySeparatorChar;
      Directory.CreateDirectory(app);
      // Services are built directly from settings here, not through Program, so this test touches
      // none of Program's statics.
      var services = await StandIn.ServicesAsync("keepalive", app);
      using var cts = new CancellationTokenSource();
      Assert.True(await services.ConnectAsync(app));
      try
      {
        await services.InitializeAsync();
        // One recorded run of one spec against one target; the ping below must carry it as a
        // digest of size 1.
        services.RecordClientRuntime(5000, 1000, SubSpecs.MageFire, "SampleDummy", false);
        var expiring = services.QueueInfo;
        // The credentials now expire within an hour, close enough that keep-alive should fetch new
        // ones.
        expiring.Expiration = DateTime.UtcNow.AddHours(1);

        services.KeepAlive(app, cts);
        // Waits up to 60 s (600 × 100 ms), longer than one 45-second ping, until QueueInfo is
        // replaced by a new object.
        for (var i = 0; i < 600 && services.QueueInfo == expiring; i++)
        {
          await Task.Delay(100);
        }

        // The new credentials run for more than four hours, and the queue they point at is empty.
        Assert.True(services.QueueInfo.Expiration > DateTime.UtcNow.AddHours(4));
        Assert.Null(await services.DbQueue.PeekMessageAsync<SimBatchQueueMessage>(services.QueueInfo.Name, CancellationToken.None));
        var ping = JObject.Parse(await StandIn.Web.GetStringAsync("standin/connections"))["keepalive"]["LastPing"];
        Assert.Equal(services.UserOptions.Value.ClientId, (string)ping["ClientId"]);
        // The runtime is keyed by spec and target name.
        Assert.Equal(1, (int)ping["ClientRuntimeSec"]["MageFire_SampleDummy"]["Size"]);
      }
      finally
      {
        // Cancelling stops the keep-alive loop before the client disconnects and the folder is
        // removed.
        cts.Cancel();
        await services.DisconnectAsync();
        Directory.Delete(root, true);
      }
    }
  }
}
