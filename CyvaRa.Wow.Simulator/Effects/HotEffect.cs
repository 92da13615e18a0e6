/*
 * Models a heal-over-time aura on allies. The instance built from the spell data is a template,
 * and InitializeInstance clones it once per ally and caster; each clone points back to the
 * template through _master. Only the template holds the per-ally-type counts of active copies.
 * Clones raise those counts on apply and lower them on finish, and SnapshotActiveCounts freezes a
 * copy once the simulator's snapshot cutoff is reached, so GetActiveCount can read either the live
 * or the frozen counts. The tick amount is either evaluated from the heal formula on every tick or
 * fixed at apply and refresh; in append mode, a refresh folds the unhealed remainder into the new
 * ticks. Spread copies one instance's timer and healing state onto another ally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class HotEffect : PeriodicEffect
    {
        public HealEffect TickEffect { get; private set; }

        /// <summary>
        /// Marks a task with no scheduled time, and also marks _countSnapshotTimeMs when no count
        /// snapshot exists.
        /// </summary>
        const int NoTimeMs = SimulatorTask.NOT_SCHEDULED;

        int _funcHealing;
        bool _snapshotHealing;
        bool _appendHealing;
        bool _scalesWithStacks;

        /// <summary>
        /// _tickHealing is the fixed per-tick amount in snapshot or append mode. _healingDone sums
        /// the non-immediate ticks since the last apply or refresh. _expectedHealing is the total
        /// that append mode expects the current application to heal.
        /// </summary>
        double _tickHealing;
        double _healingDone;
        double _expectedHealing;

        public int CacheBit = -1; // provided by mastery, this is the HoT this one snapshot from
        public int CacheBitWidth;
        public ulong CacheBitMask;

        /// <summary>
        /// On the template this is the instance itself; on clones it is the template. Every count
        /// read and write goes through it.
        /// </summary>
        HotEffect _master;
        /// <summary>
        /// Indexed by AllyTypes value. The NONE_ALLY_TYPE slot is raised for every instance,
        /// whatever its ally type.
        /// </summary>
        int[] _activeCounts;
        int[] _snapshotActiveCounts;
        /// <summary>
        /// The cutoff time at which _snapshotActiveCounts was taken, or NoTimeMs when no snapshot
        /// has been taken.
        /// </summary>
        int _countSnapshotTimeMs;

        static readonly int NONE_ALLY_TYPE;
        
        public HotEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            _isHot = true;
        }
        HotEffect Clone()
        {
            // note: You cannot do structural compares on Heffect class. Must implement a deep comparison if you want that.
            var result = (HotEffect)this.MemberwiseClone();
            ClonePeriodicBase(result);
            result.Reset();
            return result;
        }
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            // Each HoT trigger type goes to its own proc list; any other trigger type throws.
            switch (type)
            {
                case ProcTriggerTypes.HotApplied:
                    AddProc(proc, ref _applyProcs);
                    break;
                case ProcTriggerTypes.HotRemoved:
                    AddProc(proc, ref _expireProcs);
                    break;
                case ProcTriggerTypes.HotRefreshed:
                    AddProc(proc, ref _refreshProcs);
                    break;
                default:
                    throw new ChillFormatException("The specified proc trigger type is not implemented for spell periodic heal effects: " + type);
            }
        }
        protected override void OnInitialize()
        {
            base.OnInitialize();

            _master = this; // need to set initially for SetAllyall functions
            AttachToAlly = true;
            Identifier.IsPeriodic = true;
            // TickEffect performs the actual healing, and its HealFunc is the formula handle that
            // is evaluated for each tick.
            TickEffect = new HealEffect(_sim, Json, Spell)
            {
                IsPeriodic = true
            };
            _funcHealing = TickEffect.HealFunc;
            _snapshotHealing = Json.SnapshotDamage;
            _appendHealing = Json.AppendDamage;
            _scalesWithStacks = Json.ScalesWithStacks;
            var types = TrEnum.GetValues<Input.AllyTypes>();
            // The arrays are sized to the largest AllyTypes value plus one, so every enum value
            // can be used directly as an index.
            _activeCounts = new int[types.Max(x => (int)x) + 1];
            _snapshotActiveCounts = new int[types.Max(x => (int)x) + 1];
        }
        protected override void OnReset()
        {
            base.OnReset();

            // Only the master clears the shared counts and TickEffect. If a clone cleared them,
            // the counts for every ally would be wiped.
            if (_isMaster)
            {
                TickEffect.Reset();
                Array.Clear(_activeCounts, 0, _activeCounts.Length);
                Array.Clear(_snapshotActiveCounts, 0, _snapshotActiveCounts.Length);
                _countSnapshotTimeMs = NoTimeMs;
            }
        }
        protected override void ResetState()
        {
            base.ResetState();

            _tickHealing = 0;
            _healingDone = 0;
            _expectedHealing = 0;
        }
        protected override void OnExecute()
        {
            // The count snapshot is taken, once the cutoff has passed, before the base execution
            // runs. It is skipped when the target ally is dead.
            if (!AllyTarget.IsDead) _master.SnapshotActiveCounts();
            base.OnExecute();
        }
        protected override void OnApply()
        {
            base.OnApply();

            // Each application adds one to the master's counts; OnFinished subtracts it again.
            UpdateActiveCounts(1);
        }
        protected override void OnRefresh()
        {
            base.OnRefresh();

            if (IsReportEnabled)
            {
                // Credits the time since _appliedMs to this caster/ally healing row as uptime.
                ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
            }
        }
        protected override void OnApplied(int intervalMs)
        {
            base.OnApplied(intervalMs);

            // In snapshot or append mode, the tick amount is evaluated once here, with
            // FormulaEffect pointing at TickEffect only for the duration of the call.
            if (_snapshotHealing || _appendHealing)
            {
                _sim.FormulaEffect = TickEffect;
                _tickHealing = _sim.ExecuteDoubleFormula(_funcHealing); // always use self, no master functions on this, MH interferes with dragonflame blessing, use FormulaEffect instead
                _sim.FormulaEffect = null;

                if (_appendHealing)
                {
                    // With no finish time, the planned tick count is used. Otherwise the count
                    // comes from the time left: the exact fraction when partial ticks are on, or
                    // else whole ticks plus one when the next boundary lands within ticks/2 + 1 ms
                    // of the finish. For example, 14998 ms left at 3000 ms gives 4 ticks, and
                    // since 15000 <= 14998 + 2 + 1, the count becomes 5.
                    double ticks = _ticks;
                    if (_finishMs != -1)
                    {
                        var timeLeft = _finishMs - _sim.CurrentTimeMs;
                        if (_partialTick)
                        {
                            ticks = (double)timeLeft / intervalMs;
                        }
                        else
                        {
                            ticks = timeLeft / intervalMs;
                            if ((ticks + 1) * intervalMs <= timeLeft + ticks / 2 + 1) ticks++;
                        }
                    }
                    // On the next refresh, this expected total is compared with _healingDone to
                    // find what was left unhealed.
                    _expectedHealing = _tickHealing * ticks;
                }
            }
            _healingDone = 0;
        }
        protected override void OnRefreshed(int intervalMs)
        {
            base.OnRefreshed(intervalMs);

            if (_snapshotHealing || _appendHealing)
            {
                _sim.FormulaEffect = TickEffect;
                _tickHealing = _sim.ExecuteDoubleFormula(_funcHealing); // always use self, no master functions on this, MH interferes with dragonflame blessing, use FormulaEffect instead
                _sim.FormulaEffect = null;

                if (_appendHealing)
                {
                    double ticks = _ticks;
                    double old;
                    if (_finishMs != -1)
                    {
                        // On refresh, the time left is measured from the rounded apply time rather
                        // than from now. One extra tick is added when that rounded time is still
                        // in the future.
                        var timeLeft = _finishMs - _roundingApplyMs;
                        if (_partialTick)
                        {
                            ticks = (double)timeLeft / intervalMs;
                        }
                        else
                        {
                            ticks = timeLeft / intervalMs;
                            if ((ticks + 1) * intervalMs <= timeLeft + ticks / 2 + 1) ticks++;
                        }
                        if (_roundingApplyMs > _sim.CurrentTimeMs) ticks++;
                    }

                    // The unhealed part of the previous application is spread over the new ticks.
                    // For example, expected 1000 with 600 done leaves 400; with a fresh 100 per
                    // tick over 8 ticks, the tick becomes 150 and the expected total becomes 1200.
                    old = _expectedHealing - _healingDone;
                    if (_sim.IsLoggingEnabled) LogInfoEvent("", $"{old:F1} from old added to {_tickHealing * ticks:F1} over {ticks:F2} new ticks");
                    _tickHealing += old / ticks;
                    _expectedHealing = _tickHealing * ticks; // this will be off because something fairly complex going on on next tick, but we cant handle that without tracking the actual applied HoT sizes in other HoTs
                }
            }
            _healingDone = 0;
        }
        protected override void OnTick(bool isImmediate)
        {
            var heal = TickHealing(_nextTickMultiplier);
            TickEffect.DoHeal(heal);
            // Immediate ticks heal but are not added to _healingDone, so they do not reduce the
            // remainder that a later append-mode refresh carries over.
            if (!isImmediate) _healingDone += heal;
        }
        protected override void RemoveInternal(bool fromExecute, bool noProcs = false)
        {
            if (!IsActive) return;

            // Inactive instances return at once. Otherwise the counts are frozen before the base
            // removal runs.
            _master.SnapshotActiveCounts();
            base.RemoveInternal(fromExecute, noProcs: false);
        }
        protected override void OnFinished()
        {
            if (IsReportEnabled)
            {
                ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
            }
            // Balances the increment made in OnApply.
            UpdateActiveCounts(-1);

            base.OnFinished();
        }

        /// <summary>
        /// Uses the pending next-tick multiplier, whereas HealingRemaining always uses 1.
        /// </summary>
        public double TickHealing()
        {
            return TickHealing(_nextTickMultiplier);
        }
        double TickHealing(double multiplier)
        {
            double heal;
            // Snapshot and append modes reuse the stored amount, while other HoTs re-run the
            // formula on every call. The result is then scaled by the multiplier and, if enabled,
            // by the stack count: 200 × 1.5 × 3 stacks = 900.
            if (_snapshotHealing || _appendHealing)
            {
                heal = _tickHealing;
            }
            else
            {
                _sim.FormulaEffect = TickEffect;
                heal = _sim.ExecuteDoubleFormula(_funcHealing); // always use self, no master functions on this
                _sim.FormulaEffect = null;
            }
            heal *= multiplier;
            if (_scalesWithStacks) heal *= Stack;

            return heal;
        }
        public double HealingRemaining()
        {
            if (!IsActive) return 0;

            var heal = 0d;
            var tickHealing = TickHealing(1);
            // Without a duration formula, the remaining healing is the fixed tick count minus the
            // ticks already done.
            if (_funcDurationMs == -1)
            {
                heal = tickHealing * (_ticks - _ticksDone);
            }
            else
            {
                var interval = GetIntervalMs();
                if (interval == 0) throw new ChillFormatException("Effect " + Name + ": Attempt to calculate HealingRemaining, but the current tick interval is 0, so we can't figure out how many more ticks will happen.");

                // Walks tick times from the next scheduled tick, or from one interval after now if
                // no tick is scheduled. For example, next at 1000 with interval 3000 and finish
                // 8000 gives full ticks at 1000, 4000 and 7000. The loop then stops at 10000, and
                // with partial ticks on it adds (8000 − 7000) / 3000 = 0.33 of a tick.
                var time = _task.ScheduledTimeMs;
                if (time == NoTimeMs) time = _sim.CurrentTimeMs + interval;
                for (; time <= _finishMs; time += interval)
                {
                    heal += tickHealing;
                }
                if (_partialTick && time > _finishMs)
                {
                    var partialTicks = (double)(_finishMs - (time - interval)) / interval;
                    heal += partialTicks * tickHealing;
                }
            }
            return heal;
        }
        /// <summary>
        /// Gets or creates the instance for the given ally. Apply and ExecuteSpell hand off and
        /// return; any other action copies this instance's timer and healing state onto that
        /// instance.
        /// </summary>
        public void Spread(AllyTask ally, DotSpreadActions action)
        {
            var effect = (HotEffect)InitializeInstance(null, null, ally);
            if (action == DotSpreadActions.Apply)
            {
                effect.Apply();
                return;
            }
            if (action == DotSpreadActions.ExecuteSpell)
            {
                effect.Spell.Execute();
                return;
            }

            effect.TakeSnapshot();
            _master.SnapshotActiveCounts();

            if (!effect.IsActive && IsActive) effect.UpdateActiveCounts(1); // need to happen before active check

            effect._finishMs = _finishMs;
            effect._appliedMs = _appliedMs;
            effect._durationMs = _durationMs;
            effect._lastTickMs = _lastTickMs;
            effect._intervalMs = _intervalMs;
            effect._roundingTicks = _roundingTicks;
            effect._roundingIntervalMs = _roundingIntervalMs;
            effect._roundingApplyMs = _roundingApplyMs;
            effect._nextTickMultiplier = _nextTickMultiplier;
            effect._noTickOnNext = _noTickOnNext;
            effect._ticksDone = this._ticksDone;
            effect._ticks = this._ticks;
            effect._accelerationFactor = this._accelerationFactor;
            effect._cancelled = this._cancelled;
            effect._refreshed = this._refreshed;

            effect.Stack = this.Stack;
            effect.IsActive = this.IsActive;
            // The dictionary is copied, so later extensions on either instance don't affect the
            // other. A null _snapshot stays null.
            effect.ExtendCounts = new Dictionary<int, int>(ExtendCounts);
            effect._snapshot = _snapshot?.Clone();
            effect._tickHealing = _tickHealing;
            effect._expectedHealing = _expectedHealing;
            effect._healingDone = _healingDone;

            // If this instance has no pending tick, the copy's old task is cancelled and its next
            // tick is scheduled from the copied state. Otherwise the copy ticks at the same time
            // as this one.
            if (_task.ScheduledTimeMs == NoTimeMs)
            {
                _sim.CancelTask(effect._task); // piggybacked dot on ally history. will be canceled, must happen before we schedule new task since it references old one in linked list
                effect.ScheduleNextTick();
            }
            else
            {
                _sim.ScheduleTask(effect._task, _task.ScheduledTimeMs);
            }
            effect.UpdateState();

            if (_sim.IsLoggingEnabled) LogInfoEvent("Spread", $"Spread from {AllyTarget.Json.Title} {AllyTarget.Id}", targetId: ally.Id);
        }

        /// <summary>
        /// Reads the frozen counts while a snapshot exists, and the live counts otherwise. Both
        /// come from the master.
        /// </summary>
        public int GetActiveCount(AllyTypes type)
        {
            if (_master._countSnapshotTimeMs != NoTimeMs) return _master._snapshotActiveCounts[(int)type];
            return _master._activeCounts[(int)type];
        }
        void SnapshotActiveCounts()
        {
            // Only the master holds the arrays, so calling this on a clone throws.
            if (!_isMaster) throw new InvalidOperationException();

            // cleanup old snapshot to limit count array memory
            if (_countSnapshotTimeMs != NoTimeMs && _countSnapshotTimeMs != _sim.SnapshotCutoffMs)
            {
                Array.Clear(_snapshotActiveCounts, 0, _snapshotActiveCounts.Length);
                _countSnapshotTimeMs = NoTimeMs;
            }

            // No snapshot is taken when the cutoff is 0 or has not been reached yet. For each
            // cutoff value the live counts are copied only once.
            if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs) return;
            if (_countSnapshotTimeMs == NoTimeMs)
            {
                _countSnapshotTimeMs = _sim.SnapshotCutoffMs;
                for (var i = 0; i < _activeCounts.Length; i++) _snapshotActiveCounts[i] = _activeCounts[i];
            }
        }
        void UpdateActiveCounts(int inc)
        {
            if (inc == 0) return;
            // Only clones carry an ally target, so the master may not change counts through this
            // method.
            if (_isMaster) throw new InvalidOperationException();

            // The total slot is always adjusted. The type slot is adjusted as well, unless the
            // ally's type index is the total slot itself.
            _master._activeCounts[NONE_ALLY_TYPE] += inc;
            var type = (int)AllyTarget.Type;
            if (type != NONE_ALLY_TYPE) _master._activeCounts[type] += inc;
            if (_master._countSnapshotTimeMs != NoTimeMs && !_sim.InUnpredictableEvent) // this check should not be strictly necessary since InUnpredictableEvent will make this not happen, but lets just not make extraneous copies in a bad state
            {
                _master._snapshotActiveCounts[NONE_ALLY_TYPE] += inc;
                if (type != NONE_ALLY_TYPE) _master._snapshotActiveCounts[type] += inc;
            }
        }
        /// <summary>
        /// Looks up an existing HoT on the ally by caster unique id and Name. On a miss it clones
        /// this instance, wires in the source, ally and master, and registers the clone with the
        /// ally.
        /// </summary>
        protected override PeriodicEffect InitializeInstance(PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            var sourceId = CurrentActorUniqueId();
            var hot = ally.GetHot(sourceId, Name);
            if (hot == null)
            {
                hot = Clone();
                hot.Source = _sim.CurrentSourceTask;
                hot.AllyTarget = ally;
                hot._master = _master;
                ally.AddHot(sourceId, hot);
            }
            return hot;
        }

        /// <summary>
        /// Yields at most one instance, because an ally holds one HoT per caster and name.
        /// </summary>
        protected override IEnumerable<PeriodicEffect> GetInstances(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            var hot = ally.GetHot(sourceId, Name);
            if (hot != null) yield return hot;
        }
        /// <summary>
        /// Returns null when no ally is current.
        /// </summary>
        protected override PeriodicEffect GetMostRelevant()
        {
            if (_sim.CurrentAllyTask == null) return null;
            return _sim.CurrentAllyTask.GetHot(CurrentActorUniqueId(), Name);
        }
        FightReportRow ReportRow()
        {
            return _sim.Data.GetHealingRow(CurrentReportActorId(true), AllyTarget.Id, Identifier.Id);
        }
        /// <summary>
        /// The log text gives the seconds remaining. The event's source is the Source identifier,
        /// or the player when Source is null.
        /// </summary>
        void LogAura(SpellAuraEventType type, int extendCount = 0, string info = null)
        {
            var text = $"{GetTimeRemainingSec():F1}s left";
            if (info != null) text += ", " + info;
            var ev = new SpellAuraEvent
            {
                AuraEventType = type,
                Stacks = this.Stack,
                Amount = extendCount
            };
            LogEvent(ev, Source?.Identifier.Id ?? _sim.Player.Id, AllyTarget.Id, SpellTypes.None, text);
        }
        protected override void LogAccelerate(double factor)
        {
            LogInfoEvent(factor.ToString("F2"), "HoT accelerated.", sourceId: SourceId, targetId: AllyTarget.Id);
        }
        protected override void LogAddStack()
        {
            LogAura(SpellAuraEventType.AppliedDose);
        }
        protected override void LogApplied()
        {
            LogAura(SpellAuraEventType.Applied);
        }
        protected override void LogExtend(int count, int ms)
        {
            LogAura(SpellAuraEventType.Extend, count, $"Extended by {ms}ms");
        }
        protected override void LogRefreshed()
        {
            LogAura(SpellAuraEventType.Refresh);
        }
        protected override void LogRemoved()
        {
            LogAura(SpellAuraEventType.Removed);
        }
        protected override void LogRemoveStack()
        {
            LogAura(SpellAuraEventType.RemovedDose);
        }
    }
}
