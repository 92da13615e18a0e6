using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa
{
  /// <summary>
  /// Quantile digest (q-digest) of non-negative whole numbers: a binary tree over [0, Capacity) in
  /// which sparse ranges are merged into their parents, so the size stays about 3 * CompressionFactor
  /// nodes while quantiles stay within about log2(Capacity) / CompressionFactor of the true rank.
  /// All state is public so that the digest round-trips through JSON.
  /// </summary>
  public class QDigest
  {
    /// <summary>
    /// Higher keeps more nodes and gives more accurate quantiles; 0 marks an empty digest.
    /// </summary>
    public double CompressionFactor { get; set; }
    /// <summary>
    /// Number of values added.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Power of two above the largest value added.
    /// </summary>
    public long Capacity { get; set; } = 1;
    /// <summary>
    /// Counts by node id: the root is 1 and the children of n are 2n and 2n + 1.
    /// </summary>
    public Dictionary<long, long> Nodes { get; set; } = new Dictionary<long, long>();

    public QDigest() { }

    public QDigest(double compressionFactor)
    {
      CompressionFactor = compressionFactor;
    }

    public void AddValue(long value)
    {
      if (value < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(value), "A q-digest holds only non-negative values.");
      }
      var capacity = Capacity;
      while (value >= capacity)
      {
        capacity *= 2;
      }
      Rebuild(capacity);
      Add(capacity + value, 1);
      Size++;
      if (Nodes.Count > 3 * CompressionFactor)
      {
        Compress();
      }
    }

    /// <summary>
    /// The smallest value v for which at least the given share of the values is not above v
    /// (its upper bound where a range holds it).
    /// </summary>
    public long getQuantile(double q)
    {
      long count = 0;
      long last = 0;
      foreach (var node in Nodes.Keys.OrderBy(RangeRight).ThenByDescending(Depth))
      {
        count += Nodes[node];
        last = RangeRight(node);
        if (count > q * Size)
        {
          return last;
        }
      }
      return last;
    }

    /// <summary>
    /// A new digest holding the values of both; the two must share a compression factor.
    /// </summary>
    public static QDigest unionOf(QDigest a, QDigest b)
    {
      if (a.CompressionFactor != b.CompressionFactor)
      {
        throw new ArgumentException("Only digests with the same compression factor can be merged.");
      }
      var result = new QDigest(a.CompressionFactor) { Capacity = a.Capacity, Nodes = new Dictionary<long, long>(a.Nodes), Size = a.Size };
      var other = new QDigest(b.CompressionFactor) { Capacity = b.Capacity, Nodes = new Dictionary<long, long>(b.Nodes), Size = b.Size };
      var capacity = Math.Max(result.Capacity, other.Capacity);
      result.Rebuild(capacity);
      other.Rebuild(capacity);
      foreach (var pair in other.Nodes)
      {
        result.Add(pair.Key, pair.Value);
      }
      result.Size += other.Size;
      result.Compress();
      return result;
    }

    private void Add(long node, long count)
    {
      Nodes.TryGetValue(node, out var current);
      Nodes[node] = current + count;
    }

    private static int Depth(long node)
    {
      var depth = 0;
      while (node > 1)
      {
        node >>= 1;
        depth++;
      }
      return depth;
    }

    private long RangeRight(long node)
    {
      var depth = Depth(node);
      var width = Capacity >> depth;
      return (node - (1L << depth) + 1) * width - 1;
    }

    /// <summary>
    /// Moves every node to the tree of a larger capacity: the old root becomes the leftmost node
    /// of the new tree whose range is the old capacity.
    /// </summary>
    private void Rebuild(long capacity)
    {
      if (capacity == Capacity)
      {
        return;
      }
      var shift = Depth(capacity) - Depth(Capacity);
      var nodes = new Dictionary<long, long>();
      foreach (var pair in Nodes)
      {
        var depth = Depth(pair.Key);
        nodes[(1L << (depth + shift)) + pair.Key - (1L << depth)] = pair.Value;
      }
      Nodes = nodes;
      Capacity = capacity;
    }

    /// <summary>
    /// Merges a node and its sibling into their parent wherever the three together hold fewer
    /// than Size / CompressionFactor values, from the leaves up.
    /// </summary>
    private void Compress()
    {
      var threshold = (long)Math.Floor(Size / CompressionFactor);
      for (var depth = Depth(Capacity); depth > 0; depth--)
      {
        foreach (var node in Nodes.Keys.Where(n => Depth(n) == depth).ToList())
        {
          if (!Nodes.ContainsKey(node))
          {
            continue;
          }
          var sibling = node ^ 1;
          var parent = node >> 1;
          Nodes.TryGetValue(sibling, out var siblingCount);
          Nodes.TryGetValue(parent, out var parentCount);
          var total = Nodes[node] + siblingCount + parentCount;
          if (total < threshold)
          {
            Nodes.Remove(node);
            Nodes.Remove(sibling);
            Nodes[parent] = total;
          }
        }
      }
    }
  }
}
