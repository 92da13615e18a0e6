using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Parser;
using CyvaRa.Wow.Simulator.Services;
using Microsoft.Extensions.Options;
using Xunit;

namespace Garmetra.Tests
{
  // The engine runs the hand-made data set of stubs/data (a fire mage against a dummy) as
  // SimulationProcessor.RunAsync does: CharacterComplete, SimulatorFactory, WowSimulatorWrapper.
  public class EngineTests
  {
    [Fact]
    public void OneSimulationGivesASteadyDpsThatFollowsItsInput()
    {
      var first = Run();
      var second = Run();

      Assert.True(first.Dps > 0 && first.MarginOfError > 0);
      Assert.True(first.Iterations >= 100 && first.Iterations < 1000);
      // Two runs from two timestamp seeds agree within their margins of error.
      // Twice the summed margins: two honest runs differ by more only about once in a million.
      var bound = 2 * (first.MarginOfError + second.MarginOfError);
      Assert.InRange(second.Dps, first.Dps - bound, first.Dps + bound);

      var strongerStaff = Run((report, payload) => payload.Items["900003"].Stats[WowStats.Intellect] += 1000);
      Assert.True(strongerStaff.Dps > first.Dps * 1.2);
      var boltOnly = Run((report, payload) =>
      {
        var rotation = JsonUtility.Clone(payload.Rotations["SampleRotation"]);
        rotation.Name = "BoltOnly";
        rotation.ActionLists[0].Actions.RemoveRange(0, 2);
        payload.Rotations[rotation.Name] = rotation;
        report.RunSetup.Setup.Parameters.Rotation = rotation.Name;
      });
      Assert.True(boltOnly.Dps < first.Dps - first.MarginOfError - boltOnly.MarginOfError);
    }

    [Fact]
    public void FormulasKeepPrecedenceAndUnaryMinus()
    {
      Assert.Equal(19, Evaluate("1 + 2 * 3 ^ 2"));
      Assert.Equal(512, Evaluate("2 ^ 3 ^ 2"));
      Assert.Equal(3, Evaluate("8 - 3 - 2"));
      Assert.Equal(9, Evaluate("(1 + 2) * 3"));
      Assert.Equal(-6, Evaluate("2*-3"));
      Assert.Equal(-4, Evaluate("-2 ^ 2"));
      Assert.Equal(0.5, Evaluate("2 ^ -1"));
      Assert.Equal(2, Evaluate("1 - -1"));
      Assert.Equal(-6, Evaluate("Max(1, -2) * -(4 + 2)"));

      var ex = Assert.Throws<ChillFormatException>(() => Evaluate("2 * (3 + 1"));
      Assert.Equal("Error in formula Value of Test: Mismatched parentheses.", ex.Message);
    }

    [Fact]
    public void FightLengthVariesWithinTheBossLimits()
    {
      // The boss lasts 300 s, varied by 10%, within 240 to 360 s.
      var lengths = FightLengths(null);
      Assert.All(lengths, x => Assert.InRange(x, 270, 330));
      Assert.True(lengths.Max() - lengths.Min() > 20);

      // 360 s varied by 10% would pass the boss's 360 s, so the range is clamped to 324 to 360 s.
      lengths = FightLengths(p => p.FightLengthSec = 360);
      Assert.All(lengths, x => Assert.InRange(x, 324, 360));
      Assert.True(lengths.Max() - lengths.Min() > 10);

      lengths = FightLengths(p => p.FixedLength = true);
      Assert.All(lengths, x => Assert.Equal(300, x));
    }

    [Fact]
    public void ALooserErrorTargetStopsSoonerWithinItsMargin()
    {
      var loose = Run((report, payload) => Stop(report, 0.3));
      var tight = Run((report, payload) => Stop(report, 0.15));

      Assert.True(loose.Iterations >= 100 && loose.Iterations < tight.Iterations && tight.Iterations < 5000);
      Assert.True(loose.MarginOfError <= loose.Dps * 0.003);
      Assert.True(tight.MarginOfError <= tight.Dps * 0.0015);
    }

    [Fact]
    public void WrongInputAnswersWithTheEnginesMessages()
    {
      var ex = Assert.Throws<ChillFormatException>(() => Run((report, payload) => report.RunSetup.Setup.Parameters.Rotation = "Missing"));
      Assert.Equal("No rotation could be found with name Missing that is valid for MageFire.", ex.Message);
      ex = Assert.Throws<ChillFormatException>(() => Run((report, payload) => report.RunSetup.Setup.Parameters.Boss = "Missing"));
      Assert.Equal("The referenced boss 'Missing' could not be found.", ex.Message);

      ex = Assert.Throws<ChillFormatException>(() => Run((report, payload) => payload.Rotations["SampleRotation"].ActionLists[0].Actions[1].Condition.Formula = "CanRefreshDot(SearingBrand"));
      Assert.Equal("Error in formula Condition: Mismatched parentheses.", ex.Message);

      foreach (var seconds in new[] { 239, 361 })
      {
        ex = Assert.Throws<ChillFormatException>(() => Run((report, payload) => report.RunSetup.Setup.Parameters.FightLengthSec = seconds));
        Assert.Equal("The chosen boss script requires a fight length between 240 and 360 seconds.", ex.Message);
      }
    }

    // Mana that stays below a threshold above its maximum is still to come, so a condition on that wait lets Searing Brand be
    // cast as before.
    [Fact]
    public void ConditionOnPowerToComeKeepsItsSpell()
    {
      var first = Run();
      var changed = Run((report, payload) => payload.Rotations["SampleRotation"].ActionLists[0].Actions[1].Condition.Formula =
        "CanRefreshDot(SearingBrand) and PowerSecToThreshold(MaxPower() + 1) > 0");

      var bound = 2 * (first.MarginOfError + changed.MarginOfError);
      Assert.InRange(changed.Dps, first.Dps - bound, first.Dps + bound);
    }

    // A batch over versions runs them on one factory, as ExecuteSimBatchIterator does; each version compiles against its own
    // mechanics, here a second one with a higher base intellect.
    [Fact]
    public void EachVersionOnOneFactoryRunsOnItsOwnMechanics()
    {
      var factory = new SimulatorFactory();
      var first = Create(null, factory).Simulate(CancellationToken.None);
      var stronger = Create((report, payload) =>
      {
        var mechanics = JsonUtility.Clone(payload.Mechanics["sample"]);
        mechanics.Lookups[0].Data["Intellect"] = "3000";
        payload.Mechanics["stronger"] = mechanics;
        report.RunSetup.Setup.Parameters.Version = "stronger";
      }, factory).Simulate(CancellationToken.None);

      Assert.True(stronger.Dps > first.Dps * 1.2);
    }

    private static T ReadData<T>(params string[] path)
    {
      return JsonUtility.DeserializeObject<T>(File.ReadAllText(Path.Combine(StandIn.Data, Path.Combine(path))));
    }

    // Answers the worker's data provider with the data set's raw scale data.
    private class RawScaleDataFile : HttpMessageHandler
    {
      protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
      {
        var json = File.ReadAllText(Path.Combine(StandIn.Data, "RawScaleData", "4.json"));
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
      }
    }

    // The report, its payload as the web service fills it, the worker's provider and the wrapper.
    private static WowSimulatorWrapper Create(Action<SimReport, SimPayload> change, SimulatorFactory factory = null)
    {
      var report = ReadData<SimReport>("sample-report.json");
      var payload = new SimPayload
      {
        Rotations = report.RunSetup.Rotations,
        Bosses = report.RunSetup.Bosses,
        Mechanics = new Dictionary<string, MechanicsCollection> { ["sample"] = ReadData<MechanicsCollection>("Mechanics", "sample.json") },
        Items = Directory.GetFiles(Path.Combine(StandIn.Data, "Items")).ToDictionary(Path.GetFileNameWithoutExtension, x => ReadData<Item>(x)),
        ItemMetadatas = new Dictionary<int, ItemMetadata>(),
        ItemSets = new Dictionary<int, ItemSet>(),
        Enchants = new Dictionary<int, Enchant>(),
        Gems = new Dictionary<string, Item>(),
        DataLookups = new Dictionary<string, SimDataLookup>()
      };
      var provider = new fenvelin.ClientSimDataProvider(Options.Create(new WowSettings()), null,
        new HttpClient(new RawScaleDataFile()) { BaseAddress = new Uri("https://localhost/") }, null, null, null);
      provider.InitializeAsync().Wait();
      // The worker's thread count; the rest of the limits are the report's own.
      report.RunSetup.Setup.Parameters.Threads = 2;
      change?.Invoke(report, payload);

      var charComplete = new CharacterComplete(report.RunSetup.Setup.ProfileCollection.ActiveProfile());
      charComplete.Initialize(payload);
      var wowParams = report.RunSetup.Setup.Parameters;
      if (wowParams.AllyItemLevel <= 0)
      {
        wowParams.AllyItemLevel = charComplete.AverageItemLevel();
      }
      return (factory ?? new SimulatorFactory()).Create(charComplete, wowParams, payload, provider);
    }

    private static SimResult Run(Action<SimReport, SimPayload> change = null)
    {
      return Create(change).Simulate(CancellationToken.None);
    }

    private static void Stop(SimReport report, double errorTarget)
    {
      // One thread stops exactly at the target.
      report.RunSetup.Setup.Parameters.Threads = 1;
      report.RunSetup.Setup.Parameters.ErrorTarget = errorTarget;
      report.RunSetup.Setup.Parameters.MaxIterations = 5000;
    }

    // One iteration per run, so each result's fight length is that of one fight.
    private static List<double> FightLengths(Action<WowSimulatorParameters> change)
    {
      var wrapper = Create((report, payload) =>
      {
        report.RunSetup.Setup.Parameters.MaxIterations = 1;
        change?.Invoke(report.RunSetup.Setup.Parameters);
      });
      return Enumerable.Range(0, 40).Select(_ => wrapper.Simulate(CancellationToken.None).FightLengthSec).ToList();
    }

    private static double Evaluate(string formula)
    {
      var context = new ParserContext();
      context.Initialize();
      var func = new FormulaParser(null, context).ParseDoubleFormulaNoCache("Test", "Value", new FormulaJson { Formula = formula });
      return func(null);
    }
  }
}
