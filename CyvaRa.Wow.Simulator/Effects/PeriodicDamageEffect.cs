/*
 * Models a damage-over-time effect. A master instance attached to the spell does no damage itself:
 * on Execute it finds or creates a per-target clone for each present NPC, keyed by source id and
 * Name, and runs that clone. Each clone owns its own timing, stacks, damage values and TickTask,
 * while sharing the master's DamageEffect and proc lists. Apply works out interval, duration and
 * tick count from parsed formulas, then branches on the refresh type. TickTask fires Tick, which
 * deals TickDamage and calls ScheduleNextTick to reschedule or remove. State read by other code
 * goes through an optional DotSnapshot frozen at the simulator's snapshot cutoff, so mutators call
 * TakeSnapshot before changing state and UpdateState afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects {
    class PeriodicDamageEffect : DamageEffectBase {
        /// <summary>
        /// Reset and removal set this to 0. Refreshes and AddStacks cap it at _maxStacks, while a
        /// fresh application raises it to at least _minStacks.
        /// </summary>
        public int Stack { get; private set; }
        public int MaxStacks { get { return _maxStacks; } }
        public DamageEffect TickEffect { get { return _tickEffect; } }

        private PeriodicRefreshTypes _refreshType;
        /// <summary>
        /// Handle to the tick damage formula, taken from the tick effect and evaluated through
        /// _sim.ExecuteDoubleFormula.
        /// </summary>
        private int _funcDamage;
        private bool _tickImmediate;
        /// <summary>
        /// When set, Apply evaluates the tick damage once and every tick reuses it. Otherwise
        /// TickDamage evaluates the formula live on each tick.
        /// </summary>
        private bool _snapshotDamage;
        private bool _appendDamage;
        private bool _snapshotInterval;
        /// <summary>
        /// Divisor applied to formula intervals by GetIntervalMs after Accelerate. Apply and
        /// ResetState restore the neutral value 1.
        /// </summary>
        private double _accelerationFactor;
        private int _minStacks;
        private int _maxStacks;
        private bool _scalesWithStacks;

        /// <summary>
        /// A value of -1 means the JSON gave no duration. Many branches then end the DoT by tick
        /// count, or measure time to the scheduled tick, instead of using _finishMs.
        /// </summary>
        private int _funcDurationMs = -1;
        private int _durationMs;
        private int _appliedMs;
        private int _lastTickMs;
        private double _tickDamage;
        private int _funcIntervalMs = -1;
        private int _tickInterval;
        private int _funcFirstIntervalMs = -1;
        /// <summary>
        /// Fraction of a normal tick that the next tick deals. Replace uses it to scale a shortened
        /// final tick, and 1 means a full tick.
        /// </summary>
        private double _nextTickMultiplier;
        /// <summary>
        /// Absolute simulator time at which the DoT ends. ResetState sets it to -1, which
        /// Accelerate treats as no finish time.
        /// </summary>
        private int _finishMs;
        private TargetModeInfo _targetInfo;
        private int _funcTickCount = -1;
        private int _ticks;
        private int _ticksDone;
        /// <summary>
        /// Absolute time of each tick, used only when no interval formula exists. The ticks are
        /// spread evenly over the duration.
        /// </summary>
        private int[] _tickTimes;
        private int _funcStartStack = -1;
        private TickTask _tickTask;
        private DamageEffect _tickEffect;
        /// <summary>
        /// Per-tick damage for the Roll refresh type, indexed by _ticksDone, so leftover damage
        /// from a refresh can be folded into later ticks.
        /// </summary>
        private double[] _rollingTicks;
        private Proc[] _appliedProcs;
        private Proc[] _removedProcs;
        private Proc[] _refreshProcs;
        /// <summary>
        /// True only on the instance built by the constructor. Clone clears it, which makes Execute
        /// apply instead of fanning out to targets.
        /// </summary>
        private bool _isMaster;
        private int _funcStacksPerApplication = -1;
        /// <summary>
        /// Number of Extend calls per effect id since the last Apply. LogAura reports the count as
        /// the aura event amount.
        /// </summary>
        public Dictionary<int, int> ExtendCounts = new Dictionary<int, int>();
        public int CacheBitWidth;
        public ulong CacheBitMask;
        public int CacheBit = -1;

        private DotSnapshot _snapshot;

        public PeriodicDamageEffect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell) {
            Initialize();
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares _tickEffect and the proc
        /// arrays with the master. The TickTask and ExtendCounts hold per-DoT state and therefore
        /// get fresh instances. _isMaster is cleared before Reset, so OnReset leaves the shared
        /// tick effect alone.
        /// </summary>
        private PeriodicDamageEffect Clone() {
            var clone = (PeriodicDamageEffect)MemberwiseClone();
            CloneBase(clone);
            clone._isMaster = false;
            clone._tickTask = new TickTask(clone._sim, clone);
            clone.ExtendCounts = new Dictionary<int, int>();
            clone.Reset();
            return clone;
        }

        protected override void OnInitialize() {
            Identifier.IsPeriodic = true;
            _isMaster = true;
            _tickEffect = new DamageEffect(_sim, Json, Spell) {
                IsPeriodic = true
            };
            _tickTask = new TickTask(_sim, this);
            _refreshType = Json.PeriodicRefreshType;
            // Roll and Legacy always snapshot, because both spread fixed per-tick amounts across
            // the ticks and cannot use a live formula.
            _snapshotDamage = Json.SnapshotDamage
                || _refreshType == PeriodicRefreshTypes.Roll
                || _refreshType == PeriodicRefreshTypes.Legacy;
            _snapshotInterval = _refreshType == PeriodicRefreshTypes.Roll || _refreshType == PeriodicRefreshTypes.Legacy;
            _appendDamage = Json.AppendDamage;
            _tickImmediate = Json.TickImmediately;
            _funcDamage = _tickEffect.DamageFunc;
            if (Json.DurationSec != null) {
                // Each time formula passes through ModifyFormulaBySpellSpeed before it is parsed
                // into a millisecond formula handle. The same pattern repeats for interval and
                // first interval.
                var durationFormula = SpellAction.ModifyFormulaBySpellSpeed("DurationSec", Json.DurationSec);
                _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(
                    Spell?.Json.Name,
                    "DurationSec",
                    durationFormula,
                    null,
                    null,
                    null);
            }
            if (Json.IntervalSec != null) {
                var intervalFormula = SpellAction.ModifyFormulaBySpellSpeed("IntervalSec", Json.IntervalSec);
                _funcIntervalMs = _sim.Parser.ParseSecFormulaAsMs(
                    Spell?.Json.Name,
                    "IntervalSec",
                    intervalFormula,
                    null,
                    null,
                    null);
            }
            if (Json.FirstIntervalSec != null) {
                var firstFormula = SpellAction.ModifyFormulaBySpellSpeed("FirstIntervalSec", Json.FirstIntervalSec);
                _funcFirstIntervalMs = _sim.Parser.ParseSecFormulaAsMs(
                    Spell?.Json.Name,
                    "FirstIntervalSec",
                    firstFormula,
                    null,
                    null,
                    null);
            }
            if (Json.Ticks != null) {
                _funcTickCount = _sim.Parser.ParseDoubleFormula(
                    Spell?.Json.Name,
                    "Ticks",
                    Json.Ticks,
                    null);
            }
            // MinStacks and MaxStacks are evaluated once, at initialization, rather than per
            // application. Min is floored at 0 and max at 1, so a MaxStacks formula returning 0
            // still allows one stack.
            _minStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MinStacks", Json.MinStacks)(_sim);
            _minStacks = Math.Max(_minStacks, 0);
            _maxStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MaxStacks", Json.MaxStacks)(_sim);
            _maxStacks = Math.Max(_maxStacks, 1);
            if (Json.StartStacks != null) {
                _funcStartStack = _sim.Parser.ParseDoubleFormula(
                    Spell?.Json.Name,
                    "StartStacks",
                    Json.StartStacks,
                    null);
            }
            _scalesWithStacks = Json.ScalesWithStacks;
            if (Json.StacksPerApplication != null) {
                _funcStacksPerApplication = _sim.Parser.ParseDoubleFormula(
                    Spell?.Json.Name,
                    "StacksPerApplication",
                    Json.StacksPerApplication,
                    null);
            }
            _targetInfo = TargetModeInfo.CreateForTarget(Spell, Json, _sim);
        }

        /// <summary>
        /// Registers a proc under one of three DoT lifecycle triggers. Any other trigger type
        /// throws, so callers must route other triggers elsewhere.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type) {
            switch (type) {
                case ProcTriggerTypes.DotApplied:
                    AddProc(proc, ref _appliedProcs);
                    break;
                case ProcTriggerTypes.DotRemoved:
                    AddProc(proc, ref _removedProcs);
                    break;
                case ProcTriggerTypes.DotRefreshed:
                    AddProc(proc, ref _refreshProcs);
                    break;
                default:
                    throw new ChillFormatException("The specified proc trigger type is not implemented for spell periodic damage effects: " + type);
            }
        }

        #region Base methods
        /// <summary>
        /// Radius targeting is delegated to the shared tick effect, which carries the JSON
        /// targeting data.
        /// </summary>
        public override List<NpcTask> TargetsInRadius() {
            return _tickEffect.TargetsInRadius();
        }

        /// <summary>
        /// Only the master resets _tickEffect, because every clone holds the same instance.
        /// </summary>
        protected override void OnReset() {
            ResetState();
            IsActive = false;
            Stack = 0;
            ExtendCounts.Clear();
            _snapshot = null;
            _tickTask.Reset();
            if (_isMaster) {
                _tickEffect.Reset();
            }
        }

        /// <summary>
        /// Returns timing and damage fields to their neutral values. The multiplier and
        /// acceleration factor go to 1 so the next formula evaluations are unscaled.
        /// </summary>
        private void ResetState() {
            _finishMs = -1;
            _durationMs = 0;
            _appliedMs = 0;
            _lastTickMs = 0;
            _rollingTicks = null;
            _tickDamage = 0;
            _tickInterval = 0;
            _nextTickMultiplier = 1;
            _ticksDone = 0;
            _ticks = 0;
            _tickTimes = null;
            _accelerationFactor = 1;
        }

        /// <summary>
        /// Gets the dot this spell has applied to the given target, creating one if it doesn't exist.
        /// </summary>
        private PeriodicDamageEffect GetTargetDot(PetInstanceTask source, NpcTask target) {
            // Damage without a pet source is keyed by the player's id. Because a missing DoT is
            // created here, this method never returns null.
            var sourceId = source == null ? _sim.Player.Id : source.Id;
            var dot = target.GetDot(sourceId, Name);
            if (dot == null) {
                dot = Clone();
                dot.Source = source;
                dot.Target = target;
                target.AddDot(sourceId, dot);
            }
            return dot;
        }

        public override void Execute() {
            // Master DoTs exist on the player. If this is the master dot, get (or create) the DoT on
            // each present target and execute it there.
            if (_isMaster) {
                foreach (var npc in _targetInfo.GetNpcs()) {
                    // NPCs that are not present are skipped entirely, and no clone is created for
                    // them.
                    if (npc.IsPresent) {
                        var dot = GetTargetDot(_sim.CurrentSourceTask, npc);
                        dot.Execute();
                    }
                }
            } else {
                // Otherwise, this is an actual DoT on the NPC for the current target, so apply.
                base.Execute();
            }
        }

        /// <summary>
        /// Every application on a target clone goes through Apply.
        /// </summary>
        protected override void OnExecute() {
            Apply();
        }
        #endregion

        #region Public members (non-snapshotted)
        /// <summary>
        /// Returns the snapshotted value when a snapshot for the current cutoff exists, otherwise
        /// the live value. GetStacks and GetTimeRemainingSec follow the same rule.
        /// </summary>
        public bool GetIsActive() {
            var snapshot = GetSnapshot();
            return snapshot != null ? snapshot.IsActive : IsActive;
        }

        public int GetStacks() {
            var snapshot = GetSnapshot();
            return snapshot != null ? snapshot.Stack : Stack;
        }

        public double GetTimeRemainingSec() {
            var snapshot = GetSnapshot();
            if (snapshot != null) {
                return snapshot.TimeRemainingMs / 1000d;
            }
            // With no duration formula, the remaining time runs to the next scheduled tick. For
            // example, a tick at 12000 ms with the time now 10500 ms gives 1.5 s.
            if (_funcDurationMs == -1) {
                return IsActive ? (_tickTask.ScheduledTimeMs - _sim.CurrentTimeMs) / 1000d : 0;
            }
            return IsActive ? (_finishMs - _sim.CurrentTimeMs) / 1000d : 0;
        }

        /// <summary>
        /// Without a duration formula, the duration is the interval times the tick count. For
        /// example, 2000 ms × 5 ticks gives 10 s. Convert.ToInt32 rounds the count to the nearest
        /// even integer on ties, and the count is floored at 1.
        /// </summary>
        public double GetDurationSec() {
            if (_funcDurationMs == -1) {
                if (_funcIntervalMs != -1 && _funcTickCount != -1) {
                    var intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
                    var count = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTickCount)), 1);
                    return (intervalMs * count) / 1000d;
                }
                throw new ChillFormatException("A DoT must have a duration, or an interval and tick count in order to calculate its duration.");
            }
            return _sim.ExecuteIntFormula(_funcDurationMs) / 1000d;
        }
        #endregion

        #region Snapshot members
        /// <summary>
        /// Takes a snapshot of this dot if one does not already exist for this time.
        /// </summary>
        private void TakeSnapshot() {
            // A snapshot taken at an earlier cutoff is discarded first. No snapshot is taken when
            // the cutoff is 0 or not yet reached. Only the first call per cutoff records state, so
            // callers must invoke this before mutating, or the snapshot would hold post-change
            // values.
            if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs) {
                _snapshot = null;
            }
            if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs) {
                return;
            }
            if (_snapshot == null) {
                _snapshot = new DotSnapshot {
                    TimeMs = _sim.SnapshotCutoffMs,
                    IsActive = IsActive,
                    Stack = Stack
                };
                if (_funcDurationMs == -1) {
                    _snapshot.TimeRemainingMs = IsActive ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs : 0;
                } else {
                    _snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;
                }
            }
        }

        /// <summary>
        /// Gets the snapshot state for this DoT, or null if there is no snapshot active.
        /// </summary>
        private DotSnapshot GetSnapshot() {
            // Returns null unless snapshots are enabled and the stored snapshot belongs to the
            // current cutoff.
            if (!_sim.UseSnapshots || _snapshot == null || _snapshot.TimeMs != _sim.SnapshotCutoffMs) {
                return null;
            }
            return _snapshot;
        }

        /// <summary>
        /// Updates the snapshot state (usually when a proc causes the state to change after calculations have happened
        /// for the player).
        /// </summary>
        private void UpdateState() {
            // The snapshot is left unchanged while the simulator is in an unpredictable event, the
            // kind TickTask marks itself as. Target.UpdateDot runs in every case.
            if (_snapshot != null && !_sim.InUnpredictableEvent) {
                _snapshot.IsActive = IsActive;
                _snapshot.Stack = Stack;
                if (_funcDurationMs == -1) {
                    _snapshot.TimeRemainingMs = IsActive
                        ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs
                        : 0;
                } else {
                    _snapshot.TimeRemainingMs = IsActive
                        ? _finishMs - _sim.SnapshotCutoffMs
                        : 0;
                }
            }
            Target.UpdateDot(this);
        }
        #endregion

        #region Internal logic
        /// <summary>
        /// DoTs without a duration can be refreshed only when inactive. Replace DoTs can also be
        /// refreshed once less than 30% of the duration is left. For example, 4000 ms left of 15000
        /// ms gives 0.27, which allows a refresh.
        /// </summary>
        public bool CanRefresh() {
            if (_funcDurationMs == -1) {
                return !IsActive;
            }
            if (_refreshType == PeriodicRefreshTypes.Replace) {
                return !IsActive || (double)(_finishMs - _sim.CurrentTimeMs) / _durationMs < 0.3;
            }
            return !IsActive;
        }

        /// <summary>
        /// Called when the player has a proc that extends this DoT (proc from this spell
        /// is executed).
        /// </summary>
        public void Extend(int ms, bool alignToTick, int effectId) {
            if (!IsActive) {
                return;
            }
            if (_refreshType == PeriodicRefreshTypes.Roll) {
                throw new ChillInvalidOperationException(string.Format("Rolling DoTs do not support extending: {0}", Name));
            }
            if (_funcDurationMs == -1) {
                throw new ChillFormatException(string.Format("DoTs without a defined duration do not support extending: {0}", Name));
            }

            // The count is incremented before the removal branch, so the log below can read
            // ExtendCounts[effectId] on either path.
            ExtendCounts.IncrementItem(effectId);
            var oldFinishMs = _finishMs;
            var newFinishMs = _finishMs + ms;
            if (newFinishMs <= _sim.CurrentTimeMs) {
                RemoveInternal(false);
            } else {
                TakeSnapshot();
                _finishMs = newFinishMs;
                var interval = GetIntervalMs();
                var tickTime = _tickTask.ScheduledTimeMs;
                // SimulatorTask.NOT_SCHEDULED means the tick task is not scheduled. The next tick is then taken as
                // one interval after the last tick.
                if (tickTime == SimulatorTask.NOT_SCHEDULED) {
                    tickTime = _lastTickMs + interval;
                }
                if (alignToTick) {
                    // Rounds the new finish to whichever tick boundary is nearer. Example: ticks
                    // at 1000 and then every 3000, finish at 8200: 2 intervals fit, giving
                    // boundaries 7000 and 10000. 7000 is nearer, so the finish becomes 7000. The
                    // interval comes from GetIntervalMs for every refresh type.
                    var ticksBefore = Math.Max(0, _finishMs - tickTime) / interval;
                    var tickTimeBefore = (tickTime + (interval * ticksBefore));
                    var tickTimeAfter = tickTimeBefore + interval;
                    if (tickTimeBefore <= _finishMs && _finishMs - tickTimeBefore < tickTimeAfter - _finishMs) {
                        _finishMs = tickTimeBefore;
                    } else {
                        _finishMs = tickTimeAfter;
                    }
                    // After alignment, ms is recomputed as the real change in finish time, so the
                    // log reports the actual extension.
                    ms = _finishMs - oldFinishMs;
                }
                _nextTickMultiplier = 1;
                // When the next tick now falls after the finish, the last tick is scaled by how
                // much of an interval it covers. For example, last tick 6000, interval 3000 and
                // finish 7500 give a multiplier of 0.5.
                if (_refreshType == PeriodicRefreshTypes.Replace && tickTime > _finishMs) {
                    _nextTickMultiplier = (double)(_finishMs - _lastTickMs) / interval;
                }
                UpdateState();
            }
            if (_sim.IsLoggingEnabled) {
                LogAura(SpellAuraEventType.SpellAuraExtended, ExtendCounts[effectId], $"Extended by {ms}ms");
            }
        }

        private void Apply() {
            // Applications to a dead target are ignored, so no state changes, procs or logs occur.
            if (Target.IsDead) {
                return;
            }

            TakeSnapshot();
            ExtendCounts.Clear();
            _accelerationFactor = 1;

            // The stacks-per-application formula is rounded. A result of 0 becomes 1, so an
            // application always adds at least one stack.
            int stacksPer = 1;
            if (_funcStacksPerApplication != -1) {
                stacksPer = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksPerApplication));
                if (stacksPer == 0) {
                    stacksPer = 1;
                }
            }

            // An active Stack DoT only gains stacks. Duration, ticks and the tick schedule are
            // left untouched, and procs do not fire.
            if (_refreshType == PeriodicRefreshTypes.Stack && IsActive) {
                AddStacks(stacksPer);
                return;
            }                

            var oldTicks = 0;
            var oldTickDamage = 0d;
            // The old tick count and tick damage must be captured here, before _ticks and
            // _tickDamage are recomputed below.
            if (_refreshType == PeriodicRefreshTypes.Legacy && _appendDamage) {
                oldTicks = _ticks;
                oldTickDamage = _tickDamage;
            }

            _nextTickMultiplier = 1;
            var finalInterval = -1;
            if (_funcIntervalMs != -1) {
                finalInterval = _sim.ExecuteIntFormula(_funcIntervalMs);
            }

            var finalDuration = -1;
            if (_funcDurationMs != -1) {
                finalDuration = _sim.ExecuteIntFormula(_funcDurationMs);
            }
            _durationMs = finalDuration;

            // Calculate number of ticks
            if (_funcTickCount != -1) {
                _ticks = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTickCount)), 1);
            } else if (finalDuration != -1) {
                if (finalInterval == 0) {
                    throw new ChillFormatException(string.Format("{0} returned 0 for the tick interval, which would lead to a divide-by-zero error.", Name));
                }
                // The tick count is the duration divided by the interval, rounded. For example,
                // 18000/3000 gives 6, and 16000/3000 gives 5.
                _ticks = Math.Max(Convert.ToInt32(finalDuration / (double)finalInterval), 1);
            } else {
                _ticks = -1;
            }

            // Without an interval formula, ticks are spaced evenly and the last is pinned exactly
            // to the duration so rounding cannot shift the end. For example, 10000 ms over 3 ticks
            // gives interval 3333 and ticks at +3333, +6666 and +10000.
            if (_funcIntervalMs == -1) {
                if (_ticks <= 0 || finalDuration <= 0) {
                    throw new ChillFormatException("A DoT with no defined Interval must have a non-zero Duration and Tick Count.");
                }
                finalInterval = Convert.ToInt32(finalDuration / (double)_ticks);
                _tickTimes = new int[_ticks];
                for (int i = 0; i < _ticks - 1; i++) {
                    _tickTimes[i] = _sim.CurrentTimeMs + (finalInterval * (i + 1));
                }
                _tickTimes[_ticks - 1] = _sim.CurrentTimeMs + finalDuration;
            }

            if (_snapshotDamage) {
                // FormulaEffect is set so the damage formula is evaluated in the context of the
                // tick effect. It is cleared again afterwards.
                _sim.FormulaEffect = _tickEffect;
                _tickDamage = _sim.ExecuteDoubleFormula(_funcDamage);
                _sim.FormulaEffect = null;
            }

            if (_snapshotInterval) {
                _tickInterval = finalInterval;
            }

            // Calculate legacy params if wanted/necessary
            var legacyDamageLeft = 0d;
            if (_refreshType == PeriodicRefreshTypes.Legacy) {
                // Legacy first totals the new application's damage, using the tick damage that was
                // just snapshotted.
                legacyDamageLeft = _tickDamage * _ticks;
            }

            // Apply parameters depending on refresh type
            if (!IsActive || _refreshType == PeriodicRefreshTypes.Restart) {
                // Either new application, or Restart refresh type ("normal" DoT behavior that
                // restarts the DoT).
                var wasRestart = false;
                // A Restart on an active DoT fires the refresh procs and logs a refresh instead of
                // an application.
                if (IsActive && _refreshType == PeriodicRefreshTypes.Restart) {
                    TryProcs(_refreshProcs);
                    wasRestart = true;
                }
                if (_funcStartStack != -1) {
                    Stack = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStartStack));
                } else {
                    Stack = stacksPer;
                }
                Stack = Math.Max(_minStacks, Stack);
                IsActive = true;
                if (_funcDurationMs != -1) {
                    _finishMs = _sim.CurrentTimeMs + finalDuration;
                }
                _lastTickMs = _sim.CurrentTimeMs;
                if (_refreshType == PeriodicRefreshTypes.Roll) {
                    // A fresh Roll DoT fills every tick slot with the snapshotted per-tick damage.
                    _rollingTicks = new double[_ticks];
                    for (int i = 0; i < _ticks; i++) {
                        _rollingTicks[i] = _tickDamage;
                    }
                }
                if (_funcFirstIntervalMs != -1) {
                    // The first-interval override affects only the first scheduled tick. Later
                    // ticks use GetIntervalMs.
                    finalInterval = _sim.ExecuteIntFormula(_funcFirstIntervalMs);
                }
                _sim.ScheduleTask(_tickTask, _sim.CurrentTimeMs + finalInterval);
                if (_sim.IsLoggingEnabled) {
                    LogAura(wasRestart ? SpellAuraEventType.SpellAuraRefresh
                        : SpellAuraEventType.SpellAuraApplied);
                }
            } else {
                // If this is an existing DoT being reapplied, trigger refresh tick.
                TryProcs(_refreshProcs);
                Stack = Math.Min(Stack + stacksPer, _maxStacks);
                if (IsReportEnabled) {
                    // Uptime is accumulated from the previous application up to now. _appliedMs is
                    // reset below, so each span is counted once.
                    ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
                }
                int scheduled;
                if (_refreshType == PeriodicRefreshTypes.Roll) {
                    // The new slots are merged with the unfired old slots, aligned from the next
                    // tick. For example, old [100,100,100,100] with 1 tick done, plus a new 100×4,
                    // gives [200,200,200,100]. The tick schedule itself is kept.
                    var oldRollTicks = _rollingTicks;
                    _rollingTicks = new double[_ticks];
                    for (int i = 0; i < _ticks; i++) {
                        _rollingTicks[i] = _tickDamage;
                        if (i + _ticksDone < oldRollTicks.Length) {
                            _rollingTicks[i] += oldRollTicks[i + _ticksDone];
                        }
                    }
                    scheduled = _tickTask.ScheduledTimeMs;
                    _finishMs = scheduled + (finalInterval * (_ticks - 1));
                } else if (_refreshType == PeriodicRefreshTypes.Replace) {
                    // Replace adds a full duration to the current finish, capped at 130% of a
                    // fresh duration from now. For example, duration 15000 with 4000 left at
                    // t=20000 gives min(39000, 39500) = 39000.
                    _finishMs = Math.Min(_finishMs + finalDuration, Convert.ToInt32(_sim.CurrentTimeMs + (1.3 * finalDuration)));
                    // SimulatorTask.NOT_SCHEDULED marks a tick task that has no scheduled time. In that case the
                    // next tick is derived from the last tick plus one interval.
                    scheduled = _tickTask.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED ? _lastTickMs + finalInterval : _tickTask.ScheduledTimeMs;
                    // If the scheduled tick now falls past the new finish, it is pulled in to the
                    // finish and scaled by the fraction of an interval left from now.
                    if (scheduled > _finishMs) {
                        _nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / finalInterval;
                        scheduled = _finishMs;
                    }
                } else if (_refreshType == PeriodicRefreshTypes.Legacy) {
                    // Recalc tick damage as what is left over from remaining ticks plus damage from the new DoT
                    scheduled = _tickTask.ScheduledTimeMs;
                    // Legacy adds one tick and spreads the new application's total over it. For
                    // example, 5 new ticks of 100 become 6 ticks of 83.3. Appending adds the old
                    // unfired damage as well: 80 × (5 − 2 done) = 240, or 40 more per tick.
                    _finishMs = scheduled + (finalInterval * _ticks);
                    _ticks++;
                    _tickDamage = legacyDamageLeft / _ticks;
                    if (_appendDamage) {
                        var leftoverDamage = oldTickDamage * (oldTicks - _ticksDone);
                        if (_sim.IsLoggingEnabled) {
                            LogInfoEvent("", string.Format("{0} from old added to {1} over {2} new ticks", oldTickDamage.ToString("F1"), legacyDamageLeft.ToString("F1"), _ticks));
                        }
                        _tickDamage += leftoverDamage / _ticks;
                    }
                } else {
                    throw new ChillInvalidOperationException(string.Format("Unsupported periodic refresh type: {0}", _refreshType));
                }
                // The task is rescheduled only when the target time actually changed.
                if (_tickTask.ScheduledTimeMs != scheduled) {
                    _sim.RescheduleTask(_tickTask, scheduled);
                }
                if (_sim.IsLoggingEnabled) {
                    LogAura(SpellAuraEventType.SpellAuraRefresh);
                }
            }

            _appliedMs = _sim.CurrentTimeMs;
            // _ticksDone restarts at 0 on every application. This keeps Roll indexing consistent
            // with the rebuilt _rollingTicks array.
            _ticksDone = 0;
            UpdateState();
            TryProcs(_appliedProcs);
            // The immediate tick deals damage without advancing _ticksDone or touching the
            // schedule.
            if (_tickImmediate) {
                var dmg = TickDamage();
                _tickEffect.DoDamage(dmg);
            }
        }

        /// <summary>
        /// A factor above 1 shortens the intervals. The time left until the next tick keeps its
        /// fraction of the interval. For example, last tick 9000, next 12000 and now 10000 leave
        /// 2/3. With interval 3000 and factor 1.5, the new interval is 2000, so the next tick moves
        /// to 11333.
        /// </summary>
        public void Accelerate(double factor) {
            if (!IsActive) {
                return;
            }
            if (_funcFirstIntervalMs != -1) {
                throw new ChillFormatException("Accelerating DoTs with a custom first tick interval is not currently supported. Contact CyvaRa if you need this functionality to properly model a spell.");
            }

            var interval = GetIntervalMs();
            _accelerationFactor = factor;
            interval = Convert.ToInt32(interval / factor);
            if (_snapshotInterval) {
                _tickInterval = interval;
            }
            var percentRemaining = (double)(_tickTask.ScheduledTimeMs - _sim.CurrentTimeMs) / (_tickTask.ScheduledTimeMs - _lastTickMs);
            _sim.RescheduleTask(_tickTask, Convert.ToInt32(_sim.CurrentTimeMs + (percentRemaining * interval)));
            // Precomputed tick times after the next one are rebuilt from the rescheduled next
            // tick, and the finish follows the last of them.
            if (_funcIntervalMs == -1) {
                // We have a defined duration and tick count. Recalculate ticktimes.
                for (int i = _ticksDone + 1; i < _ticks; i++) {
                    _tickTimes[i] = _tickTask.ScheduledTimeMs + (interval * (i - _ticksDone));
                }
                _finishMs = _tickTimes[_ticks - 1];
            } else if (_finishMs != -1) {
                // Snapshotted intervals move the finish to the remaining tick count times the new
                // interval. Otherwise the remaining fraction of the duration is rescaled by the
                // factor.
                if (_snapshotInterval) {
                    _finishMs = _tickTask.ScheduledTimeMs + (interval * (_ticks - _ticksDone - 1));
                } else {
                    var percentRemaining2 = (double)(_finishMs - _sim.CurrentTimeMs) / _durationMs;
                    var newTimeRemaining = _durationMs / factor;
                    _finishMs = Convert.ToInt32(_sim.CurrentTimeMs + (percentRemaining2 * newTimeRemaining));
                }
            }
            if (_snapshot != null) {
                if (_funcDurationMs == -1) {
                    _snapshot.TimeRemainingMs = IsActive
                        ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs
                        : 0;
                } else {
                    _snapshot.TimeRemainingMs = IsActive
                        ? _finishMs - _sim.SnapshotCutoffMs
                        : 0;
                }
            }
            // The shortened duration keeps the 30% ratio in CanRefresh relative to the accelerated
            // length.
            if (_durationMs != -1) {
                _durationMs = Convert.ToInt32(_durationMs / factor);
            }
            if (_sim.IsLoggingEnabled) {
                LogInfoEvent(factor.ToString("F2"), "DoT accelerated.", SourceId, Target.Id);
            }
        }

        /// <summary>
        /// Applies this DoT to another target in one of three ways: a fresh Apply on that target's
        /// clone, executing the whole spell, or copying this DoT's state. Arrays and the snapshot
        /// are copied, so the two DoTs do not share mutable state.
        /// </summary>
        public void Spread(NpcTask target, DotSpreadActions action) {
            var dot = GetTargetDot(_sim.CurrentSourceTask, target);
            if (action == DotSpreadActions.Apply) {
                dot.Apply();
            } else if (action == DotSpreadActions.ExecuteSpell) {
                dot.Spell.Execute();
            } else {
                dot.TakeSnapshot();
                dot._finishMs = _finishMs;
                dot._durationMs = _durationMs;
                dot._appliedMs = _appliedMs;
                dot._lastTickMs = _lastTickMs;
                dot._rollingTicks = _rollingTicks?.ToArray();
                dot._tickDamage = _tickDamage;
                dot._tickInterval = _tickInterval;
                dot._nextTickMultiplier = _nextTickMultiplier;
                dot._accelerationFactor = _accelerationFactor;
                dot._ticksDone = _ticksDone;
                dot._ticks = _ticks;
                dot._tickTimes = _tickTimes?.ToArray();
                dot.IsActive = IsActive;
                dot.Stack = Stack;
                dot.ExtendCounts = new Dictionary<int, int>(ExtendCounts);
                dot._snapshot = _snapshot?.Clone();
                // When this DoT has no scheduled tick, the target's task is cancelled.
                // ScheduleNextTick then either schedules from the current time or removes the copy
                // if its finish has already passed.
                if (_tickTask.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED) {
                    // If this DoT is supposed to be active but missing its tick schedule, then schedule it now.
                    _sim.CancelTask(dot._tickTask);
                    dot.ScheduleNextTick();
                } else {
                    _sim.ScheduleTask(dot._tickTask, _tickTask.ScheduledTimeMs);
                }
                dot.UpdateState();
                if (_sim.IsLoggingEnabled) {
                    LogInfoEvent("Spread", string.Format("Spread from {0} {1}", Target.Json.Title, Target.Id), -1, target.Id);
                }
            }
        }

        /// <summary>
        /// Public removal also cancels the pending tick.
        /// </summary>
        public void Remove() {
            RemoveInternal(false);
        }

        private void RemoveInternal(bool fromExecute) {
            if (!IsActive) {
                return;
            }
            TakeSnapshot();
            // When called from a tick, the tick task is the one currently running, so it is not
            // cancelled.
            if (!fromExecute) {
                _sim.CancelTask(_tickTask);
            }
            if (IsReportEnabled) {
                ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
            }
            IsActive = false;
            Stack = 0;
            ResetState();
            if (_sim.IsLoggingEnabled) {
                LogAura(SpellAuraEventType.SpellAuraRemoved);
            }
            UpdateState();
            // Removed procs run with the simulator targeting this DoT's target, and the distance
            // is forced to attack range for their duration. The previous target and distance are
            // restored afterwards.
            if (_removedProcs != null) {
                var oldTarget = _sim.CurrentNpcTask;
                _sim.SetTarget(Target);
                var distance = Target.DistanceYd;
                Target.SetDistance(_sim.AttackRangeYd);
                TryProcs(_removedProcs);
                Target.SetDistance(distance);
                _sim.SetTarget(oldTarget);
            }
        }

        /// <summary>
        /// Does nothing when inactive or already at max stacks. fromRefresh suppresses the dose
        /// log.
        /// </summary>
        public void AddStacks(int stacks, bool fromRefresh = false) {
            if (!IsActive) {
                return;
            }
            if (Stack >= _maxStacks) {
                return;
            }
            TakeSnapshot();
            Stack = Math.Min(Stack + stacks, _maxStacks);
            UpdateState();
            if (_sim.IsLoggingEnabled && !fromRefresh) {
                LogAura(SpellAuraEventType.SpellAuraAppliedDose);
            }
        }

        public void RemoveStacks(int stacks) {
            // Stacks are floored at _minStacks. The DoT is removed only when the result reaches 0,
            // which cannot happen while _minStacks is above 0.
            var newStacks = Math.Max(Stack - stacks, _minStacks);
            if (newStacks == 0) {
                RemoveInternal(false);
                return;
            }
            TakeSnapshot();
            Stack = newStacks;
            UpdateState();
            if (_sim.IsLoggingEnabled) {
                LogAura(SpellAuraEventType.SpellAuraRemovedDose);
            }
        }
        #endregion

        #region Damage value getters
        public double TickDamage() {
            if (!IsActive) {
                return 0;
            }
            double damage;
            // Roll returns the stored value for the current tick slot, without stack scaling.
            // Other types use the snapshot or the live formula, times Stack when scaling is on.
            if (_refreshType == PeriodicRefreshTypes.Roll) {
                damage = _rollingTicks[_ticksDone];
            } else {
                if (_snapshotDamage) {
                    damage = _tickDamage;
                } else {
                    _sim.FormulaEffect = _tickEffect;
                    damage = _sim.ExecuteDoubleFormula(_funcDamage) * _nextTickMultiplier;
                    _sim.FormulaEffect = null;
                }
                if (_scalesWithStacks) {
                    damage *= Stack;
                }
            }
            return damage;
        }

        public double DamageRemaining() {
            if (!IsActive) {
                return 0;
            }
            double total = 0;
            // If this DoT is a rolling DoT, then our total remaining damage is the sum of the damage of all the remaining rolling DoTs.
            if (_refreshType == PeriodicRefreshTypes.Roll) {
                for (int i = _ticksDone; i < _rollingTicks.Length; i++) {
                    total += _rollingTicks[i];
                }
            } else {
                // The partial-tick multiplier is set to 1 for this call and then restored, so
                // every counted tick uses its full value.
                var cachedNextTickMultiplier = _nextTickMultiplier;
                _nextTickMultiplier = 1;
                var tickDamage = TickDamage();
                _nextTickMultiplier = cachedNextTickMultiplier;

                // If this DoT has no named durations/intervals, we just directly multiply the number of ticks left by the tick damage since it should be static.
                if (_funcDurationMs == -1 || _funcIntervalMs == -1) {
                    total = tickDamage * (_ticks - _ticksDone);
                } else {
                    // Otherwise, we want to count down ticks that will occur and add their damage to the total incrementally.
                    var interval = GetIntervalMs();
                    if (interval == 0) {
                        throw new ChillFormatException("Attempt to calculate DamageRemaining, but the current tick interval is 0, so we can't figure out how many more ticks will happen.");
                    }
                    var tickTime = _tickTask.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED ? _sim.CurrentTimeMs + interval : _tickTask.ScheduledTimeMs;
                    // Counts the ticks up to and including the finish. For example, next tick
                    // 12000, interval 3000 and finish 20000 give ticks at 12000, 15000 and 18000.
                    for (; tickTime <= _finishMs; tickTime += interval) {
                        total += tickDamage;
                    }

                    // If this is a replacement refresh type, we need to handle the multiplier on the next tick for damage calculation.
                    if (_refreshType == PeriodicRefreshTypes.Replace) {
                        // Replace adds the partial final tick. In the example above, (20000 −
                        // 18000)/3000 adds 0.67 of a tick.
                        var multiplier = (double)(_finishMs - (tickTime - interval)) / interval;
                        total += multiplier * tickDamage;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Reads the tick time from the DoT on the current source and target. That DoT is created
        /// if it is missing. The result is 0 when there is no current NPC.
        /// </summary>
        public int NextTickForTargetMs() {
            if (_sim.CurrentNpcTask == null) {
                return 0;
            }
            var dot = GetTargetDot(_sim.CurrentSourceTask, _sim.CurrentNpcTask);
            if (dot == null) {
                return 0;
            }
            return dot._tickTask.ScheduledTimeMs;
        }

        public int GetIntervalForTargetMs() {
            // Get the spell source and the specific target this time.
            if (_sim.CurrentNpcTask == null) {
                return 0;
            }
            var dot = GetTargetDot(_sim.CurrentSourceTask, _sim.CurrentNpcTask);
            return dot?.GetIntervalMs() ?? 0;
        }

        /// <summary>
        /// Interval sources in order: the formula or 0 when inactive, the snapshotted interval, the
        /// time until the next precomputed tick, and the formula divided by acceleration or used as
        /// is. For example, tick times 3333 and 6666 give 3333 at time 3333 with 1 tick done.
        /// </summary>
        private int GetIntervalMs() {
            if (!IsActive) {
                // If this DoT is not active, we can only try to get its interval if it has a named interval.
                if (_funcIntervalMs != -1) {
                    return _sim.ExecuteIntFormula(_funcIntervalMs);
                } else {
                    return 0;
                }
            } else if (_snapshotInterval) {
                return _tickInterval;
            } else if (_funcIntervalMs == -1) {
                return _tickTimes[_ticksDone] - _sim.CurrentTimeMs;
            } else if (_accelerationFactor != 1) {
                return Convert.ToInt32(_sim.ExecuteIntFormula(_funcIntervalMs) / _accelerationFactor);
            } else {
                return _sim.ExecuteIntFormula(_funcIntervalMs);
            }
        }
        #endregion

        #region Ticks
        private void Tick() {
            // Damage is computed before _ticksDone advances, because Roll reads its slot by
            // _ticksDone.
            var dmg = TickDamage();
            _tickEffect.DoDamage(dmg);
            _ticksDone++;
            ScheduleNextTick();
        }

        private void ScheduleNextTick() {
            // DoTs without a duration end after _ticks ticks, and the others end at or after
            // _finishMs. Replace clamps a final short interval. For example, now 18000, interval
            // 3000 and finish 20000 give multiplier 0.67 and a tick at 20000.
            if ((_funcDurationMs == -1 && _ticksDone == _ticks) || (_funcDurationMs != -1 && _sim.CurrentTimeMs >= _finishMs)) {
                RemoveInternal(true);
            } else {
                _lastTickMs = _sim.CurrentTimeMs;
                var interval = GetIntervalMs();
                if (_refreshType == PeriodicRefreshTypes.Replace && _sim.CurrentTimeMs + interval > _finishMs) {
                    _nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / interval;
                    interval = _finishMs - _sim.CurrentTimeMs;
                }
                _sim.ScheduleTask(_tickTask, _sim.CurrentTimeMs + interval);
            }
        }
        #endregion

        #region Report and Logging helpers
        private FightReportRow ReportRow() {
            return _sim.Data.GetDamageRow(CurrentReportActorId(), _sim.NpcToFirstUnitId[Target.NpcId], Identifier.Id);
        }

        /// <summary>
        /// The text reports the remaining seconds, with the optional info appended. Amount carries
        /// the extend count.
        /// </summary>
        private void LogAura(SpellAuraEventType type, int extendCount = 0, string info = null) {
            var text = string.Format("{0}s left", GetTimeRemainingSec().ToString("F1"));
            if (info != null) {
                text += ", " + info;
            }
            LogEvent(new SpellAuraEvent {
                AuraEventType = type,
                IsDebuff = true,
                Stacks = Stack,
                Amount = extendCount
            }, -1, Target.Id, SpellTypes.DAMAGE, text);
        }
        #endregion

        #region Helper classes
        /// <summary>
        /// DoT state as it stood at a snapshot cutoff. The fields are all values, so a memberwise
        /// clone gives an independent copy.
        /// </summary>
        private class DotSnapshot {
            public int TimeMs;
            public bool IsActive;
            public int Stack;
            public int TimeRemainingMs;

            public DotSnapshot Clone() {
                return (DotSnapshot)MemberwiseClone();
            }
        }

        private class TickTask : WowSimulatorTask {
            private PeriodicDamageEffect _effect;

            public TickTask(WowSimulator sim, PeriodicDamageEffect effect) : base(sim) {
                _effect = effect;
                // The task is marked unpredictable, which relates to the InUnpredictableEvent
                // check in UpdateState.
                _unpredictable = true;
            }

            /// <summary>
            /// Swaps in the DoT's slot, source and target, and forces attack-range distance so the
            /// tick resolves as if in range. Everything is restored afterwards.
            /// </summary>
            public override void OnExecute() {
                var oldSourceTask = _sim.CurrentSourceTask;
                var oldTarget = _sim.CurrentNpcTask;
                var oldSlot = _sim.SpellSlotValue;
                var target = _effect.Target;
                _sim.SpellSlotValue = _effect._slot;
                _sim.SetSource(_effect.Source, false);
                _sim.SetTarget(target);
                var distance = target.DistanceYd;
                target.SetDistance(_sim.AttackRangeYd);
                _effect.Tick();
                target.SetDistance(distance);
                _sim.SetSource(oldSourceTask, false);
                _sim.SetTarget(oldTarget);
                _sim.SpellSlotValue = oldSlot;
            }

            public override void Reset() {

            }
        }
        #endregion
    }
}
