/*
 * Runs the next iterator over combinations of rotation parameter values, setting
 * Setup.RotationParameterOverrides to each combination in turn and restoring the original after
 * each run. The combinations are built once by a recursive walk over the parameter ranges. The
 * upward walk starts at each parameter's Start or Min. A single parameter with a nonzero Start
 * also gets a downward walk from one step below Start. When the last parameter's mode asks to stop
 * on a rise or a fall, the result read back after each inner run decides whether the remaining
 * values of that parameter are skipped for the same values of the others.
 */
using CyvaRa.Wow.Simulator.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;

namespace CyvaRa.Wow.Simulator.Batch
{
    class RotationParamSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// Built on first use and reused by later calls, whatever ranges are passed then.
        /// </summary>
        private List<Dictionary<string, double>> _comboUpCache;
        private List<Dictionary<string, double>> _comboDownCache;

        public RotationParamSimBatchIterator(SimPayload payload, CharacterComplete charComplete,
            SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        { }
        internal override async Task IterateAsync()
        {
            var origParams = Setup.RotationParameterOverrides;
            switch (GetComboMode(SimBatchComboTypes.Parameters))
            {
                case SimBatchComboModes.Isolate:
                case SimBatchComboModes.All:
                    if (_parameters.ParameterRanges?.Count > 0)
                    {
                        // Parameters in mode All come first, then the rest by name; the last one
                        // is the innermost, fastest-changing value, and its mode alone chooses the
                        // stop rule.
                        var paramList = _parameters.ParameterRanges.OrderBy(x => x.Value.Mode == RotationParameterModes.All ? 0 : 1).ThenBy(x => x.Key).ToList();
                        // determine if we need to break when higher or lower
                        var breakIfHigher = paramList.Last().Value.Mode == RotationParameterModes.UntilHigher;
                        var breakIfLower = paramList.Last().Value.Mode == RotationParameterModes.UntilLower;
                        // For each key, holds the response, deviation and iteration count that
                        // serve as the baseline for the next comparison.
                        var lastValues = new Dictionary<string, Tuple<double, double, int>>();
                        var broke = new HashSet<string>();
                        // traverse going up
                        foreach (var combo in GetUpCombos(paramList))
                        {
                            // Groups combos by every parameter except the last, so the last one is
                            // swept within each group; with ranges a and b this gives keys such as
                            // "a=1", and with a single parameter every combo shares the empty key.
                            var key = string.Join(",", combo.Where(x => x.Key != paramList.Last().Key).OrderBy(x => x.Key).Select(x => string.Format("{0}={1}", x.Key, x.Value)));
                            // Once a group has stopped, its remaining values of the last parameter
                            // are skipped.
                            if (broke.Contains(key))
                            {
                                continue;
                            }
                            Setup.RotationParameterOverrides = combo;
                            await _next.IterateAsync();
                            // Restored right after each run so that Setup is unchanged between
                            // combos.
                            Setup.RotationParameterOverrides = origParams;
                            if (breakIfHigher || breakIfLower)
                            {
                                var response = _lastResult[0].GetResponse();
                                var responseDev = _lastResult[0].GetResponseDev();
                                var iterations = _lastResult[0].Iterations;
                                // The first result for a key only becomes the baseline; later
                                // results replace it only when the difference is significant, so
                                // small drifts are all measured against the same baseline.
                                if (!lastValues.TryGetValue(key, out var earlierValue))
                                {
                                    lastValues[key] = Tuple.Create(response, responseDev, iterations);
                                }
                                else if (MetricTracker.IsDifferenceSignificant(earlierValue.Item1, earlierValue.Item2, earlierValue.Item3,
                                    response, responseDev, iterations))
                                {
                                    // Example with UntilHigher: against a baseline of 1000, a
                                    // significant response of 1050 stops the group, while a
                                    // significant 950 becomes the new baseline and the sweep
                                    // continues.
                                    if (breakIfHigher && response > earlierValue.Item1)
                                    {
                                        broke.Add(key);
                                    }
                                    else if (breakIfLower && response < earlierValue.Item1)
                                    {
                                        broke.Add(key);
                                    }
                                    lastValues[key] = Tuple.Create(response, responseDev, iterations);
                                }
                            }
                        }
                        // The downward pass starts with no baselines and no stopped groups.
                        lastValues.Clear();
                        broke.Clear();
                        // traverse going down
                        foreach (var combo in GetDownCombos(paramList))
                        {
                            var key = string.Join(",", combo.Where(x => x.Key != paramList.Last().Key).OrderBy(x => x.Key).Select(x => string.Format("{0}={1}", x.Key, x.Value)));
                            if (broke.Contains(key))
                            {
                                continue;
                            }
                            Setup.RotationParameterOverrides = combo;
                            await _next.IterateAsync();
                            Setup.RotationParameterOverrides = origParams;
                            if (breakIfHigher || breakIfLower)
                            {
                                var response = _lastResult[0].GetResponse();
                                var responseDev = _lastResult[0].GetResponseDev();
                                var iterations = _lastResult[0].Iterations;
                                if (!lastValues.TryGetValue(key, out var earlierValue))
                                {
                                    lastValues[key] = Tuple.Create(response, responseDev, iterations);
                                }
                                else if (MetricTracker.IsDifferenceSignificant(earlierValue.Item1, earlierValue.Item2, earlierValue.Item3,
                                    response, responseDev, iterations))
                                {
                                    if (breakIfHigher && response > earlierValue.Item1)
                                    {
                                        broke.Add(key);
                                    }
                                    else if (breakIfLower && response < earlierValue.Item1)
                                    {
                                        broke.Add(key);
                                    }
                                    lastValues[key] = Tuple.Create(response, responseDev, iterations);
                                }
                            }
                        }
                    }
                    else
                    {
                        await _next.IterateAsync();
                    }
                    break;
                default:
                    await _next.IterateAsync();
                    break;
            }
            // Restores the original overrides on every path, including modes that never change
            // them.
            Setup.RotationParameterOverrides = origParams;
        }
        private List<Dictionary<string, double>> GetUpCombos(List<KeyValuePair<string, ParameterRange>> ranges)
        {
            if (_comboUpCache == null)
            {
                _comboUpCache = new List<Dictionary<string, double>>();
                Traverse(ranges, 0, new Dictionary<string, double>(), _comboUpCache, new HashSet<string>(), true);
            }
            return _comboUpCache;
        }
        private List<Dictionary<string, double>> GetDownCombos(List<KeyValuePair<string, ParameterRange>> ranges)
        {
            // Only a single parameter with a nonzero Start gets a downward pass; the short-circuit
            // means ranges[0] is only read when there is exactly one range.
            if (ranges.Count > 1 || ranges[0].Value.Start == 0)
            {
                return new List<Dictionary<string, double>>();
            }
            if (_comboDownCache == null)
            {
                _comboDownCache = new List<Dictionary<string, double>>();
                Traverse(ranges, 0, new Dictionary<string, double>(), _comboDownCache, new HashSet<string>(), false);
            }
            return _comboDownCache;
        }
        private void Traverse(List<KeyValuePair<string, ParameterRange>> ranges, int pos,
            Dictionary<string, double> combo,
            List<Dictionary<string, double>> combos, HashSet<string> tried, bool up)
        {
            var spec = ranges[pos];
            var key = spec.Key;
            var value = spec.Value;
            double modeStart;
            // With Start set, the upward walk begins at Start and the downward walk one increment
            // below it, so the two passes never both run Start. Example: Start 5, Increment 1, Min
            // 0 and Max 10 give 5 to 10 upward and 4 to 0 downward. Without Start, the walk covers
            // Min to Max or Max to Min.
            if (value.Start > 0)
            {
                if (up)
                {
                    modeStart = value.Start;
                }
                else
                {
                    modeStart = value.Start - value.Increment;
                }
            }
            else
            {
                modeStart = up ? value.Min : value.Max;
            }
            var modeEnd = up ? value.Max : value.Min;
            // Negating the increment lets one loop serve both directions.
            var modeIncrement = up ? value.Increment : -value.Increment;
            // Steps are taken in decimal, since floating point steps can build up error and miss a
            // bound such as max by a small amount.
            for (var i = (decimal)modeStart; (up && i <= (decimal)modeEnd) || (!up && i >= (decimal)modeEnd); i += (decimal)modeIncrement)
            {
                // The shared combo dictionary is overwritten in place at this position, and deeper
                // positions are filled by recursion before a leaf copies it.
                combo[key] = (double)i;
                if (pos == ranges.Count - 1)
                {
                    // The text key of the full combo is sorted by name, and tried rejects any
                    // combo already added; the copy stops later overwrites from changing stored
                    // entries.
                    var comboKey = string.Join("_", combo.OrderBy(x => x.Key).Select(x => string.Format("{0}={1}", x.Key, x.Value)));
                    if (tried.Add(comboKey))
                    {
                        combos.Add(new Dictionary<string, double>(combo));
                    }
                }
                else
                {
                    // Recursion nests the loops in ranges order, so with a in 1..2 and b in 0..3
                    // the combos run a=1 with b=0..3, then a=2 with b=0..3.
                    Traverse(ranges, pos + 1, combo, combos, tried, up);
                }
            }
        }
    }
}
