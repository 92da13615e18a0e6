/*
 * Models a heal-over-time aura. One master instance is built from the effect's JSON and holds the
 * parsed formula handles. Each cast fans out to one clone per source and ally, and the clone
 * carries the live timing, stack and tick state. A clone's Apply works out the tick count,
 * interval and duration, and for snapshotting refresh types a fixed tick amount, then schedules a
 * TickTask. Each tick heals through the shared HealEffect, then schedules the next tick or removes
 * the aura. The master keeps per-ally-type active counts shared by all clones, and snapshot fields
 * freeze state at the simulator's snapshot cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects {
	internal class PeriodicHealEffect : HealEffectBase {
		/// <summary>
		/// Frozen view of one instance's state at the snapshot cutoff held in TimeMs; it is
		/// discarded once the cutoff moves to another time.
		/// </summary>
		private class HotSnapshot {
			public int TimeMs;
			public bool IsActive;
			public int Stack;
			public int TimeRemainingMs;

			public HotSnapshot Clone() {
				// A memberwise copy is enough because every field is a value type; Spread uses it
				// to give the target instance its own copy.
				return (HotSnapshot)MemberwiseClone();
			}
		}

		/// <summary>
		/// Scheduled task that runs one tick of the instance it was built for; each clone gets its
		/// own task.
		/// </summary>
		private class TickTask : WowSimulatorTask {
			private PeriodicHealEffect _effect;

			public TickTask(WowSimulator sim, PeriodicHealEffect effect)
				: base(sim) {
				_effect = effect;
				_unpredictable = true;
			}

			/// <summary>
			/// Saves the current source, NPC target, ally and spell slot, then points them at this
			/// instance's source, ally and slot so the heal formula and procs inside Tick resolve
			/// against the HoT's owner and target. Afterwards it restores the saved values so the
			/// interrupted context carries on as before.
			/// </summary>
			public override void OnExecute() {
				var prevSourcePet = _sim.CurrentSourceTask;
				var prevNpc = _sim.CurrentNpcTask;
				var prevAlly = _sim.CurrentAllyTask;
				var prevSpellSlot = _sim.SpellSlotValue;
				var ally = _effect.AllyTarget;

				_sim.SpellSlotValue = _effect._slot;
				_sim.SetSource(_effect.Source, true);
				_sim.SetAlly(ally);
				_effect.Tick();

				_sim.SetSource(prevSourcePet, false);
				_sim.SetTarget(prevNpc);
				_sim.SetAlly(prevAlly);
				_sim.SpellSlotValue = prevSpellSlot;
			}

			public override void Reset() {
				// Do nothing; nothing constant to set up for each simulation
			}
		}

		/// <summary>
		/// Marks a task that is not scheduled; it also marks "no count snapshot held" in
		/// _countSnapshotTimeMs.
		/// </summary>
		private const int NotSetMs = SimulatorTask.NOT_SCHEDULED;

		private PeriodicRefreshTypes _refreshType;
		private int _funcHeal;
		private bool _tickImmediate;
		private bool _snapshotHeal;
		private bool _appendHeal;
		private bool _snapshotInterval;
		private double _accelerationFactor;
		private int _minStacks;
		private int _maxStacks;
		private bool _scalesWithStacks;

		/// <summary>
		/// Formula handles from the parser; -1 means the JSON field was absent, and most branches
		/// below test for it.
		/// </summary>
		private int _funcDurationMs = -1;
		private int _funcIntervalMs = -1;
		private int _funcFirstIntervalMs = -1;
		private int _funcTickCount = -1;
		private int _funcStartStack = -1;
		private int _funcStacksPerApplication = -1;

		private int _durationMs; // -1 when Duration == null
		private int _appliedMs; // only used for uptime tracking
		private int _lastTickMs;
		private double _tickAmount;
		private int _tickInterval;
		/// <summary>
		/// Scale for the next non-snapshot tick; it drops below 1 for a shortened final tick under
		/// Replace refresh.
		/// </summary>
		private double _nextTickMultiplier;
		/// <summary>
		/// Absolute finish time in ms, or -1 after a reset or when no duration is defined.
		/// </summary>
		private int _finishMs;
		/// <summary>
		/// Planned tick count; -1 when neither a tick count nor a duration is defined.
		/// </summary>
		private int _ticks;
		private int _ticksDone;
		private int[] _tickTimes; // times when each tick will happen - only used when IntervalSec == null
		private double[] _rollingTicks; // only used for PeriodicRefreshTypes.Roll
		private TickTask _tickTask;
		private HealEffect _tickEffect;

		private Proc[] _appliedProcs;
		private Proc[] _removedProcs;
		private Proc[] _refreshProcs;

		/// <summary>
		/// True only for the constructed instance; clones get false and reach the master through
		/// _master.
		/// </summary>
		private bool _isMaster;
		public int CacheBit = -1;
		public int CacheBitWidth;
		public ulong CacheBitMask;

		private List<PeriodicHealEffect> _childInstances = new List<PeriodicHealEffect>();
		private HotSnapshot _snapshot;
		private PeriodicHealEffect _master;
		/// <summary>
		/// Indexed by AllyTypes value. The None slot counts all active clones and the other slots
		/// count by ally type. Only the master's arrays are read.
		/// </summary>
		private int[] _activeCounts;
		private int[] _snapshotActiveCounts;
		/// <summary>
		/// Snapshot cutoff at which _snapshotActiveCounts was copied, or NotSetMs when no count
		/// snapshot is held.
		/// </summary>
		private int _countSnapshotTimeMs;

		private TargetModeInfo _applyTargetInfo;

		private static readonly int NONE_ALLY_TYPE = (int)AllyTypes.None;
		/// <summary>
		/// Per-effect-id count of extensions since the last apply; Apply clears it, and Extend
		/// increments and logs it.
		/// </summary>
		public Dictionary<int, int> ExtendCounts = new Dictionary<int, int>();
		public int Stack { get; private set; }

		public int MaxStacks {
			get { return _maxStacks; }
		}

		public HealEffect TickEffect {
			get { return _tickEffect; }
		}

		public PeriodicHealEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell)
			: base(sim, json, spell) {
			Initialize();
		}

		/// <summary>
		/// The shallow copy shares the master's formula handles, tick HealEffect and count arrays,
		/// but gets its own tick task and extension map. Reset then clears the per-instance state.
		/// Because _isMaster is already false, that Reset leaves the shared tick effect and counts
		/// alone.
		/// </summary>
		private PeriodicHealEffect Clone() {
			var clone = (PeriodicHealEffect)MemberwiseClone();
			CloneBase(clone);
			clone._isMaster = false;
			clone._tickTask = new TickTask(clone._sim, clone);
			clone.ExtendCounts = new Dictionary<int, int>();
			clone.Reset();
			return clone;
		}

		/// <summary>
		/// Roll and Legacy refresh force both heal and interval snapshotting; other types snapshot
		/// the heal only when the JSON asks. Each seconds formula is adjusted by
		/// ModifyFormulaBySpellSpeed before it is parsed as milliseconds. The stack limits are
		/// evaluated once here: the minimum is clamped to at least 0 and the maximum to at least 1.
		/// </summary>
		protected override void OnInitialize() {
			Identifier.IsPeriodic = true;
			_isMaster = true;
			_master = this;
			_tickEffect = new HealEffect(_sim, Json, this.Spell) { IsPeriodic = true };
			_tickTask = new TickTask(_sim, this);

			_refreshType = Json.PeriodicRefreshType;
			_snapshotHeal = Json.SnapshotDamage || _refreshType == PeriodicRefreshTypes.Roll || _refreshType == PeriodicRefreshTypes.Legacy;
			_snapshotInterval = _refreshType == PeriodicRefreshTypes.Roll || _refreshType == PeriodicRefreshTypes.Legacy;
			_appendHeal = Json.AppendDamage;
			_tickImmediate = Json.TickImmediately;
			_funcHeal = _tickEffect.HealFunc;

			if (Json.DurationSec != null) {
				var durationFormula = SpellAction.ModifyFormulaBySpellSpeed("DurationSec", Json.DurationSec);
				_funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", durationFormula);
			}
			if (Json.IntervalSec != null) {
				var intervalFormula = SpellAction.ModifyFormulaBySpellSpeed("IntervalSec", Json.IntervalSec);
				_funcIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "IntervalSec", intervalFormula);
			}
			if (Json.FirstIntervalSec != null) {
				var firstInterval = SpellAction.ModifyFormulaBySpellSpeed("FirstIntervalSec", Json.FirstIntervalSec);
				_funcFirstIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "FirstIntervalSec", firstInterval);
			}
			if (Json.Ticks != null)
				_funcTickCount = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "Ticks", Json.Ticks);

			var minStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MinStacks", Json.MinStacks);
			_minStacks = Math.Max(minStacks(_sim), 0);
			var maxStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MaxStacks", Json.MaxStacks);
			_maxStacks = Math.Max(maxStacks(_sim), 1);
			if (Json.StartStacks != null)
				_funcStartStack = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "StartStacks", Json.StartStacks);
			_scalesWithStacks = Json.ScalesWithStacks;
			if (Json.StacksPerApplication != null)
				_funcStacksPerApplication = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "StacksPerApplication", Json.StacksPerApplication);

			_applyTargetInfo = TargetModeInfo.CreateForTarget(this.Spell, this.Json, _sim);
			var allyTypes = Utility.Enum.GetValues<AllyTypes>();
			// Sized to the largest AllyTypes value plus one so each enum value indexes directly.
			_activeCounts = new int[allyTypes.Max(x => (int)x) + 1];
			_snapshotActiveCounts = new int[allyTypes.Max(x => (int)x) + 1];
		}

		/// <summary>
		/// Only the applied, removed and refreshed triggers are accepted; any other type throws.
		/// </summary>
		public void AddProc(Proc proc, ProcTriggerTypes type) {
			switch (type) {
			case ProcTriggerTypes.HotApplied:
				AddProc(proc, ref _appliedProcs);
				break;
			case ProcTriggerTypes.HotRemoved:
				AddProc(proc, ref _removedProcs);
				break;
			case ProcTriggerTypes.HotRefreshed:
				AddProc(proc, ref _refreshProcs);
				break;
			default:
				throw new ChillFormatException("The specified proc trigger type is not implemented for spell periodic heal effects: " + type);
			}
		}

		/// <summary>
		/// Only the master resets the tick effect and the count arrays, since clones hold the same
		/// references.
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
				Array.Clear(_activeCounts, 0, _activeCounts.Length);
				Array.Clear(_snapshotActiveCounts, 0, _snapshotActiveCounts.Length);
				_countSnapshotTimeMs = NotSetMs;
			}
		}

		/// <summary>
		/// Returns the timing fields to idle; -1 finish and 1 for the multiplier and acceleration
		/// are the neutral values the other methods expect.
		/// </summary>
		private void ResetState() {
			_finishMs = -1;
			_durationMs = 0;
			_appliedMs = 0;
			_lastTickMs = 0;
			_rollingTicks = null;
			_tickAmount = 0;
			_tickInterval = 0;
			_nextTickMultiplier = 1;
			_ticksDone = 0;
			_ticks = 0;
			_tickTimes = null;
			_accelerationFactor = 1;
		}

		/// <summary>
		/// Keys the ally's instance by source id (the player's id when source is null) and effect
		/// name. On first use it creates, registers and tracks a clone, so later calls for the same
		/// pair return that same instance.
		/// </summary>
		private PeriodicHealEffect GetAllyHot(PetInstanceTask source, AllyTask ally) {
			int sourceId = source == null ? _sim.Player.Id : source.Id;
			var hot = ally.GetHot(sourceId, Name);
			if (hot == null) {
				hot = Clone();
				hot.Source = source;
				hot.AllyTarget = ally;
				hot._master = _master;
				ally.AddHot(sourceId, hot);
				_childInstances.Add(hot);
			}
			return hot;
		}

		/// <summary>
		/// The master runs Execute on the clone of each ally chosen by target mode, using the
		/// current source. Clones go through the base Execute, which reaches OnExecute and Apply.
		/// </summary>
		public override void Execute() {
			if (_isMaster) {
				foreach (var ally in _applyTargetInfo.GetAllies()) {
					var hot = GetAllyHot(_sim.CurrentSourceTask, ally);
					hot.Execute();
				}
			} else {
				base.Execute();
			}
		}

		protected override void OnExecute() {
			Apply();
		}

		/// <summary>
		/// Handles both first application and refresh. It evaluates interval, duration and ticks,
		/// builds explicit tick times when no interval exists, and optionally snapshots the tick
		/// amount. It then either starts fresh or merges into the running HoT according to the
		/// refresh type.
		/// </summary>
		private void Apply() {
			// Snapshots are taken before any state changes, so queries at the cutoff see the
			// pre-apply values.
			TakeSnapshot();
			_master.SnapshotActiveCounts();
			ExtendCounts.Clear();
			_accelerationFactor = 1;
			int stacks = 1;
			if (_funcStacksPerApplication != -1) {
				// A StacksPerApplication result of 0 is treated as 1.
				stacks = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksPerApplication));
				if (stacks == 0)
					stacks = 1;
			}
			// A Stack-type refresh of a live HoT only adds stacks and leaves timing alone.
			// Otherwise, an instance that is becoming active is counted once before its state
			// changes.
			if (_refreshType == PeriodicRefreshTypes.Stack && IsActive) {
				AddStacks(stacks);
				return;
			}
			else if (!IsActive)
				UpdateActiveCounts(1);
			int prevTicks = 0;
			double prevTickAmount = 0;
			// Legacy with append keeps the old per-tick amount and tick count so the unpaid
			// remainder can be folded into the new ticks below.
			if (_refreshType == PeriodicRefreshTypes.Legacy && _appendHeal) {
				prevTicks = _ticks;
				prevTickAmount = _tickAmount;
			}

			_nextTickMultiplier = 1;
			int intervalMs = -1;
			if (_funcIntervalMs != -1) {
				intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
			}
			int durationMs = -1;
			if (_funcDurationMs != -1) {
				durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
			}
			_durationMs = durationMs;

			// Calculate ticks
			if (_funcTickCount != -1)
				_ticks = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTickCount)), 1);
			else if (durationMs != -1) {
				if (intervalMs == 0)
					throw new ChillFormatException($"{Name} returned 0 for the tick interval, which would lead to a divide-by-zero error.");
				// Example: a 12000 ms duration with a 3000 ms interval gives 4 ticks.
				// Convert.ToInt32 rounds halves to even, and the count never drops below 1.
				_ticks = Math.Max(Convert.ToInt32((double)durationMs / intervalMs), 1);
			} else
				_ticks = -1; // Handled in ScheduleNextTick

			// Without an interval, ticks are spread evenly. For example, 10000 ms over 4 ticks
			// gives a 2500 ms interval and tick times at now+2500, +5000 and +7500. The last tick
			// is pinned to now+10000 so that rounding cannot shift the end.
			if (_funcIntervalMs == -1) {
				if (_ticks <= 0 || durationMs <= 0)
					throw new ChillFormatException("A HoT with no defined Interval must have a non-zero Duration and Tick Count.");
				intervalMs = Convert.ToInt32((double)durationMs / _ticks);
				_tickTimes = new int[_ticks];
				for (int i = 0; i < _ticks - 1; i++)
					_tickTimes[i] = _sim.CurrentTimeMs + intervalMs * (i + 1);
				_tickTimes[_ticks - 1] = _sim.CurrentTimeMs + durationMs;
			}

			// Calculate snapshot heal value
			if (_snapshotHeal) {
				// The tick effect is set as the formula context while the heal formula runs, then
				// cleared.
				_sim.FormulaEffect = _tickEffect;
				_tickAmount = _sim.ExecuteDoubleFormula(_funcHeal);
				_sim.FormulaEffect = null;
			}

			if (_snapshotInterval)
				_tickInterval = intervalMs;

			// For Legacy this is the new snapshot total, which is later spread over one extra
			// tick.
			double prevHotAmount = 0;
			if (_refreshType == PeriodicRefreshTypes.Legacy)
				prevHotAmount = _tickAmount * _ticks;

			// Starts fresh when inactive, or when Restart replaces the running HoT. A Restart of
			// an active HoT fires refresh procs and logs as Refresh rather than Apply.
			if (!IsActive || _refreshType == PeriodicRefreshTypes.Restart) {
				bool wasRestart = false;
				if (IsActive && _refreshType == PeriodicRefreshTypes.Restart) {
					TryProcs(_refreshProcs);
					wasRestart = true;
				}
				if (_funcStartStack != -1)
					Stack = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStartStack));
				else
					Stack = stacks;
				// Start stacks are raised to the minimum but not capped at the maximum here.
				Stack = Math.Max(_minStacks, Stack);
				IsActive = true;
				if (_funcDurationMs != -1)
					_finishMs = _sim.CurrentTimeMs + durationMs;
				_lastTickMs = _sim.CurrentTimeMs;
				// Roll keeps one amount per tick; a fresh start fills every slot with the snapshot
				// amount.
				if (_refreshType == PeriodicRefreshTypes.Roll) {
					_rollingTicks = new double[_ticks];
					for (int i = 0; i < _ticks; i++)
						_rollingTicks[i] = _tickAmount;
				}
				if (_funcFirstIntervalMs != -1)
					intervalMs = _sim.ExecuteIntFormula(_funcFirstIntervalMs);
				// The first tick uses FirstIntervalSec when given, otherwise the normal interval.
				_sim.ScheduleTask(_tickTask, _sim.CurrentTimeMs + intervalMs);
				if (_sim.IsLoggingEnabled)
					LogAura(wasRestart ? SpellAuraEventType.Refresh : SpellAuraEventType.Apply);
			} else {
				// refreshing, cancelling current
				TryProcs(_refreshProcs);
				// A refresh adds stacks up to the maximum and closes the uptime segment that began
				// at the last apply.
				Stack = Math.Min(Stack + stacks, _maxStacks);
				if (IsReportEnabled)
					ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
				int tickTimeMs;
				// Each new slot gets the new amount plus the unpaid old slot, offset by the ticks
				// already done. For example, old [10,10,10,10] with 2 done and 4 new ticks of 12
				// gives [22,22,12,12]. The pending tick keeps its time, and the finish lands
				// ticks-1 intervals after it.
				if (_refreshType == PeriodicRefreshTypes.Roll) {
					var prevRolling = _rollingTicks;
					_rollingTicks = new double[_ticks];
					for (int i = 0; i < _ticks; i++) {
						_rollingTicks[i] = _tickAmount;
						if (i + _ticksDone < prevRolling.Length)
							_rollingTicks[i] += prevRolling[i + _ticksDone];
					}
					tickTimeMs = _tickTask.ScheduledTimeMs;
					_finishMs = tickTimeMs + intervalMs * (_ticks - 1);
				} else if (_refreshType == PeriodicRefreshTypes.Replace) {
					// Cap at 130% of original duration
					_finishMs = Math.Min(_finishMs + durationMs, Convert.ToInt32(_sim.CurrentTimeMs + 1.3 * durationMs));
					// With no tick pending, the next tick is assumed to fall one interval after
					// the last one.
					tickTimeMs = _tickTask.ScheduledTimeMs == NotSetMs ? _lastTickMs + intervalMs : _tickTask.ScheduledTimeMs;
					if (tickTimeMs > _finishMs) {
						// This is possible if the duration was capped; we need to give partial ticks for the end
						_nextTickMultiplier = (_finishMs - _sim.CurrentTimeMs) / (double)intervalMs;
						tickTimeMs = _finishMs;
					}
				} else if (_refreshType == PeriodicRefreshTypes.Legacy) {
					// The finish moves to ticks intervals past the pending tick, one tick is
					// added, and the total is spread over the new count. For example, 100 over 4
					// ticks is 400, which becomes 80 each over 5. With append, the old unpaid
					// amount is added: 50 per tick with 1 of 4 done adds 150/5 = 30 per tick.
					tickTimeMs = _tickTask.ScheduledTimeMs;
					_finishMs = tickTimeMs + intervalMs * _ticks;
					_ticks++;
					_tickAmount = prevHotAmount / _ticks;
					if (_appendHeal) {
						var addedAmount = prevTickAmount * (prevTicks - _ticksDone);
						if (_sim.IsLoggingEnabled)
							LogInfoEvent("", $"{prevTickAmount.ToString("F1")} from old added to {prevHotAmount.ToString("F1")} over {_ticks} new ticks", -1, 0);
						_tickAmount += addedAmount / _ticks;
					}
				} else
					throw new NotImplementedException();
				// The task is rescheduled only when the tick time actually changed.
				if (_tickTask.ScheduledTimeMs != tickTimeMs)
					_sim.RescheduleTask(_tickTask, tickTimeMs);
				if (_sim.IsLoggingEnabled)
					LogAura(SpellAuraEventType.Refresh);
			}
			// Every path restarts the uptime segment and counts ticks from zero for the new
			// application.
			_appliedMs = _sim.CurrentTimeMs;
			_ticksDone = 0;
			UpdateState(); // This lets everything that needs to know about the HoT know that it exists
			TryProcs(_appliedProcs);
			if (_tickImmediate) {
				// Do this last so anything that needs to happen gets taken care of before the spell goes off
				var amount = TickHealing();
				_tickEffect.DoHeal(amount);
			}
		}

		/// <summary>
		/// Divides the interval by factor and moves the pending tick so the same fraction of the
		/// current interval remains. For example, last tick at 0, next at 3000 and now at 1500
		/// leaves 0.5 remaining; factor 1.5 gives a 2000 ms interval, so the next tick is at
		/// now+1000. The finish, any snapshot's time remaining and the stored duration are then
		/// adjusted to match.
		/// </summary>
		public void Accelerate(double factor) {
			if (!IsActive)
				return;
			if (_funcFirstIntervalMs != -1)
				throw new ChillFormatException("Accelerating HoTs with a custom first tick interval is not currently supported. Contact CyvaRa if you need this functionality to properly model a spell.");
			var tickInterval = GetIntervalMs();
			_accelerationFactor = factor;
			tickInterval = Convert.ToInt32(tickInterval / factor);
			if (_snapshotInterval)
				_tickInterval = tickInterval;
			var pctComplete = (double)(_tickTask.ScheduledTimeMs - _sim.CurrentTimeMs) / (_tickTask.ScheduledTimeMs - _lastTickMs);
			_sim.RescheduleTask(_tickTask, Convert.ToInt32(_sim.CurrentTimeMs + pctComplete * tickInterval));
			if (_funcIntervalMs == -1) {
				// Ticks after the pending one are respaced by the new interval from the
				// rescheduled tick, and the last of them becomes the finish.
				for (int i = _ticksDone + 1; i < _ticks; i++) {
					_tickTimes[i] = _tickTask.ScheduledTimeMs + tickInterval * (i - _ticksDone);
				}
				_finishMs = _tickTimes[_ticks - 1];
			} else if (_finishMs != -1) {
				if (_snapshotInterval)
					_finishMs = _tickTask.ScheduledTimeMs + tickInterval * (_ticks - _ticksDone - 1);
				else {
					// No easy way to predict rolling cooldown resets. Just estimate it
					pctComplete = (double)(_finishMs - _sim.CurrentTimeMs) / (double)_durationMs;
					// Example: 6000 ms left of a 12000 ms duration with factor 2 gives fraction
					// 0.5 of a 6000 ms duration, so the finish is now+3000.
					var newDurationMs = _durationMs / factor;
					_finishMs = Convert.ToInt32(_sim.CurrentTimeMs + pctComplete * newDurationMs);
				}
			}
			if (_snapshot != null) {
				if (_funcDurationMs == -1)
					_snapshot.TimeRemainingMs = IsActive ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs : 0;
				else
					_snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;
			}
			if (_durationMs != -1)
				_durationMs = Convert.ToInt32(_durationMs / factor);
			if (_sim.IsLoggingEnabled)
				LogInfoEvent(factor.ToString("F2"), "HoT accelerated.", SourceId, AllyTarget.Id);
		}

		// Used for spreading instance effects - doesn't log
		public void Spread(AllyTask ally, DotSpreadActions action) {
			var hot = GetAllyHot(_sim.CurrentSourceTask, ally);
			if (action == DotSpreadActions.Apply) {
				hot.Apply();
				return;
			} else if (action == DotSpreadActions.ExecuteSpell) {
				hot.Spell.Execute();
				return;
			}
			// Any other action copies this instance's live state into the target's instance. The
			// arrays, extension map and snapshot are copied so the two never share mutable data.
			hot.TakeSnapshot();
			_master.SnapshotActiveCounts();
			if (!hot.IsActive && IsActive)
				hot.UpdateActiveCounts(1);
			hot._finishMs = _finishMs;
			hot._durationMs = _durationMs;
			hot._appliedMs = _appliedMs;
			hot._lastTickMs = _lastTickMs;
			hot._rollingTicks = _rollingTicks?.ToArray();
			hot._tickAmount = _tickAmount;
			hot._tickInterval = _tickInterval;
			hot._nextTickMultiplier = _nextTickMultiplier;
			hot._accelerationFactor = _accelerationFactor;
			hot._ticksDone = _ticksDone;
			hot._ticks = _ticks;
			hot._tickTimes = _tickTimes?.ToArray();
			hot.IsActive = IsActive;
			hot.Stack = Stack;
			hot.ExtendCounts = new Dictionary<int, int>(ExtendCounts);

			hot._snapshot = _snapshot?.Clone();

			if (_tickTask.ScheduledTimeMs == NotSetMs) {
				// UpdateState is guaranteed to schedule the first tick, but the new HoT probably was not active due to TakeSnapshot,
				// so the tick task wasn't scheduled.
				_sim.CancelTask(hot._tickTask);
				hot.ScheduleNextTick();
			} else
				_sim.ScheduleTask(hot._tickTask, _tickTask.ScheduledTimeMs); // don't re-run the snapshot formulas
			// Lets the ally see the copied state.
			hot.UpdateState();

			if (_sim.IsLoggingEnabled)
				LogInfoEvent("Spread", $"Spread from {AllyTarget.Json.Title} {AllyTarget.Id}", -1, ally.Id);
		}

		public void Remove() {
			RemoveInternal(false);
		}

		/// <summary>
		/// fromExecute is true when called from within this instance's own tick run, where its task
		/// is not cancelled again. The order is: snapshot, stop ticks, close uptime, decrement
		/// counts, clear state, log, notify the ally. Removed procs run last, with the current ally
		/// temporarily set to this HoT's target.
		/// </summary>
		private void RemoveInternal(bool fromExecute) {
			if (!IsActive)
				return;
			TakeSnapshot();
			_master.SnapshotActiveCounts();
			if (!fromExecute)
				_sim.CancelTask(_tickTask);
			if (IsReportEnabled)
				ReportRow().Uptime += _sim.CurrentTimeMs - _appliedMs;
			UpdateActiveCounts(-1);
			IsActive = false;
			Stack = 0;
			ResetState();
			if (_sim.IsLoggingEnabled)
				LogAura(SpellAuraEventType.Remove);
			UpdateState();
			if (_removedProcs != null) {
				var prevAlly = _sim.CurrentAllyTask;
				_sim.SetAlly(AllyTarget);
				TryProcs(_removedProcs);
				_sim.SetAlly(prevAlly);
			}
		}

		/// <summary>
		/// Does nothing when inactive or already at the maximum, and clamps the result to the
		/// maximum. fromRefresh suppresses the AddStack log.
		/// </summary>
		public void AddStacks(int stacks, bool fromRefresh=false) {
			if (!IsActive || Stack >= _maxStacks)
				return;
			TakeSnapshot();
			Stack = Math.Min(Stack + stacks, _maxStacks);
			UpdateState();
			if (_sim.IsLoggingEnabled && !fromRefresh)
				LogAura(SpellAuraEventType.AddStack);
		}

		/// <summary>
		/// Stacks never fall below the minimum; reaching 0, which requires a minimum of 0, removes
		/// the HoT entirely.
		/// </summary>
		public void RemoveStacks(int stacks) {
			int targetStacks = Math.Max(Stack - stacks, _minStacks);
			if (targetStacks == 0) {
				RemoveInternal(false);
			} else {
				TakeSnapshot();
				Stack = targetStacks;
				UpdateState();
				if (_sim.IsLoggingEnabled)
					LogAura(SpellAuraEventType.RemoveStack);
			}
		}

		/// <summary>
		/// Roll reads the current tick's slot. Snapshot types use the stored amount, while other
		/// types evaluate the heal formula now and apply the partial-tick multiplier. Stack scaling
		/// applies to every type except Roll; for example, a 200 amount with 3 stacks yields 600.
		/// </summary>
		public double TickHealing() {
			if (!IsActive)
				return 0.0;
			double tickHeal;
			if (_refreshType == PeriodicRefreshTypes.Roll)
				tickHeal = _rollingTicks[_ticksDone]; // TotalTicksApplied has already been updated, so _ticksDone will be 1 for the first tick
			else {
				if (_snapshotHeal)
					tickHeal = _tickAmount;
				else {
					_sim.FormulaEffect = _tickEffect;
					tickHeal = _sim.ExecuteDoubleFormula(_funcHeal);
					tickHeal *= _nextTickMultiplier;
					_sim.FormulaEffect = null;
				}
				if (_scalesWithStacks)
					tickHeal *= Stack;
			}
			return tickHeal;
		}

		/// <summary>
		/// Roll sums the unpaid slots. Other types take a full-tick amount, with the multiplier
		/// forced to 1 and then restored, and count the remaining ticks. For example, a pending
		/// tick at now+1000, a 3000 ms interval, a finish at now+5500 and 100 per tick give ticks
		/// at 1000 and 4000 for 200. Replace then adds (5500-4000)/3000 = 0.5 of a tick, for 250 in
		/// all.
		/// </summary>
		public double HealingRemaining() {
			if (!IsActive)
				return 0.0;
			double healingRemaining = 0;

			if (_refreshType == PeriodicRefreshTypes.Roll) {
				for (int i = _ticksDone; i < _rollingTicks.Length; i++)
					healingRemaining += _rollingTicks[i];
			} else {
				var prevMultiplier = _nextTickMultiplier;
				_nextTickMultiplier = 1;
				var tickHealing = TickHealing();
				_nextTickMultiplier = prevMultiplier;
				if (_funcDurationMs == -1 || _funcIntervalMs == -1)
					healingRemaining = tickHealing * (_ticks - _ticksDone);
				else {
					var intervalMs = GetIntervalMs();
					if (intervalMs == 0)
						throw new ChillFormatException("Attempt to calculate HealingRemaining, but the current tick interval is 0, so we can't figure out how many more ticks will happen.");
					var nextTick = _tickTask.ScheduledTimeMs;
					if (nextTick == NotSetMs)
						nextTick = _sim.CurrentTimeMs + intervalMs;
					while (nextTick <= _finishMs) {
						healingRemaining += tickHealing;
						nextTick += intervalMs;
					}
					if (_refreshType == PeriodicRefreshTypes.Replace) {
						// nextTick > _finishMs, so there is a partial tick
						var ticksLeft = (_finishMs - (nextTick - intervalMs)) / (double)intervalMs;
						healingRemaining += ticksLeft * tickHealing;
					}
				}
			}
			return healingRemaining;
		}

		/// <summary>
		/// Returns 0 without a current ally; otherwise it looks up, or creates, the instance for
		/// the current source and ally.
		/// </summary>
		public int GetIntervalForTargetMs() {
			if (_sim.CurrentAllyTask == null)
				return 0;
			var hot = GetAllyHot(_sim.CurrentSourceTask, _sim.CurrentAllyTask);
			return hot?.GetIntervalMs() ?? 0;
		}

		/// <summary>
		/// When inactive, it returns the formula result, or 0 without an interval. A snapshotted
		/// interval returns the stored value, and explicit tick times give the gap to the next one.
		/// Otherwise the formula is evaluated now and divided by any acceleration.
		/// </summary>
		private int GetIntervalMs() {
			if (!IsActive)
				return _funcIntervalMs == -1 ? 0 : _sim.ExecuteIntFormula(_funcIntervalMs);
			if (_snapshotInterval)
				return _tickInterval;
			if (_funcIntervalMs == -1)
				return _tickTimes[_ticksDone] - _sim.CurrentTimeMs;
			if (_accelerationFactor != 1)
				return Convert.ToInt32(_sim.ExecuteIntFormula(_funcIntervalMs) / _accelerationFactor);
			return _sim.ExecuteIntFormula(_funcIntervalMs);
		}

		/// <summary>
		/// Heals, counts the tick, then schedules the next tick or removes the HoT.
		/// </summary>
		private void Tick() {
			var tickHealing = TickHealing();
			_tickEffect.DoHeal(tickHealing);

			_ticksDone++;
			ScheduleNextTick();
		}

		/// <summary>
		/// Ends the HoT when all planned ticks are done (no duration) or the finish is reached
		/// (with duration). Under Replace, the last interval is cut to the finish and scaled; for
		/// example, 1200 ms left of a 3000 ms interval gives a 0.4 multiplier and a tick in 1200
		/// ms.
		/// </summary>
		private void ScheduleNextTick() {
			if ((_funcDurationMs == -1 && _ticksDone == _ticks)
				|| (_funcDurationMs != -1 && _sim.CurrentTimeMs >= _finishMs))
				RemoveInternal(true);
			else {
				_lastTickMs = _sim.CurrentTimeMs;
				int intervalMs = GetIntervalMs();
				if (_refreshType == PeriodicRefreshTypes.Replace && _sim.CurrentTimeMs + intervalMs > _finishMs) {
					_nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / intervalMs;
					intervalMs = _finishMs - _sim.CurrentTimeMs;
				}
				_sim.ScheduleTask(_tickTask, _sim.CurrentTimeMs + intervalMs);
			}
		}

		/// <summary>
		/// Adds ms to the finish, where a negative value shortens it; Roll HoTs and HoTs without a
		/// duration throw. The extension is counted before any removal, so it is logged either way.
		/// </summary>
		public void Extend(int ms, bool alignToTick, int effectId) {
			if (!IsActive)
				return;
			if (_refreshType == PeriodicRefreshTypes.Roll)
				throw new ChillInvalidOperationException($"Rolling HoTs do not support extending: {Name}");
			if (_funcDurationMs == -1)
				throw new ChillFormatException($"HoTs without a defined duration do not support extending: {Name}");
			ExtendCounts.IncrementItem(effectId);
			var origFinishMs = _finishMs;
			var newFinishMs = _finishMs + ms;
			if (newFinishMs <= _sim.CurrentTimeMs)
				RemoveInternal(false); // Only happens when < -6 sec, so always an extension of something that would last less than 1 sec
			else {
				TakeSnapshot();
				_finishMs = newFinishMs;
				var intervalMs = GetIntervalMs();
				var tickTimeMs = _tickTask.ScheduledTimeMs;
				if (tickTimeMs == NotSetMs)
					tickTimeMs = _lastTickMs + intervalMs;
				if (alignToTick) {
					// Integer division gives whole intervals between the pending tick and the new
					// finish. The finish then snaps to the nearer of the tick times on either side
					// of it. The interval comes from GetIntervalMs for every refresh type.
					var ticksPast = Math.Max(0, _finishMs - tickTimeMs) / intervalMs;
					var prevTickTime = tickTimeMs + intervalMs * ticksPast;
					var nextTickTime = prevTickTime + intervalMs;
					// Example: a pending tick at 1000, a 3000 ms interval and a finish of 8500
					// give ticksPast 2, prev 7000 and next 10000. 8500 is 1500 from each, and a
					// tie snaps to the next tick.
					if (prevTickTime <= _finishMs && _finishMs - prevTickTime < nextTickTime - _finishMs)
						_finishMs = prevTickTime;
					else
						_finishMs = nextTickTime;
					ms = _finishMs - origFinishMs;
				}
				// The multiplier is reset, and lowered only under Replace when the pending tick
				// falls past the new finish.
				_nextTickMultiplier = 1;
				if (_refreshType == PeriodicRefreshTypes.Replace && tickTimeMs > _finishMs) {
					// This is possible if the duration was capped; we need to give partial ticks for the end
					_nextTickMultiplier = (_finishMs - _lastTickMs) / (double)intervalMs;
				}
				UpdateState();
			}

			if (_sim.IsLoggingEnabled)
				LogAura(SpellAuraEventType.Extend, ExtendCounts[effectId], $"Extended by {ms}ms");
		}

		/// <summary>
		/// A snapshot matching the current cutoff, when snapshots are enabled, takes precedence
		/// over live state; the same holds for stacks and time remaining.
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
			if (snapshot != null)
				return snapshot.TimeRemainingMs / 1000.0;
			// Without a duration, time remaining counts only to the next tick.
			if (_funcDurationMs == -1) {
				if (!IsActive)
					return 0.0;
				// Because applying a HoT updates & rolls the cooldown, this should only be possible for channels.
				return (_tickTask.ScheduledTimeMs - _sim.CurrentTimeMs) / 1000.0;
			}
			if (!IsActive)
				return 0.0;
			return (_finishMs - _sim.CurrentTimeMs) / 1000.0;
		}

		/// <summary>
		/// Without a duration, interval × ticks is used; for example, 2000 ms × 5 gives 10 s.
		/// </summary>
		public double GetDurationSec() {
			if (_funcDurationMs == -1) {
				if (_funcIntervalMs != -1 && _funcTickCount != -1) {
					int intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
					int ticks = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTickCount)), 1);
					return intervalMs * ticks / 1000.0;
				} else
					throw new ChillFormatException("A HoT must have a duration, or an interval and tick count in order to calculate its duration.");
			}
			return _sim.ExecuteIntFormula(_funcDurationMs) / 1000.0;
		}

		/// <summary>
		/// Reads the master's counts, or its frozen copy while a count snapshot is held.
		/// </summary>
		public int GetActiveCount(AllyTypes type) {
			if (_master._countSnapshotTimeMs != NotSetMs)
				return _master._snapshotActiveCounts[(int)type];
			else
				return _master._activeCounts[(int)type];
		}

		/// <summary>
		/// Replace HoTs with a duration can be refreshed once under 30% remains; for example, 3000
		/// of 12000 ms is 0.25. Every other case requires the HoT to be inactive.
		/// </summary>
		public bool CanRefresh() {
			if (_funcDurationMs == -1)
				return !IsActive;
			else if (_refreshType == PeriodicRefreshTypes.Replace)
				return !IsActive || (_finishMs - _sim.CurrentTimeMs) / ((double)_durationMs) < 0.3;
			return !IsActive;
		}

		/// <summary>
		/// Returns the absolute scheduled tick time, creating the instance if absent; an idle task
		/// yields NotSetMs.
		/// </summary>
		public int NextTickForTargetMs() {
			if (_sim.CurrentAllyTask == null)
				return 0;
			var hot = GetAllyHot(_sim.CurrentSourceTask, _sim.CurrentAllyTask);
			if (hot == null)
				return 0;
			return hot._tickTask.ScheduledTimeMs;
		}

		/// <summary>
		/// Runs on the master only. It drops a count snapshot made at an earlier cutoff. Then, at
		/// or past a nonzero cutoff, it copies the live counts once, and UpdateActiveCounts mirrors
		/// later changes into the copy.
		/// </summary>
		private void SnapshotActiveCounts() {
			if (!_isMaster)
				throw new InvalidOperationException();
			if (_countSnapshotTimeMs != NotSetMs && _countSnapshotTimeMs != _sim.SnapshotCutoffMs) {
				// We are done snapshotting
				Array.Clear(_snapshotActiveCounts, 0, _snapshotActiveCounts.Length);
				_countSnapshotTimeMs = NotSetMs;
			}
			if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
				return; // No snapshot currently; don't do anything
			if (_countSnapshotTimeMs == NotSetMs) {
				_countSnapshotTimeMs = _sim.SnapshotCutoffMs;
				for (int i = 0; i < _activeCounts.Length; i++)
					_snapshotActiveCounts[i] = _activeCounts[i];
			}
		}

		/// <summary>
		/// Runs on clones only. The None slot always changes as the total, and the ally's own type
		/// slot changes too unless that type is None.
		/// </summary>
		private void UpdateActiveCounts(int inc) {
			if (inc == 0)
				return;
			if (_isMaster)
				throw new InvalidOperationException();
			_master._activeCounts[NONE_ALLY_TYPE] += inc;
			var allyType = (int)AllyTarget.Type;
			if (allyType != NONE_ALLY_TYPE)
				_master._activeCounts[allyType] += inc;
			if (_master._countSnapshotTimeMs != NotSetMs && !_sim.InUnpredictableEvent) {
				// Don't let applying/refreshing/removing HoTs to react to snapshots, though
				_master._snapshotActiveCounts[NONE_ALLY_TYPE] += inc;
				if (allyType != NONE_ALLY_TYPE)
					_master._snapshotActiveCounts[allyType] += inc;
			}
		}

		/// <summary>
		/// Discards a snapshot from an earlier cutoff. At or after a nonzero cutoff it records the
		/// state only once, so the first change in the window keeps the pre-change values. Time
		/// remaining is measured from the cutoff, to the next tick without a duration or to the
		/// finish otherwise.
		/// </summary>
		private void TakeSnapshot() {
			if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs)
				_snapshot = null;
			if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
				return; // No snapshot currently; don't do anything
			if (_snapshot == null) {
				_snapshot = new HotSnapshot()
				{
					TimeMs = _sim.SnapshotCutoffMs,
					IsActive = IsActive,
					Stack = Stack
				};
				if (_funcDurationMs == -1)
					_snapshot.TimeRemainingMs = IsActive ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs : 0;
				else
					_snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;
			}
		}

		/// <summary>
		/// A null result makes callers fall back to live state.
		/// </summary>
		private HotSnapshot GetSnapshot() {
			// We should only get snapshots for older times, since the spell should be called before the target's HoT is expired
			if (!_sim.UseSnapshots || _snapshot == null || _snapshot.TimeMs != _sim.SnapshotCutoffMs)
				return null;
			return _snapshot;
		}

		/// <summary>
		/// After any snapshot sync, the ally target is always told of the change through UpdateHot.
		/// </summary>
		private void UpdateState() {
			if (_snapshot != null && !_sim.InUnpredictableEvent) {
				// Update snapshot if currently making a new one, since periodic heal effects should be snapshot before any reactions happen
				_snapshot.IsActive = IsActive;
				_snapshot.Stack = Stack;
				if (_funcDurationMs == -1)
					_snapshot.TimeRemainingMs = IsActive ? _tickTask.ScheduledTimeMs - _sim.SnapshotCutoffMs : 0;
				else
					_snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;
			}
			AllyTarget.UpdateHot(this);
		}

		public override List<AllyTask> AlliesInRadius(bool centerOnSelf) {
			// Only called for apply (since we execute the tick effect manually), so centerOnSelf is unused
			return _tickEffect.AlliesInRadius(centerOnSelf);
		}

		/// <summary>
		/// Healing report row keyed by report actor, ally and effect identifier; it accumulates
		/// uptime.
		/// </summary>
		private FightReportRow ReportRow() {
			return _sim.Data.GetHealingRow(CurrentReportActorId(), AllyTarget.Id, Identifier.Id);
		}

		/// <summary>
		/// Amount carries the extend count, and the text shows the time remaining, which may come
		/// from a snapshot.
		/// </summary>
		private void LogAura(SpellAuraEventType type, int extendCount=0, string info=null) {
			var amountStr = $"{GetTimeRemainingSec().ToString("F1")}s left";
			if (info != null)
				amountStr = $"{amountStr}, {info}";
			LogEvent(new SpellAuraEvent() { AuraEventType = type, Stacks = Stack, Amount = extendCount }, -1, AllyTarget.Id, default(SpellTypes), amountStr);
		}
	}
}
