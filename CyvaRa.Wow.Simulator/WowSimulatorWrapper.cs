/*
 * Simulate starts one long-running task per simulator. Each task claims an iteration through
 * TryStartIteration, runs it, merges its data into its own slot of datas and reports its metrics
 * through AddIteration. AddIteration may set the shared stop flag once the chosen metric's margin
 * of error is small enough. After every task ends, cancellation and timeout are checked, the
 * per-simulator data and trackers are combined, and a SimResult is built. Unit, spell and
 * learned-value data are added only with EnableReporting, and the log only with EnableLogging. All
 * public fields must be set before Simulate is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator
{
    /// <summary>
    /// Runs identical simulators, one per thread, until the error target, the iteration limit or
    /// the timeout is reached, and combines their iterations into one result.
    /// </summary>
    internal class WowSimulatorWrapper
    {
        /// <summary>
        /// Iterations needed before the margin of error is compared with the error target.
        /// </summary>
        private const int MIN_ERROR_ITERATIONS = 100;

        /// <summary>
        /// Simulators[0] supplies the sub spec and the action info, so the array needs at least one
        /// simulator.
        /// </summary>
        public WowSimulator[] Simulators;
        public int BaseDurationMs;
        /// <summary>
        /// A fraction of BaseDurationMs, not a percent.
        /// </summary>
        public double VaryPercent;
        public bool EnableReporting;
        public bool EnableLogging;
        public bool FailOnTimeout;
        /// <summary>
        /// Measured from the start of Simulate and checked only before an iteration starts, so an
        /// iteration already running can finish past it.
        /// </summary>
        public int TimeoutMs;
        /// <summary>
        /// Caps the iterations started by all simulators together, not by each one.
        /// </summary>
        public int MaxIterations;
        /// <summary>
        /// Margin of error of ErrorMetric as a percent of its average; -1 never stops early.
        /// </summary>
        public double ErrorTarget;
        /// <summary>
        /// Only Dps, Hps and Nps pick a tracker directly; any other value falls back to the tracker
        /// for the sub spec's role.
        /// </summary>
        public GearingStrategyMetrics ErrorMetric;
        public Dictionary<WowStats, double> GearStatOverrides;
        public int ItemLevelOverride;
        public double WeightedItemLevelOverride;
        public Dictionary<string, double> RotationParameterOverrides;
        public long CompileTimeMs;

        public SimResult Simulate(CancellationToken token)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Guards the counters, trackers, deaths, stop and timedOut, which every simulator task
            // reads and writes.
            object sync = new object();
            SubSpecs subSpec = Simulators[0].Character.SubSpec;
            bool isTank = subSpec.IsTank();

            MetricTracker dps = new MetricTracker();
            MetricTracker hps = new MetricTracker();
            MetricTracker nps = new MetricTracker();
            MetricTracker rawNps = new MetricTracker();
            MetricTracker tmi = new MetricTracker();
            MetricTracker hrps = new MetricTracker();
            MetricTracker allyDeaths = new MetricTracker();
            // Summed over all tank iterations and used with completed for the overall death
            // chance.
            double deaths = 0;
            int lustEarly = 0;
            int lustLate = 0;

            MetricTracker target;
            switch (ErrorMetric)
            {
                case GearingStrategyMetrics.Dps:
                    target = dps;
                    break;
                case GearingStrategyMetrics.Hps:
                    target = hps;
                    break;
                case GearingStrategyMetrics.Nps:
                    target = nps;
                    break;
                default:
                    target = subSpec.IsHealer() ? hps : isTank ? nps : dps;
                    break;
            }

            // started counts claimed iterations and completed counts finished ones; they differ
            // while iterations run or after one throws.
            int started = 0;
            int completed = 0;
            bool stop = false;
            bool timedOut = false;
            List<BaseEvent> log = null;
            Dictionary<int, string> logInfo = null;
            SimulationData[] datas = new SimulationData[Simulators.Length];

            bool TryStartIteration()
            {
                lock (sync)
                {
                    // Because started is checked and raised under the lock, the total never
                    // exceeds MaxIterations however many threads race. With a cap of 1000, the
                    // 1001st claim returns false on whichever thread makes it.
                    if (stop || token.IsCancellationRequested || started >= MaxIterations)
                    {
                        return false;
                    }
                    // Setting stop ends the other threads at their next claim; timedOut keeps a
                    // timeout apart from reaching the error target.
                    if (watch.ElapsedMilliseconds >= TimeoutMs)
                    {
                        timedOut = true;
                        stop = true;
                        return false;
                    }
                    started++;
                    return true;
                }
            }

            void AddIteration(WowSimulator sim)
            {
                lock (sync)
                {
                    dps.AddValue(sim.Dps);
                    hps.AddValue(sim.Hps);
                    hrps.AddValue(sim.Hrps);
                    allyDeaths.AddValue(sim.AllyDeaths);
                    if (isTank)
                    {
                        // Per iteration the death chance is that of one fight, so the tracker
                        // gives the spread of Nps; its average is taken from the totals below.
                        rawNps.AddValue(sim.Nps);
                        nps.AddValue(WowSimulator.CalculateNps(sim.Nps, WowSimulator.CalculateDeathChance(sim.Deaths, 1)));
                        tmi.AddValue(sim.Tmi);
                        deaths += sim.Deaths;
                    }
                    if (sim.BloodlustEarly)
                    {
                        lustEarly++;
                    }
                    if (sim.BloodlustLate)
                    {
                        lustLate++;
                    }
                    completed++;

                    // From the hundredth iteration on, stats are recomputed after every iteration.
                    // With an average of 50000 and ErrorTarget 0.1, the run stops once the error
                    // is at most 50. Iterations already running still finish and are counted.
                    if (completed >= MIN_ERROR_ITERATIONS)
                    {
                        target.CalculateStats();
                        if (target.Error <= Math.Abs(target.Avg) * ErrorTarget / 100.0)
                        {
                            stop = true;
                        }
                    }
                }
            }

            void RunSimulator(int index)
            {
                WowSimulator sim = Simulators[index];
                // Only this thread writes datas[index], so combining into it needs no lock.
                SimulationData data = new SimulationData();
                datas[index] = data;
                // The override dictionaries are shared by reference with every simulator.
                sim.GearStatOverrides = GearStatOverrides;
                sim.ItemLevelOverride = ItemLevelOverride;
                sim.WeightedItemLevelOverride = WeightedItemLevelOverride;
                sim.RotationParameterOverrides = RotationParameterOverrides;
                sim.IsReportEnabled = EnableReporting;
                try
                {
                    // The duration uses an even draw. With a base of 300000, VaryPercent 0.2 and
                    // NextDouble 0.75, the factor is 1 + 0.2 × 0.5 and the fight lasts 330000 ms.
                    while (TryStartIteration())
                    {
                        // The length is drawn evenly within plus or minus VaryPercent of the base.
                        sim.DurationMs = sim.FixedLength ? BaseDurationMs :
                            (int)Math.Round(BaseDurationMs * (1 + VaryPercent * (2 * sim.Rng.NextDouble() - 1)));
                        // Only the first iteration of the first simulator is logged.
                        sim.IsLoggingEnabled = EnableLogging && index == 0 && log == null;
                        sim.Run();
                        if (sim.IsLoggingEnabled)
                        {
                            // Only simulator 0's thread writes log, so once it is set no later
                            // iteration logs.
                            log = sim.Log;
                            logInfo = sim.LogInfo;
                        }
                        data.Combine(sim.Data);
                        AddIteration(sim);
                    }
                }
                catch
                {
                    // Stops the other simulators after their current iteration; the rethrow makes
                    // Task.WaitAll throw an AggregateException.
                    lock (sync)
                    {
                        stop = true;
                    }
                    throw;
                }
            }

            Task[] tasks = new Task[Simulators.Length];
            for (int i = 0; i < tasks.Length; i++)
            {
                int index = i;
                // CancellationToken.None lets every task start, since RunSimulator watches the
                // token itself. LongRunning hints that each task should get its own thread.
                tasks[i] = Task.Factory.StartNew(() => RunSimulator(index), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            Task.WaitAll(tasks);

            // Cancellation is reported ahead of a timeout, and both only after all tasks have
            // finished.
            token.ThrowIfCancellationRequested();
            if (timedOut && FailOnTimeout)
            {
                throw new ChillTimeoutException($"The simulation did not reach the error target within {TimeoutMs} ms.");
            }

            SimulationData total = new SimulationData();
            foreach (SimulationData data in datas)
            {
                total.Combine(data);
            }

            // Final stats over all iterations, including the trackers never checked during the
            // run.
            foreach (MetricTracker tracker in new[] { dps, hps, nps, rawNps, tmi, hrps, allyDeaths })
            {
                tracker.CalculateStats();
            }

            watch.Stop();
            // Dps, MarginOfError and StdDev come from the dps tracker whatever ErrorMetric is. For
            // the bloodlust flags, 51 of 101 iterations gives 102 > 101 and true, while exactly
            // half gives false.
            SimResult result = new SimResult
            {
                Dps = dps.Avg,
                MarginOfError = dps.Error,
                StdDev = dps.StdDev,
                DpsMax = dps.Max,
                Hps = hps.Avg,
                HpsMarginOfError = hps.Error,
                HpsStdDev = hps.StdDev,
                Tmi = tmi.Avg,
                TmiMarginOfError = tmi.Error,
                TmiStdDev = tmi.StdDev,
                RawNps = rawNps.Avg,
                RawNpsError = rawNps.Error,
                RawNpsStdDev = rawNps.StdDev,
                NpsMarginOfError = nps.Error,
                NpsStdDev = nps.StdDev,
                Hrps = hrps.Avg,
                AllyDeaths = allyDeaths.Avg,
                Iterations = completed,
                TimeMs = watch.ElapsedMilliseconds,
                CompileTimeMs = CompileTimeMs,
                FightLengthSec = total.FightLength / (double)total.Iterations / 1000.0,
                // A bloodlust flag holds when it was set in most iterations.
                BloodlustEarly = lustEarly * 2 > completed,
                BloodlustLate = lustLate * 2 > completed,
                GearStatOverrides = GearStatOverrides == null ? null : new Dictionary<WowStats, double>(GearStatOverrides),
                GearStats = total.GearStats,
                PlayerStats = total.PlayerStats
            };
            // Nps is taken from the raw average and the death chance over all iterations, not from
            // the nps tracker's per-iteration values; for other roles Nps is left unset.
            if (isTank)
            {
                result.DeathChance = WowSimulator.CalculateDeathChance(deaths, completed);
                result.Nps = WowSimulator.CalculateNps(rawNps.Avg, result.DeathChance);
            }

            if (EnableReporting)
            {
                // When several simulators know a unit or spell id, TryAdd keeps the first one
                // seen.
                result.Units = new Dictionary<int, UnitIdentifier>();
                result.Spells = new Dictionary<int, SpellIdentifier>();
                foreach (WowSimulator sim in Simulators)
                {
                    foreach (KeyValuePair<int, UnitIdentifier> kvp in sim.Units)
                    {
                        result.Units.TryAdd(kvp.Key, kvp.Value);
                    }
                    foreach (KeyValuePair<int, SpellIdentifier> kvp in sim.Spells)
                    {
                        result.Spells.TryAdd(kvp.Key, kvp.Value);
                    }
                    // Learned values are kept per simulator across its iterations; they are
                    // cloned so the final averaging leaves the simulators' trackers alone.
                    foreach (KeyValuePair<string, MetricTracker> kvp in sim.GetLearnedValueMetrics())
                    {
                        if (total.LearnedValueMetrics.TryGetValue(kvp.Key, out MetricTracker tracker))
                        {
                            tracker.Combine(kvp.Value);
                        }
                        else
                        {
                            total.LearnedValueMetrics[kvp.Key] = kvp.Value.Clone();
                        }
                    }
                }
                // Action info is read from the first simulator alone, and GetFinalResult runs only
                // after every simulator's learned values are merged into total.
                Simulators[0].GetActionInfo(total);
                total.GetFinalResult(result);
            }

            if (EnableLogging)
            {
                // Stays null when simulator 0 never ran an iteration.
                result.Log = log;
                result.LogInfo = logInfo;
            }

            return result;
        }
    }
}
