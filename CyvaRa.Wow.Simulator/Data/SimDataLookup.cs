/*
 * Resolves a response value for a data point from precomputed entries of one report view. GetValue
 * builds a pipe-separated key, swaps unknown segments for per-position defaults, then returns the
 * first entry's response or interpolates over one or two numeric columns taken from the point's
 * CSV form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Data
{
	public class SimDataLookup
	{
		public string ReportId;
		public string ViewId;
		public SimReportView View;
		/// <summary>
		/// Keyed by the view's lookup key. Each list holds the grid points for that key.
		/// </summary>
		public Dictionary<string, List<SimDataLookupEntry>> Entries;
		/// <summary>
		/// Indexed by segment position in the key, so every position needs an entry here and in
		/// DefaultValues or the lookup throws.
		/// </summary>
		public Dictionary<int, HashSet<string>> PossibleLookupValues;
		public Dictionary<int, string> DefaultValues;
		public List<string> InterpolatedColumns;

		public double GetValue(SimDataPoint pt)
		{
			string key = View.ToLookupKey(pt, false);

			List<SimDataLookupEntry> entries;
			if (!Entries.TryGetValue(key, out entries))
			{
				var keyValues = key.Split('|');
				for (int i = 0; i < keyValues.Length; i++)
				{
					if (!PossibleLookupValues[i].Contains(keyValues[i]))
						keyValues[i] = DefaultValues[i];
				}

				key = string.Join("|", keyValues);
				// Returns 0 when even the defaulted key has no entries.
				if (!Entries.TryGetValue(key, out entries))
					return 0;
			}

			if (InterpolatedColumns?.Count > 0)
			{
				var data = new Dictionary<string, string>();
				// Header and row are split on commas and paired by position, so interpolated
				// columns are found by header name.
				var hdr = pt.CsvHeader().Split(',');
				var row = pt.ToCsv().Split(',');
				for (int i = 0; i < row.Length; i++)
					data[hdr[i]] = row[i];

				double val1 = double.Parse(data[InterpolatedColumns[0]], CultureInfo.InvariantCulture);

				if (InterpolatedColumns.Count == 1)
				{
					// Last/First assume entries sorted by Interpolated1 with val1 inside their
					// range. For example, entries 10→100 and 20→200 with val1 15 give m 0.5 and a
					// result of 150.
					var low = entries.Last(x => x.Interpolated1 <= val1);
					var high = entries.First(x => x.Interpolated1 >= val1);

					if (low.Interpolated1 == val1) return low.Response;
					if (high.Interpolated1 == val1) return high.Response;

					double m = (val1 - low.Interpolated1) / (high.Interpolated1 - low.Interpolated1);
					return low.Response + m * (high.Response - low.Response);
				}
				else
				{
					double val2 = double.Parse(data[InterpolatedColumns[1]], CultureInfo.InvariantCulture);
					double low1 = entries.Last(x => x.Interpolated1 <= val1).Interpolated1;
					double high1 = entries.First(x => x.Interpolated1 >= val1).Interpolated1;
					double low2 = entries.Last(x => x.Interpolated2 <= val2).Interpolated2;
					double high2 = entries.First(x => x.Interpolated2 >= val2).Interpolated2;

					var bestEntry = entries.First(x => x.Interpolated1 == low1 && x.Interpolated2 == low2);
					if (bestEntry.Interpolated1 == val1 && bestEntry.Interpolated2 == val2) return bestEntry.Response;

					// Corners go in the order low/low, high1/low2, low1/high2, high/high, and the
					// index arithmetic below depends on it.
					var interp = new List<SimDataLookupEntry>() { bestEntry };

					if (high1 > low1)
						interp.Add(entries.First(x => x.Interpolated1 == high1 && x.Interpolated2 == low2));

					if (high2 > low2)
						interp.Add(entries.First(x => x.Interpolated1 == low1 && x.Interpolated2 == high2));

					if (high1 > low1 && high2 > low2)
						interp.Add(entries.First(x => x.Interpolated1 == high1 && x.Interpolated2 == high2));
					
					// Two corners mean one column sits exactly on a grid value, so one linear
					// blend along the other column is enough.
					if (interp.Count == 2)
					{
						double m;
						if (high1 == low1)
						{
							m = (val2 - interp[0].Interpolated2) / (interp[1].Interpolated2 - interp[0].Interpolated2);
						}
						else
						{
							m = (val1 - interp[0].Interpolated1) / (interp[1].Interpolated1 - interp[0].Interpolated1);
						}
						return interp[0].Response + m * (interp[1].Response - interp[0].Response);
					}

					// Four corners: blend along the first column at low2 and at high2, then blend
					// those results along the second column.
					var m1 = (val1 - interp[0].Interpolated1) / (interp[1].Interpolated1 - interp[0].Interpolated1);
					var k1 = interp[0].Response + m1 * (interp[1].Response - interp[0].Response);
					var k2 = interp[2].Response + m1 * (interp[3].Response - interp[2].Response);
					var m2 = (val2 - interp[0].Interpolated2) / (interp[2].Interpolated2 - interp[0].Interpolated2);

					return k1 + m2 * (k2 - k1);
				}
			}

			return entries[0].Response;
		}
	}

	public class SimDataLookupEntry
	{
		public double Interpolated1;
		public double Interpolated2;
		public double Response;
	}
}
