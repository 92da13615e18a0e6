/*
 * Rotation action that writes diagnostic output to the simulator log. Depending on its configured
 * type, it prints every player stat, the value of a named rotation parameter, or the state of a
 * named damage-over-time, heal-over-time or timer effect. The constructor copies the type, id and
 * name from the parsed rotation JSON. CanExecute decides whether the action may run, and Execute
 * dispatches to exactly one printer. Stat values come from compiled formulas in the parser context
 * whose names are the stat name prefixed with "Total"; PrintStats caches these per stat, while the
 * static GetStats and GetStat compile them anew on every call.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Parser;

namespace CyvaRa.Wow.Simulator
{
    internal class DebugAction : WowSimulatorActionBase
    {
        public string Id { get; set; }
        public DebugActionTypes Type { get; private set; }

        /// <summary>
        /// Taken from the JSON SwitchName field. It is the effect name that PrintPeriodic looks up,
        /// the parameter name that PrintParameter reads, and the event key both of them log under.
        /// </summary>
        private readonly string _paramName;
        /// <summary>
        /// Per-stat cache of compiled stat formulas, filled lazily by PrintStats. Reset leaves it
        /// untouched, so compiled delegates persist for the action's lifetime. A stat with no
        /// formula is cached as the zero function. A stat whose compile threw is not cached, so it
        /// is retried on the next print.
        /// </summary>
        private Dictionary<WowStats, Func<WowSimulator, double>> _statFuncs = new Dictionary<WowStats, Func<WowSimulator, double>>();

        public DebugAction(WowSimulator sim, RotationActionJson json) : base(sim)
        {
            Type = json.Debug;
            Id = json.DebugId;
            _paramName = json.SwitchName;
        }

        public override bool CanExecute(PetInstanceTask pet)
        {
            // Runs whenever logging is on. With logging off, only a PrintStats action can run, and
            // only while the simulation clock is at or below zero, so the starting stats can be
            // printed without enabling full logging.
            return _sim.IsLoggingEnabled || (Type == DebugActionTypes.PrintStats && !(_sim.CurrentTimeMs > 0));
        }

        public override void Execute()
        {
            switch (Type)
            {
                case DebugActionTypes.PrintStats:
                    PrintStats();
                    break;
                case DebugActionTypes.PrintParameter:
                    PrintParameter();
                    break;
                case DebugActionTypes.PrintPeriodic:
                    PrintPeriodic();
                    break;
                // Any other type produces no output.
                default:
                    break;
            }
        }

        private void PrintPeriodic()
        {
            // Effects are looked up by the unit that applied them: the current source task if
            // there is one, otherwise the player.
            var refUnitId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;

            _sim.LogInfoEvent(_paramName, $"{_paramName} current state:");

            PeriodicEffect per = null;

            // Lookup order is a DoT on the current NPC target, then a HoT on the current ally,
            // then a simulator-wide timer by name. The first match is printed, and the later
            // sources are skipped because per is already set.
            if (_sim.CurrentNpcTask != null)
            {
                var dot = _sim.CurrentNpcTask.GetDot(refUnitId, _paramName);
                if (dot != null)
                {
                    per = dot;
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotStack(_paramName):F2} {nameof(_sim.DotStack)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotMaxStack(_paramName):F2} {nameof(_sim.DotMaxStack)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotTickDamage(_paramName):F2} {nameof(_sim.DotTickDamage)}");
                    _sim.LogInfoEvent(_paramName, $"{dot.DamageRemaining():F2} {nameof(dot.DamageRemaining)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotRemainingSec(_paramName):F2} {nameof(_sim.DotRemainingSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotDurationSec(_paramName):F2} {nameof(_sim.DotDurationSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotTotalDurationSec(_paramName):F2} {nameof(_sim.DotTotalDurationSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.CanRefreshDot(_paramName)} {nameof(_sim.CanRefreshDot)}");
                    _sim.LogInfoEvent(_paramName, $"{dot.MasterCurrentTick()} TickNumber");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotNextTickSec(_paramName)} {nameof(_sim.DotNextTickSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotIntervalSec(_paramName)} {nameof(_sim.DotIntervalSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotTicksDone(_paramName)} {nameof(_sim.DotTicksDone)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.DotExtendCount(_paramName)} {nameof(_sim.DotExtendCount)}");
                }
            }

            if (per == null && _sim.CurrentAllyTask != null)
            {
                var hot = _sim.CurrentAllyTask.GetHot(refUnitId, _paramName);
                if (hot != null)
                {
                    per = hot;
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotStack(_paramName):F2} {nameof(_sim.HotStack)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotMaxStack(_paramName):F2} {nameof(_sim.HotMaxStack)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotTickHealing(_paramName):F2} {nameof(_sim.HotTickHealing)}");
                    _sim.LogInfoEvent(_paramName, $"{hot.HealingRemaining():F2} {nameof(hot.HealingRemaining)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotRemainingSec(_paramName):F2} {nameof(_sim.HotRemainingSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotDurationSec(_paramName):F2} {nameof(_sim.HotDurationSec)}");
                    _sim.LogInfoEvent(_paramName, $"{hot.MasterDurationMs():F2} TotalDurationMs");
                    _sim.LogInfoEvent(_paramName, $"{_sim.CanRefreshHot(_paramName)} {nameof(_sim.CanRefreshHot)}");
                    _sim.LogInfoEvent(_paramName, $"{hot.MasterCurrentTick()} TickNumber");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotNextTickSec(_paramName)} {nameof(_sim.HotNextTickSec)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.HotIntervalSec(_paramName)} {nameof(_sim.HotIntervalSec)}");
                    _sim.LogInfoEvent(_paramName, $"{hot.MasterTicksDone()} TicksDone");
                    _sim.LogInfoEvent(_paramName, $"{hot.MasterExtendCount()} ExtendCount");
                }
            }

            if (per == null)
            {
                // Timers are matched by name alone, without the unit id used for DoTs and HoTs.
                if (_sim.TimerEffects.TryGetValue(_paramName, out var timer))
                {
                    per = timer;
                    _sim.LogInfoEvent(_paramName, $"{timer.Stack} Stack");
                    _sim.LogInfoEvent(_paramName, $"{timer.MaxStacks} MaxStacks");
                    _sim.LogInfoEvent(_paramName, $"{_sim.TimerSecRemaining(_paramName):F2} {nameof(_sim.TimerSecRemaining)}");
                    _sim.LogInfoEvent(_paramName, $"{timer.GetDurationSec():F2} DurationSec");
                    _sim.LogInfoEvent(_paramName, $"{timer.MasterDurationMs():F2} TotalDurationMs");
                    _sim.LogInfoEvent(_paramName, $"{timer.CanRefresh()} {nameof(timer.CanRefresh)}");
                    _sim.LogInfoEvent(_paramName, $"{_sim.TimerTickNumber(_paramName)} {nameof(_sim.TimerTickNumber)}");
                    _sim.LogInfoEvent(_paramName, $"{timer.MasterNextTickMs()} NextTickMs");
                    _sim.LogInfoEvent(_paramName, $"{timer.GetIntervalMs()} IntervalMs");
                    _sim.LogInfoEvent(_paramName, $"{timer.MasterTicksDone()} TicksDone");
                    _sim.LogInfoEvent(_paramName, $"{timer.MasterExtendCount()} ExtendCount");
                }
            }

            // When no effect matched, only the header line above has been logged.
            if (per != null)
            {
                _sim.LogInfoEvent(_paramName, $"{per.IsActive} {nameof(PeriodicEffect.IsActive)}");
            }
        }

        private void PrintParameter()
        {
            // Logs the ToString result of whatever RotationParameter returns for the name.
            _sim.LogInfoEvent(_paramName, _sim.RotationParameter(_paramName).ToString());
        }

        private void PrintStats()
        {
            _sim.LogInfoEvent("", "current stats:");
            foreach (var s in TrEnum.GetValues<WowStats>())
            {
                double v;

                // The aggregate entries are not printed.
                if (s == WowStats.AllStats || s == WowStats.AllRatings)
                    continue;

                // The four rating multipliers have no Total formula and are read from the player
                // instead.
                if (s == WowStats.CritRatingMultiplier || s == WowStats.HasteRatingMultiplier || s == WowStats.MasteryRatingMultiplier || s == WowStats.VersatilityRatingMultiplier)
                {
                    v = _sim.Player.StatMultiplier(s);
                }
                else
                {
                    if (_statFuncs.TryGetValue(s, out var func) == false)
                    {
                        // A stat with no registered formula gets the zero function and prints as
                        // 0.0000.
                        if (_sim.Parser.Context.FunctionInfo.TryGetValue("Total" + s, out var info) == false)
                        {
                            func = _statFuncs[s] = FormulaParser.ZeroDouble;
                        }
                        else
                        {
                            try
                            {
                                // Compiles the stored expression into a delegate that takes the
                                // simulator. The cast fails if the lambda has another signature,
                                // and the catch below handles that case as well.
                                func = _statFuncs[s] = (Func<WowSimulator, double>)info.Lambda.Compile();
                            }
                            catch
                            {
                                _sim.LogInfoEvent("", $"could not calculate {s}");
                                // The failed stat is logged and skipped, and nothing is stored in
                                // the cache.
                                continue;
                            }
                        }
                    }
                    v = func(_sim);
                }
                // Values are printed with four decimals, right-aligned in a 12-character column;
                // for example, 1234.5 becomes "   1234.5000".
                _sim.LogInfoEvent("", $"  {v.ToString("F4").PadLeft(12)} {s}");
            }
        }

        /// <summary>
        /// There is no per-run state to clear; the formula cache is kept.
        /// </summary>
        public override void Reset()
        {

        }

        /// <summary>
        /// Collects the same values as PrintStats into a dictionary, also skipping None, but
        /// without caching. Each formula is compiled on every call, and a failing compile or cast
        /// is not caught, so it propagates to the caller.
        /// </summary>
        public static Dictionary<WowStats, double> GetStats(WowSimulator sim)
        {
            var stats = new Dictionary<WowStats, double>();

            foreach (var s in TrEnum.GetValues<WowStats>())
            {
                if (s == WowStats.None || s == WowStats.AllStats || s == WowStats.AllRatings)
                    continue;

                if (s == WowStats.CritRatingMultiplier || s == WowStats.HasteRatingMultiplier || s == WowStats.MasteryRatingMultiplier || s == WowStats.VersatilityRatingMultiplier)
                {
                    // The multiplier is read from the player directly and stored.
                    stats[s] = sim.Player.StatMultiplier(s);
                }
                else
                {
                    Func<WowSimulator, double> func;
                    if (sim.Parser.Context.FunctionInfo.TryGetValue("Total" + s, out var info) == false)
                    {
                        func = FormulaParser.ZeroDouble;
                    }
                    else
                    {
                        func = (Func<WowSimulator, double>)info.Lambda.Compile();
                    }
                    stats[s] = func(sim);
                }
            }

            return stats;
        }

        /// <summary>
        /// Evaluates one stat through its Total formula, compiling it on each call, and returns 0
        /// when no formula exists. Rating multipliers are not special-cased here, so they also go
        /// through the formula lookup.
        /// </summary>
        public static double GetStat(WowStats stat, WowSimulator sim)
        {
            if (sim.Parser.Context.FunctionInfo.TryGetValue("Total" + stat, out var info) == false)
            {
                return 0;
            }

            Func<WowSimulator, double> func = (Func<WowSimulator, double>)info.Lambda.Compile();

            return func(sim);
        }
    }
}
