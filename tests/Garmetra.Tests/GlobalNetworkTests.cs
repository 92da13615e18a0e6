using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Data;
using fenvelin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmetra.Tests
{
  // Global Network mode: the schedule typed at menu item 5 and the hours it allows (Worker.ParseSchedule,
  // ClientSimulationSource.IsInGloNetActiveHours), and chunks of another user's report taken from the shared global-network queue
  // by the worker (SimWorker.Run) against the web stand-in and Azurite (tests/run.sh starts both).
  public class GlobalNetworkTests
  {
    private const string User = "glonet";
    private const string OtherUser = "tester2";

    [Fact]
    public void BlankScheduleIsAlwaysOn()
    {
      var schedule = Parse("  ");

      Assert.Empty(schedule);
      Assert.True(Source().IsInGloNetActiveHours(schedule));
      Assert.True(Source().IsInGloNetActiveHours(null));
    }

    [Fact]
    public void OvernightSpanIsSplitAtMidnight()
    {
      Assert.Equal(new List<double> { 0, 6, 22, 24 }, Parse("2200-0600"));
    }

    [Fact]
    public void OverlappingSpansAreMerged()
    {
      Assert.Equal(new List<double> { 0, 7, 10, 17.5, 22, 24 }, Parse("2200-0600, 10:00 - 17:30, 0500-0700"));
      // Spans inside an earlier, longer one are merged too, not only neighbours that overlap.
      Assert.Equal(new List<double> { 0, 10 }, Parse("0000-1000, 0200-0300, 0400-0500"));
    }

    [Fact]
    public void BadScheduleIsRefused()
    {
      foreach (var raw in new[] { "abc", "2200", "900-1700", "2500-0600", "1060-1100", "2410-0100", "0800-0900, x" })
      {
        Assert.Throws<FormatException>(() => Parse(raw));
      }
    }

    [Fact]
    public void ActiveOnlyInsideTheScheduledHours()
    {
      var now = DateTime.Now.TimeOfDay.TotalHours;
      var hour = Math.Floor(now);

      Assert.True(Source().IsInGloNetActiveHours(new List<double> { 3, 3.5, hour, hour + 1 }));
      Assert.False(Source().IsInGloNetActiveHours(now < 12 ? new List<double> { 12, 24 } : new List<double> { 0, 11 }));
    }

    // A chunk of another user's report is taken from the global-network queue, run on the engine and its result posted; that
    // report is left as it is.
    [Fact]
    public async Task GlobalNetworkChunkRunsAndItsResultIsPosted()
    {
      var reportId = await QueueGnChunkAsync("setups=2");
      await using var worker = await StartWorkerAsync();

      var posted = await WaitForChunkPostAsync(worker.ClientId, "POST");

      Assert.Equal("text/plain", (string)posted["ContentType"]);
      Assert.Equal("gzip", (string)posted["ContentEncoding"]);
      var body = Convert.FromBase64String((string)posted["Body"]);
      Assert.True(body.Length > 20 && body[0] == 0x1f && body[1] == 0x8b);
      Assert.Contains(worker.Status(), x => x.IsGlobalNetwork && x.ReportId == reportId && x.Iterations > 0);
      Assert.Equal("Started", (string)JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{reportId}"))["Status"]);
    }

    // The engine refuses the chunk (no ally item level), and the error goes to the web service on the same path.
    [Fact]
    public async Task GlobalNetworkChunkErrorIsPosted()
    {
      await QueueGnChunkAsync("setups=2&allyItemLevel=0");
      await using var worker = await StartWorkerAsync();

      await WaitForChunkPostAsync(worker.ClientId, "DELETE");
    }

    // A simulation of the user's own, queued while a long global-network chunk runs, stops that chunk and runs.
    [Fact]
    public async Task OwnSimulationStopsARunningGlobalNetworkChunk()
    {
      const int setups = 4000;
      await QueueGnChunkAsync($"setups={setups}");
      await using var worker = await StartWorkerAsync();
      await WaitAsync(() => Task.FromResult(worker.Status().Any(x => x.IsGlobalNetwork && x.Count > 0)));

      var queued = await StandIn.QueueAsync($"queue/{User}", StandIn.SampleReport());
      await WaitAsync(async () => (string)JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{queued}"))["Status"] == "Completed");

      // The chunk posts what it had run when it was stopped.
      await WaitForChunkPostAsync(worker.ClientId, "POST");
      Assert.InRange(worker.Status().Where(x => x.IsGlobalNetwork).Max(x => x.Count), 1, setups - 1);
    }

    private static List<double> Parse(string raw) => new Worker(null, null, 0, null).ParseSchedule(raw);

    private static ClientSimulationSource Source() => new ClientSimulationSource(null, null, null, null, null, null);

    // sample-report.json as a report of the other user, one chunk of it on the global-network queue. Queued before the worker
    // starts, so its first look at the queue finds it rather than the one 30 s later.
    private static Task<string> QueueGnChunkAsync(string query) => StandIn.QueueAsync($"gnqueue/{OtherUser}?{query}", StandIn.SampleReport());

    private static async Task<JObject> WaitForChunkPostAsync(string clientId, string method)
    {
      JObject found = null;
      await WaitAsync(async () =>
      {
        found = JArray.Parse(await StandIn.Web.GetStringAsync("standin/chunks")).Cast<JObject>()
          .FirstOrDefault(x => (string)x["ClientId"] == clientId && (string)x["Method"] == method);
        return found != null;
      });
      return found;
    }

    private static async Task WaitAsync(Func<Task<bool>> done)
    {
      var until = DateTime.UtcNow.AddSeconds(60);
      while (!await done())
      {
        Assert.True(DateTime.UtcNow < until, "timed out");
        await Task.Delay(250);
      }
    }

    // The worker as the program runs it after sign-in and connect, with Global Network mode on (no schedule: always on).
    private sealed class RunningWorker : IAsyncDisposable
    {
      public ClientServices Services;
      public CancellationTokenSource Canceller = new CancellationTokenSource();
      public Task Run;
      public List<SimStatusMessage> Messages = new List<SimStatusMessage>();

      public string ClientId => Services.UserOptions.Value.ClientId;

      public List<SimStatusMessage> Status()
      {
        lock (Messages)
        {
          return Messages.ToList();
        }
      }

      // The global-network listener ends at its next look at the token; a claim it has begun (about 4 s) would hide the next
      // test's chunk for the visibility timeout, so this waits that long.
      public async ValueTask DisposeAsync()
      {
        Canceller.Cancel();
        await Run;
        await Services.DisconnectAsync();
        Services.Dispose();
        await Task.Delay(5000);
      }
    }

    private static async Task<RunningWorker> StartWorkerAsync()
    {
      var folder = Directory.CreateTempSubdirectory("glonet").FullName;
      var worker = new RunningWorker
      {
        Services = await StandIn.ConnectAsync(User, folder, new Dictionary<string, string>
        {
          ["ClientUserSettings:RunMode"] = "Background",
          ["ClientUserSettings:GlobalNetworkRunMode"] = "Background"
        })
      };
      var wow = worker.Services.WowOptions.Value;
      wow.SimulationMaxIterations = 10;
      worker.Run = Task.Run(() => worker.Services.Worker.Run((report, ms) => { }, text => { }, message =>
      {
        lock (worker.Messages)
        {
          worker.Messages.Add(message);
        }
      }, wow.ChunkQueueName, wow.ChunkTableName, folder, worker.Canceller.Token));
      return worker;
    }
  }
}
