/*
 * Checks the q-digest that client runtimes are kept in: quantile answers stay within the rank
 * error bound, nodes stay compressed, compression survives a JSON round trip, and two digests with
 * the same compression factor can be joined.
 */
using System;
using System.Linq;
using CyvaRa;
using Newtonsoft.Json;
using Xunit;

namespace Garmetra.Tests
{
  // The worker reports client runtimes as q-digests (settings.json and the ping body).
  public class QDigestTests
  {
    [Fact]
    public void QuantilesStayWithinTheRankErrorAndSurviveJson()
    {
      // A fixed seed makes the 20000 values, and so the node count and quantile checks, the same
      // on every run.
      var random = new Random(7);
      var digest = new QDigest(100d);
      var values = Enumerable.Range(0, 20000).Select(_ => (long)random.Next(1, 50000)).ToArray();
      foreach (var value in values)
      {
        digest.AddValue(value);
      }
      Array.Sort(values);
      Assert.True(digest.Nodes.Count <= 300);
      // A q-digest answers with a value whose rank is off by at most log2(capacity) / k of the count.
      var rankError = Math.Log(digest.Capacity, 2) / 100d;
      foreach (var q in new[] { 0.1, 0.5, 0.9 })
      {
        var answer = digest.getQuantile(q);
        var rank = values.Count(v => v <= answer) / (double)values.Length;
        Assert.InRange(rank, q, q + rankError);
      }

      var copy = JsonConvert.DeserializeObject<QDigest>(JsonConvert.SerializeObject(digest));
      Assert.Equal(100d, copy.CompressionFactor);
      Assert.Equal(digest.getQuantile(0.5), copy.getQuantile(0.5));
    }

    [Fact]
    public void UnionHoldsBothDigestsAcrossCapacities()
    {
      var low = new QDigest(100d);
      var high = new QDigest(100d);
      for (var i = 0; i < 1000; i++)
      {
        low.AddValue(10);
        high.AddValue(1000000);
      }
      // The extra value makes 1001 high values against 1000 low ones, 2001 in all, so rank 0.75
      // (about 1500) must fall among the high values while rank 0.25 (about 500) lies among the
      // low ones.
      high.AddValue(1000000);

      var union = QDigest.unionOf(low, high);

      Assert.Equal(2001, union.Size);
      Assert.Equal(1000000, union.getQuantile(0.75));
      Assert.True(union.getQuantile(0.25) < 1000000);
      // Digests with different compression factors (100 and 50) cannot be joined.
      Assert.Throws<ArgumentException>(() => QDigest.unionOf(low, new QDigest(50d)));
    }
  }
}
