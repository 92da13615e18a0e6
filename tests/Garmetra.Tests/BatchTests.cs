using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;
using fenvelin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmetra.Tests
{
  // One test here shortens the chunk time limit, a static of the processor, so nothing else runs meanwhile.
  [CollectionDefinition("Batches", DisableParallelization = true)]
  public class BatchCollection
  {
  }

  // Batch reports run as the worker runs them, against the web stand-in and Azurite (tests/run.sh starts both): queued through
  // the stand-in, split into chunks on the user's chunk queue by SimulationProcessor.RunAsync, each chunk claimed by
  // ChunkQueueHelpers and run by SimulationProcessor.RunChunkAsync until the report is finished. The reports are
  // stubs/data/sample-report.json with a variant of stubs/data/batches merged over it; the first row of a batch is its reference.
  [Collection("Batches")]
  public class BatchTests
  {
    private const string User = "batcher";

    private class Run
    {
      public JObject Report;
      public List<string[]> Csv;
      public List<SimStatusMessage> Status = new List<SimStatusMessage>();
      public List<SimBatchChunkStatus> ChunkStatus = new List<SimBatchChunkStatus>();
      // Chunk messages taken from the queue, a chunk queued again included.
      public int Chunks;

      // The given columns of every data row, joined with '|'.
      public string[] Rows(params string[] columns)
      {
        var at = columns.Select(x => Array.IndexOf(Csv[0], x)).ToArray();
        return Csv.Skip(1).Select(row => string.Join("|", at.Select(i => row[i]))).ToArray();
      }
    }

    [Fact]
    public async Task GeneralBatchRunsEveryBossRotationAndRotationLevel()
    {
      var run = await RunBatchAsync(Report("general"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[]
      {
        "True|SampleDummy|SampleRotation|Optimized",
        "False|SampleDummy|SampleRotation|Optimized", "False|SampleDummy|SampleRotation|Base",
        "False|SampleDummy|SampleRotationNoKindle|Optimized", "False|SampleDummy|SampleRotationNoKindle|Base",
        "False|SampleDummyShort|SampleRotation|Optimized", "False|SampleDummyShort|SampleRotation|Base",
        "False|SampleDummyShort|SampleRotationNoKindle|Optimized", "False|SampleDummyShort|SampleRotationNoKindle|Base"
      }, run.Rows("Reference", "Boss", "Rotation", "RotationLevel"));
    }

    // The listed setups run as they are, and the character each one changed is put back before the next.
    [Fact]
    public async Task ExplicitBatchRunsTheListedSetupsAsTheyAre()
    {
      var run = await RunBatchAsync(Report("explicit"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[]
      {
        "True|0|0|900001|0|1|0",
        "False|1|240|900004|900500|2|2",
        "False|2|360|900001|0|1|0"
      }, run.Rows("Reference", "BatchIndex", "FightLengthSec", "EqHeadId", "MhEnchant", "Talent0", "Set-206"));
    }

    [Fact]
    public async Task FightLengthBatchRunsEveryLengthAndVariation()
    {
      var run = await RunBatchAsync(Report("fight-length"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0|0", "240|0.05", "240|0.1", "360|0.05", "360|0.1" }, run.Rows("FightLengthSec", "FightVaryPercent"));
    }

    // A set bonus list of the reference alone runs it with no bonus.
    [Fact]
    public async Task SetBonusBatchOfTheReferenceAloneRunsWithoutTheBonus()
    {
      var report = Report("set-bonuses");
      report["RunSetup"]["Setup"]["BatchParameters"]["SetBonuses"] = new JArray("0");

      var run = await RunBatchAsync(report);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0", "0" }, run.Rows("Set-206"));
    }

    // In All mode the reference runs without talents.
    [Fact]
    public async Task TalentBatchRunsEveryTalentOfTheTier()
    {
      var run = await RunBatchAsync(Report("talents"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0", "1", "2", "3" }, run.Rows("Talent0"));
    }

    [Fact]
    public async Task SetBonusBatchRunsWithoutAndWithTheBonus()
    {
      var run = await RunBatchAsync(Report("set-bonuses"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0", "0", "2" }, run.Rows("Set-206"));
    }

    [Fact]
    public async Task EnchantBatchRunsWithoutAndWithTheEnchant()
    {
      var run = await RunBatchAsync(Report("enchants"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0", "0", "900500" }, run.Rows("MhEnchant"));
    }

    // The reference runs with the compared slot blank; an item's stats replace those of the worn one.
    [Fact]
    public async Task ItemBatchRunsEveryItemWithItsStats()
    {
      var run = await RunBatchAsync(Report("items"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "-123450114|390|390", "900001|390|390", "900004|300|600" },
        run.Rows("EqHeadId", "GearCriticalStrike", "GearVersatility"));
    }

    // In Isolate mode a blank candidate is measured with its stats like any other item.
    [Fact]
    public async Task IsolatedItemBatchRunsABlankCandidateWithItsStats()
    {
      var report = Report("items");
      report["RunSetup"]["Setup"]["BatchParameters"]["ComboModes"]["Items"] = "Isolate";
      report["RunSetup"]["Setup"]["BatchParameters"]["Items"]["Head"] = new JArray("0", "900004");

      var run = await RunBatchAsync(report);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Contains("-123450114", run.Rows("EqHeadId"));
    }

    [Fact]
    public async Task StatBatchRunsEveryStatCombination()
    {
      var run = await RunBatchAsync(Report("stats"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "True|390|390", "False|0|0", "False|0|600", "False|600|0", "False|600|600" },
        run.Rows("Reference", "GearCriticalStrike", "GearVersatility"));
      Assert.All(run.Rows("Iterations"), x => Assert.Equal("10", x));
    }

    // Ten random draws from the four combinations run each combination once.
    [Fact]
    public async Task RandomStatBatchRunsEachCombinationOnce()
    {
      var report = Report("stats");
      report["RunSetup"]["Setup"]["BatchParameters"]["StatSampleMode"] = "Random";
      report["RunSetup"]["Setup"]["BatchParameters"]["StatSampleCount"] = 10;

      var run = await RunBatchAsync(report);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "False|0|0", "False|0|600", "False|600|0", "False|600|600", "True|390|390" },
        run.Rows("Reference", "GearCriticalStrike", "GearVersatility").OrderBy(x => x));
    }

    [Fact]
    public async Task RotationParameterBatchRunsEveryValue()
    {
      var run = await RunBatchAsync(Report("rotation-parameters"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "SampleRotationTuned|0", "SampleRotationTuned|0", "SampleRotationTuned|3", "SampleRotationTuned|6" },
        run.Rows("Rotation", "Parameter1"));
    }

    // Decimal steps reach the maximum.
    [Fact]
    public async Task RotationParameterBatchInDecimalStepsRunsTheMax()
    {
      var report = Report("rotation-parameters");
      report["RunSetup"]["Setup"]["BatchParameters"]["ParameterRanges"]["BrandRefreshSec"] =
        JObject.Parse("{'Min': 0.1, 'Max': 0.3, 'Increment': 0.1, 'Mode': 'All'}");

      var run = await RunBatchAsync(report);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { "0", "0.1", "0.2", "0.3" }, run.Rows("Parameter1"));
    }

    // A debug batch writes its setups into the report's CSV at once, simulating none and queueing no chunk.
    [Fact]
    public async Task DebugBatchWritesTheSetupsWithoutSimulating()
    {
      var run = await RunBatchAsync(Report("debug"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(0, run.Chunks);
      Assert.Equal(5, (int)run.Report["BatchRunsCompleted"]);
      Assert.Equal(new[] { "True|390|390|0", "False|0|0|0", "False|0|600|0", "False|600|0|0", "False|600|600|0" },
        run.Rows("Reference", "GearCriticalStrike", "GearVersatility", "Iterations"));
    }

    // The strategy's steps run as chunks, then the web stand-in fits the stat samples (transformstrategy) and the report ends with
    // the fitted strategy: one weight per sampled stat (the gear stats of the CSV and Stamina), a positive one for Intellect, which
    // raises the damage.
    [Fact]
    public async Task GearingStrategyRunsItsStepsAndFitsTheStatWeights()
    {
      var run = await RunBatchAsync(Report("strategy"));

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { 20, 2 }, run.Report["BatchChunks"].ToObject<int[]>());
      Assert.Equal(Enumerable.Repeat("1", 20).Concat(new[] { "2", "3" }), run.Rows("BatchIndex"));
      Assert.Equal(Enumerable.Repeat("0", 21).Concat(new[] { "900500" }), run.Rows("MhEnchant"));
      Assert.Contains(run.Status, x => x.Message == "Building gearing strategy...");
      var weights = run.Report["StrategyNew"]["MlList"].ToDictionary(x => (WowStats)(int)x["S"][0], x => (double?)x["C"] ?? 0);
      Assert.Equal(run.Csv[0].Count(x => x.StartsWith("Gear")) + 1, weights.Count);
      Assert.True(weights[WowStats.Intellect] > 0);
    }

    // Three stat samples cannot determine a weight for each stat, so the stand-in finds no fit and the report ends failed.
    [Fact]
    public async Task GearingStrategyWithTooFewSamplesFailsWithoutARegression()
    {
      var report = Report("strategy");
      report["RunSetup"]["Setup"]["BatchParameters"]["StratParameters"]["StatPoints"] = 3;

      var run = await RunBatchAsync(report);

      Assert.Equal("Error", (string)run.Report["Status"]);
      Assert.Equal("No solution to the regression could be found.", (string)run.Report["ErrorMessage"]);
      Assert.Null(run.Report["StrategyNew"]);
    }

    // 31 setups at error target 0.1 are queued as 28 and 3, too few chunks, so they are split again into three, claimed from the
    // queue as the worker claims them; each chunk reports its status and, while others are left, a summary; the CSV holds the
    // rows of all chunks in order under one header.
    [Fact]
    public async Task BatchIsSplitIntoChunksAndRebalanced()
    {
      var report = Report("stats");
      report["RunSetup"]["Setup"]["Parameters"]["ErrorTarget"] = 0.1;
      report["RunSetup"]["Setup"]["BatchParameters"]["StatRanges"] = JObject.Parse(
        "{'CriticalStrike': {'Min': 0, 'Max': 400, 'Increment': 100}, 'Versatility': {'Min': 0, 'Max': 500, 'Increment': 100}}");

      var run = await RunBatchAsync(report, claim: true);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(31, (int)run.Report["BatchRuns"]);
      Assert.Equal(new[] { 11, 11, 9 }, run.Report["BatchChunks"].ToObject<int[]>());
      Assert.Equal(3, run.Chunks);
      // Chunks are queued together, so they may run in any order.
      var chunkRuns = run.Status.Where(x => x.Message.StartsWith("status_")).ToList();
      Assert.Equal(new[] { "status_1_11", "status_2_11", "status_3_9" }, chunkRuns.Select(x => x.Message).OrderBy(x => x));
      Assert.Equal(new[] { $"summary_{chunkRuns[0].Count}_31", $"summary_{chunkRuns[0].Count + chunkRuns[1].Count}_31" },
        run.Status.Where(x => x.Message.StartsWith("summary_")).Select(x => x.Message));
      Assert.Equal(32, run.Csv.Count);
      Assert.Equal("Version", run.Csv[0][0]);
      var combos = from crit in new[] { 0, 100, 200, 300, 400 } from vers in new[] { 0, 100, 200, 300, 400, 500 } select $"{crit}|{vers}";
      Assert.Equal(new[] { "390|390" }.Concat(combos), run.Rows("GearCriticalStrike", "GearVersatility"));
    }

    // With a chunk time limit that leaves room for few setups, the chunk is queued again with the setups left, until none are;
    // its status row keeps the start of its first run, so the batch time spans every run.
    [Fact]
    public async Task ChunkOutOfTimeIsQueuedAgainWithTheSetupsLeft()
    {
      var run = await RunBatchAsync(Report("stats"), 100, 20050);

      Assert.Equal("Completed", (string)run.Report["Status"]);
      Assert.Equal(new[] { 5 }, run.Report["BatchChunks"].ToObject<int[]>());
      // How many setups fit into one run depends on the machine's speed; the first run leaves some over.
      Assert.True(run.Chunks > 1);
      var summary = run.Status.First(x => x.Message.StartsWith("summary_")).Message.Split('_');
      Assert.True(int.Parse(summary[1]) < 5);
      Assert.Equal("5", summary[2]);
      Assert.Equal(new[] { "True|390|390", "False|0|0", "False|0|600", "False|600|0", "False|600|600" },
        run.Rows("Reference", "GearCriticalStrike", "GearVersatility"));
      var status = Assert.Single(run.ChunkStatus);
      Assert.Equal(5, status.Completed);
      Assert.True((long)run.Report["BatchTimeMs"] >= run.Status.Sum(x => x.TotalMs));
    }

    [Fact]
    public async Task ErrorInAChunkFailsTheReport()
    {
      var report = Report("fight-length");
      report["RunSetup"]["Setup"]["BatchParameters"]["FightLength"] = JObject.Parse("{'Min': 120, 'Max': 120, 'Increment': 0}");

      var run = await RunBatchAsync(report);

      Assert.Equal("Error", (string)run.Report["Status"]);
      Assert.Equal("The chosen boss script requires a fight length between 240 and 360 seconds.", (string)run.Report["ErrorMessage"]);
      var status = Assert.Single(run.ChunkStatus);
      Assert.True(status.Error);
      Assert.Equal(0, status.Completed);
      Assert.Null(run.Csv);
    }

    private static JObject Report(string variant)
    {
      var report = StandIn.SampleReport();
      report.Merge(JObject.Parse(File.ReadAllText(Path.Combine(StandIn.Data, "batches", variant + ".json"))),
        new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
      return report;
    }

    // Queues the report, runs it and then every chunk taken from the chunk queue until the report is finished, with the
    // machine's iteration limit and, when given, the chunk time limit of the chunk runs. A chunk message is claimed as the
    // worker claims a peeked one (through the lock row, which waits 4 s) or, quicker, received first.
    private static async Task<Run> RunBatchAsync(JObject report, int iterations = 10, int chunkTimeMs = 0, bool claim = false)
    {
      var run = new Run();
      var folder = Directory.CreateTempSubdirectory("batches").FullName;
      var services = await StandIn.ConnectAsync(User, folder);
      var maxChunkTimeMs = SimulationProcessor.MAX_CHUNK_TIME_MS;
      try
      {
        var wow = services.WowOptions.Value;
        wow.SimulationMaxIterations = iterations;
        var id = await StandIn.QueueAsync($"queue/{User}", report);
        var done = await services.Processor.RunAsync(id, 0, new Dictionary<string, int>(), wow.ChunkQueueName, wow.ChunkTableName, folder,
          run.Status.Add, CancellationToken.None);
        if (chunkTimeMs > 0)
        {
          SimulationProcessor.MAX_CHUNK_TIME_MS = chunkTimeMs;
        }
        while (done == null)
        {
          var message = claim ? await services.DbChunkQueue.PeekTrMessageAsync(wow.ChunkQueueName, CancellationToken.None)
            : await services.DbChunkQueue.GetQueueMessageAsync(wow.ChunkQueueName, visibilityTimeout: TimeSpan.FromSeconds(25));
          Assert.NotNull(message);
          run.Chunks++;
          await ChunkQueueHelpers.ExecuteChunkMessageAsync(services.DbChunkTable, services.DbChunkQueue, wow.ChunkQueueName, wow.ChunkTableName,
            TimeSpan.FromSeconds(25), message, User, async (chunk, runtimeMs, token) => done = await services.Processor.RunChunkAsync(chunk,
              wow.ChunkQueueName, wow.ChunkTableName, folder, run.Status.Add, token), CancellationToken.None);
        }
        await services.DbChunkTable.ProcessPartitionAsync<SimBatchChunkStatus>(wow.ChunkTableName, id + "_status", (status, row) =>
        {
          run.ChunkStatus.Add(status);
          return false;
        });
        run.Report = JObject.Parse(await StandIn.Web.GetStringAsync($"standin/reports/{id}"));
        var csv = await StandIn.Web.GetAsync($"standin/csv/{id}");
        if (csv.IsSuccessStatusCode)
        {
          var url = (string)JObject.Parse(await csv.Content.ReadAsStringAsync())["CsvUrl"];
          using (var reader = new StreamReader(new GZipStream(await StandIn.Web.GetStreamAsync(url), CompressionMode.Decompress)))
          {
            run.Csv = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => x.TrimEnd('\r').Split(',')).ToList();
          }
        }
        return run;
      }
      finally
      {
        SimulationProcessor.MAX_CHUNK_TIME_MS = maxChunkTimeMs;
        await services.DisconnectAsync();
        services.Dispose();
        Directory.Delete(folder, true);
      }
    }
  }
}
