using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
	internal abstract class PeriodicEffect : MultiUnitEffectBase
	{
		private bool _init;

		#region State variables

		protected int _finishMs;
		protected int _appliedMs;
		protected int _durationMs;
		protected int _lastTickMs;

		protected int _intervalMs;
		protected int _roundingTicks, _roundingIntervalMs, _roundingApplyMs;

		// multiplier for next tick if periodic effect finishes
		// before tick, used for partial ticks

		protected double _nextTickMultiplier;
		protected bool _noTickOnNext;

		// the number of periodic ticks that have
		// occured since apply
		protected int _ticksDone;

		// the total amount of ticks that should
		// occur since application, based on dot
		// duration
		protected int _ticks;
		protected double _accelerationFactor;

		protected bool _isImmediateTick;
		protected bool _cancelled;
		protected bool _refreshed;

		#endregion

		#region cached value variables

		// should the interval be snapshotted when applied or refreshed
		protected bool _snapshotInterval;
		protected bool _ticksImmediately, _partialTick;
		protected PeriodicRefreshTypes _refreshType;
		protected int _minStacks;
		public int Stack { get; protected set; }
		public int MaxStacks { get; private set; }

		public bool AttachToTarget;
		public bool AttachToAlly;

		protected bool _isMaster;

		protected int _funcDurationMs = -1;
		protected int _funcTicks = -1;
		protected int _funcIntervalMs = -1;
		protected int _funcFirstIntervalMs = -1;
		protected int _funcStartStack = -1;
		protected int _funcStacksPerApplication = -1;

		public Dictionary<int, int> ExtendCounts = new Dictionary<int, int>();

		protected PeriodicTask _task;

		#endregion

		#region Cached procs

		protected Proc[] _applyProcs;
		protected Proc[] _refreshProcs;
		protected Proc[] _tickProcs;
		protected Proc[] _expireProcs;

		#endregion

		#region Snapshots

		// this snapshot is the periodic effect's info that
		// is snapshotted when the target's dot state is updated,
		// i.e. by setting it to / refreshing it to / extending it to...
		protected Snapshot _snapshot;

		protected class Snapshot
		{
			public int TimeMs;
			public bool IsActive;
			public int Stack;
			public int TimeRemainingMs;

			public Snapshot Clone()
			{
				return (Snapshot)MemberwiseClone();
			}
		}

		#endregion

		protected bool _isDot, _isHot;

		#region Initialization

		#region Abstract methods

		protected abstract PeriodicEffect InitializeInstance(PetInstanceTask unit, NpcTask target, AllyTask ally);
		protected abstract IEnumerable<PeriodicEffect> GetInstances(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally);
		protected abstract PeriodicEffect GetMostRelevant();
		protected abstract void OnTick(bool isImmediate);
		protected abstract void LogApplied();
		protected abstract void LogRefreshed();
		protected abstract void LogAddStack();
		protected abstract void LogRemoveStack();
		protected abstract void LogRemoved();
		protected abstract void LogExtend(int count, int ms);
		protected abstract void LogAccelerate(double factor);

		#endregion

		public PeriodicEffect(WowSimulator sim, EffectJson json, SpellAction spell)
			: base(sim, json, spell)
		{
			_task = new PeriodicTask(_sim, this);
			Initialize();
		}

		// must be called after initialize
		protected void ClonePeriodicBase(PeriodicEffect ret)
		{
			CloneBase(ret);
			ret._isMaster = false;
			ret._task = new PeriodicTask(ret._sim, ret);
			ret.ExtendCounts = new Dictionary<int, int>();
		}

		// these values should be initialized, possibly not at first
		// reset, like speed modified formulas
		protected override void OnInitialize()
		{
			base.OnInitialize();

			_isMaster = true;
			
			if (Json.DurationSec != null)
			{
				var formula = SpellAction.ModifyFormulaBySpellSpeed("DurationSec", Json.DurationSec);
				_funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", formula);
			}
			if (Json.Ticks != null)
			{
				_funcTicks = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "Ticks", Json.Ticks);
			}
			if (Json.IntervalSec != null)
			{
				var formula = SpellAction.ModifyFormulaBySpellSpeed("IntervalSec", Json.IntervalSec);
				_funcIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "IntervalSec", formula);
			}
			if (Json.FirstIntervalSec != null)
			{
				var formula = SpellAction.ModifyFormulaBySpellSpeed("FirstIntervalSec", Json.FirstIntervalSec);
				_funcFirstIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "FirstIntervalSec", formula);
			}
			if (_funcDurationMs == -1 && _funcIntervalMs == -1)
			{
				throw new ChillFormatException("Effect " + Name + ": A periodic effect must have either a Duration or Interval specified.");
			}

			// dots snapshot if the interval is set either explicit or an active duration and ticks
			_snapshotInterval = Json.SnapshotInterval || (Json.DurationSec != null && Json.Ticks != null);
			_ticksImmediately = Json.TickImmediately;
			_partialTick = Json.PartialTick;
			_refreshType = Json.PeriodicRefreshType;

			if (_partialTick && _funcDurationMs == -1)
			{
				throw new ChillFormatException("Effect " + Name + ": An explicit Duration is required if Partial Ticks are allowed.");
			}

			// validation
			switch (_refreshType)
			{
				case PeriodicRefreshTypes.Legacy:
					if (_funcDurationMs == -1 && _funcTicks == -1)
						throw new ChillFormatException("Effect " + Name + ": Legacy refresh type requires either an explicit Duration or Tick Count.");
					break;
				case PeriodicRefreshTypes.Replace:
				case PeriodicRefreshTypes.Extend:
					if (_funcDurationMs == -1)
						throw new ChillFormatException("Effect " + Name + ": Extend and 30% Rule refresh type requires an explicit Duration.");
					break;
				case PeriodicRefreshTypes.Stack:
				case PeriodicRefreshTypes.Restart:
					break;
				default:
					throw new ChillFormatException($"Effect {Name}: {_refreshType} refresh type is not supported. Use 30% Rule, Append, Extend, Stack, or Restart.");
			}

			// MinStacks and MaxStacks are evaluated once here and are not recomputed per
			// application.
			_minStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MinStacks", Json.MinStacks)(_sim);
			_minStacks = Math.Max(_minStacks, 0);
			MaxStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, "MaxStacks", Json.MaxStacks)(_sim);
			MaxStacks = Math.Max(MaxStacks, 1);
			if (Json.StartStacks != null)
			{
				_funcStartStack = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "StartStacks", Json.StartStacks);
			}
			if (Json.StacksPerApplication != null)
			{
				_funcStacksPerApplication = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "StacksPerApplication", Json.StacksPerApplication);
			}
		}

		protected override void OnReset()
		{
			ResetState();
			_task.Reset();
			_snapshot = null;

			// Proc arrays are sorted once, on the first reset only. Later resets keep their order.
			if (!_init)
			{
				_init = true;
				Proc.SortProcs(_applyProcs);
				Proc.SortProcs(_refreshProcs);
				Proc.SortProcs(_tickProcs);
				Proc.SortProcs(_expireProcs);
			}
		}

		#endregion

		protected virtual void ResetState()
		{
			IsActive = false;
			Stack = 0;

			_finishMs = -1;
			_appliedMs = -1;
			_durationMs = -1;
			_lastTickMs = -1;
			_intervalMs = -1;
			_roundingTicks = -1;
			_roundingApplyMs = -1;
			_roundingIntervalMs = -1;

			_ticks = -1;
			_ticksDone = 0;
			_noTickOnNext = false;
			_nextTickMultiplier = 1;
			_accelerationFactor = 1;
			_isImmediateTick = false;
			ExtendCounts.Clear();
		}

		#region Parent Execution

		// we override Execute to negate target individuality
		// the most importantly, we want to limit setting SpellStackValue
		// to only the spell activation, but still execute stacks for
		// each registered unit
		public override void Execute()
		{
			// if we aren't the last effect to execute ('master'),
			// the execution should be passed to all other registered
			// effects
			if (_isMaster)
			{
				// we don't use a spell stack value here,
				// because the effect is over a time period,
				// the spell's stack value at application time
				// is irrelevant
				if (AttachToTarget)
				{
					foreach (var target in _targetInfo.GetNpcs(_sim.CurrentNpcTask))
					{
						// we only attach to targets if they're currently present
						if (target.IsPresent || (_sim.CurrentTimeMs < 0 && target == _sim.PreFightNpcTask))
						{
							var effect = InitializeInstance(null, target, null);
							effect.Execute();
						}
					}
				}
				else if (AttachToAlly)
				{
					_targetInfo.ForEachAlly(_sim.CurrentAllyTask, 
						ally =>
						{
							var effect = InitializeInstance(null, null, ally);
							effect.Execute();
						});
				}
				else
				{
					var prevSource = _sim.CurrentSourceTask;
					var prevNpc = _sim.CurrentNpcTask;
					var instances = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);
					foreach (var unit in instances)
					{
						// the effect must be initialized with the correct pet behind it,
						// since the effect will overwrite the sim's pettasks when 
						// it ticks and run the spell targeting system
						var effect = InitializeInstance(unit, null, null);
						// The source must be switched before Execute so targeting resolves for
						// this unit. It is restored after each instance.
						_sim.SetSource(unit, true);
						effect.Execute();
						_sim.SetSource(prevSource);
						_sim.SetTarget(prevNpc);
					}
				}
			}
			else
			{
				base.Execute();
			}
		}

		protected override void OnExecute()
		{
			Apply();
		}

		#endregion

		#region Stack Public Functions

		public void Apply()
		{
			if ((AttachToTarget && Target.IsDead) || (AttachToAlly && AllyTarget.IsDead))
			{
				return;
			}

			// snapshot before we actually do any operation that could alter
			// our current state
			TakeSnapshot();

			var stacks = 1;
			if (_funcStacksPerApplication != -1)
			{
				// A formula that yields zero still adds one stack. Negative results are not
				// filtered here.
				stacks = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksPerApplication));
				if (stacks == 0)
					stacks = 1;
			}

			// Stack-type effects only add stacks while active; duration and tick timing stay the
			// same.
			if (_refreshType == PeriodicRefreshTypes.Stack && IsActive)
			{
				AddStacks(stacks);
				return;
			}

			int intervalMs;

			// stack refreshed like restart and normal activation both
			// reset the duration lock, stack refreshed just add a stack
			// that resets the duration lock
			if (!IsActive || _refreshType == PeriodicRefreshTypes.Restart)
			{
				bool refreshed = false;
				// RESTART should refresh!
				if (IsActive && _refreshType == PeriodicRefreshTypes.Restart)
				{
					// This proc block is a little hard to explain. It is called here first, so that logging matches ingame logging (off of wago).
					// In the second one the blocks will differentiate between whether it was a re-application, or a straight application.
					TryProcs(_refreshProcs); 
					refreshed = true;
					OnRefresh();
				}

				ResetState();

				if (!refreshed)
				{
					OnApply();
				}

				if (_funcStartStack != -1)
				{
					Stack = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStartStack));
				}
				else
				{
					Stack = stacks;
				}
				// Start stacks never drop below MinStacks. MinStacks is at least 0 and MaxStacks
				// at least 1, per OnInitialize.
				Stack = Math.Max(_minStacks, Stack);

				// the interval or unit of time should be dependent on the current state of the sim
				// so it should be preprocessed
				if (_funcIntervalMs != -1)
				{
					intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
				}
				// no interval, so we have to estimate one by dividing duration by ticks
				else if (_funcDurationMs != -1 && _funcTicks != -1)
				{
					intervalMs = Convert.ToInt32(_sim.ExecuteIntFormula(_funcDurationMs)
						/ _sim.ExecuteDoubleFormula(_funcTicks));
				}
				// we have no interval either, so the duration is the interval
				else
				{
					intervalMs = _sim.ExecuteIntFormula(_funcDurationMs);
				}

				if (intervalMs == 0)
				{
					throw new ChillFormatException(_funcIntervalMs == -1 ? $"The duration for {Name} returned zero." : $"The interval for {Name} returned zero.");
				}

				if (_snapshotInterval)
				{
					_intervalMs = intervalMs;
				}
				_roundingIntervalMs = intervalMs;

				if (_funcDurationMs != -1)
				{
					_durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
					_finishMs = _sim.CurrentTimeMs + _durationMs;
					if (_durationMs == 0)
					{
						throw new ChillFormatException($"The duration for {Name} returned zero.");
					}
				}
				else
				{
					_ticks = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTicks));
					if (_ticks == 0)
					{
						throw new ChillFormatException($"The tick count for {Name} returned zero.");
					}
				}

				_roundingTicks = 0;
				int nextTickMs;
				if (_funcFirstIntervalMs != -1)
				{
					var firstIntervalMs = _sim.ExecuteIntFormula(_funcFirstIntervalMs);
					nextTickMs = _sim.CurrentTimeMs + firstIntervalMs;

					// If custom first interval is set that shortens the length of the first interval,
					// the next interval after it should still be based on the normal interval lenght
					// to circumvent the debt system
					// this is what "FirstIntervalSec" is meant to simulate
					_roundingTicks = 1;
				}
				else
				{
					nextTickMs = _sim.CurrentTimeMs + intervalMs;
				}

				// the next tick comes after the spell is ended
				if (_finishMs != -1 && nextTickMs > _finishMs)
				{
					if (_partialTick)
					{
						// Partial fraction of the first tick. Example: 1500 ms to finish and a
						// 2000 ms interval give a multiplier of 0.75, and the tick moves to the
						// finish time.
						_nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / (nextTickMs - _sim.CurrentTimeMs);
						nextTickMs = _finishMs;
					}
					else
					{
						// Without partial ticks, the effect wakes at the finish time only to
						// expire, and no tick fires.
						_noTickOnNext = true;
						nextTickMs = _finishMs;
					}

				}
				_sim.ScheduleTask(_task, nextTickMs);
				_appliedMs = _sim.CurrentTimeMs;
				_lastTickMs = _appliedMs;
				_roundingApplyMs = _appliedMs;

				if (_sim.IsLoggingEnabled)
				{
					if (refreshed)
						LogRefreshed();
					else
						LogApplied();
				}
			}
			// else we should refresh
			else
			{
				TryProcs(_refreshProcs);
				OnRefresh();
				_nextTickMultiplier = 1;

				Stack = Math.Min(Stack + stacks, MaxStacks);
				ExtendCounts.Clear();
				_accelerationFactor = 1;

				if (_funcIntervalMs != -1)
				{
					intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
				}
				else if (_funcDurationMs != -1 && _funcTicks != -1)
				{
					intervalMs = Convert.ToInt32(_sim.ExecuteIntFormula(_funcDurationMs)
						/ _sim.ExecuteDoubleFormula(_funcTicks));
				}
				else
				{
					intervalMs = _sim.ExecuteIntFormula(_funcDurationMs);
				}

				if (intervalMs == 0)
				{
					throw new ChillFormatException(_funcIntervalMs == -1 ? $"The duration for {Name} returned zero while refreshing." : $"The interval for {Name} returned zero while refreshing.");
				}

				if (_snapshotInterval)
				{
					_intervalMs = intervalMs;
				}
				_roundingIntervalMs = intervalMs;

				if (_refreshType == PeriodicRefreshTypes.Legacy)
				{
					if (_funcDurationMs != -1)
					{
						_durationMs = _sim.ExecuteIntFormula(_funcDurationMs);

						_roundingTicks = -1;

						// figure out the duration based on when the next
						// scheduled tick would be
						var referenceMs = _task.ScheduledTimeMs;

						// if the next tick would come now, or is currently executing,
						// the duration should extend from now
						if (_lastTickMs == _sim.CurrentTimeMs || _task.ScheduledTimeMs == int.MinValue)
						{
							referenceMs = _sim.CurrentTimeMs;
							_roundingTicks = 0;
						}

						// A Legacy refresh measures the new duration from the next pending tick,
						// so the time before that tick is kept.
						_finishMs = referenceMs + _durationMs;
						_roundingApplyMs = referenceMs;

						if (_durationMs == 0)
						{
							throw new ChillFormatException($"The duration for {Name} returned zero while refreshing.");
						}
					}
					else
					{
						// The extra tick accounts for the tick already scheduled. It is taken back
						// when that tick is running now.
						_ticks = 1 + Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTicks));
						// if the next tick would come now, or is currently executing, the tick count is off
						// and we need to reduce it by one again
						if (_lastTickMs == _sim.CurrentTimeMs || _task.ScheduledTimeMs == int.MinValue)
						{
							_ticks--;
						}
					}
				}
				else if (_refreshType == PeriodicRefreshTypes.Replace)
				{
					_durationMs = _sim.ExecuteIntFormula(_funcDurationMs);

					// simulates the somewhat complex 30% to 130% system, which also can result
					// in a shortening of the dot duration seconds.
					_finishMs = Math.Min(_finishMs + _durationMs, Convert.ToInt32(_sim.CurrentTimeMs + 1.30 * _durationMs));

					if (_durationMs == 0)
					{
						throw new ChillFormatException($"The duration for {Name} returned zero while refreshing.");
					}
				}
				else if (_refreshType == PeriodicRefreshTypes.Extend)
				{
					_durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
					_finishMs = _sim.CurrentTimeMs + _durationMs;

					if (_durationMs == 0)
					{
						throw new ChillFormatException($"The duration for {Name} returned zero while refreshing.");
					}
				}

				int tickMs = _task.ScheduledTimeMs;
				if (tickMs == int.MinValue)
				{
					tickMs = _sim.CurrentTimeMs + intervalMs;
				}

				// the next tick comes after the spell is ended
				if (_finishMs != -1 && tickMs > _finishMs)
				{
					if (_partialTick)
					{
						// The partial fraction is taken over the full interval since the last
						// tick, not only the part after now, so a refresh between ticks scales the
						// remaining part only.
						_nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / (tickMs - _lastTickMs);
						tickMs = _finishMs;
					}
					else
					{
						_noTickOnNext = true;
						tickMs = _finishMs;
					}
				}

				if (_refreshType != PeriodicRefreshTypes.Legacy)
				{
					// Resets the rounding anchor. When a tick is pending, the anchor becomes that
					// tick with -1 ticks done, so the rounding logic counts from it.
					if (_task.ScheduledTimeMs == int.MinValue)
					{
						_roundingTicks = 0;
						_roundingApplyMs = _sim.CurrentTimeMs;
					}
					else
					{
						_roundingTicks = -1;
						_roundingApplyMs = tickMs;
					}
				}

				// refreshing should reschedule the tick? in a lot of effects this is the only place
				// where rescheduling is actually done
				if (tickMs != _task.ScheduledTimeMs)
				{
					_sim.RescheduleTask(_task, tickMs);
				}

				_appliedMs = _sim.CurrentTimeMs;
				
				if (_sim.IsLoggingEnabled)
				{
					LogRefreshed();
				}
			}

			_ticksDone = 0;
			var wasActive = IsActive;
			IsActive = true;
			_cancelled = false;
			_refreshed = true;

			// The state from before IsActive was set decides this branch, so a plain first
			// application lands in OnApplied.
			if (!wasActive || _refreshType == PeriodicRefreshTypes.Restart)
				OnApplied(intervalMs);
			else
				OnRefreshed(intervalMs);

			UpdateState();

			TryProcs(_applyProcs);

			if (_ticksImmediately)
			{
				_isImmediateTick = true;
				OnTick(true);
				TryProcs(_tickProcs);
				_isImmediateTick = false;
			}
		}

		public void AddStacks(int stacks, bool fromRefresh = false)
		{
			if (!IsActive || Stack >= MaxStacks)
			{
				return;
			}

			TakeSnapshot();

			Stack = Math.Min(Stack + stacks, MaxStacks);

			UpdateState();

			if (_sim.IsLoggingEnabled && !fromRefresh)
			{
				LogAddStack();
			}
		}

		public void RemoveStacks(int stacks)
		{
			var remainingStacks = Math.Max(Stack - stacks, _minStacks);

			// if there would be no remaining stacks, the effect should fall off
			if (remainingStacks == 0)
			{
				// When MinStacks is 0 and the stacks drop to 0, the effect is removed along with
				// its expire procs.
				RemoveInternal(false);
				return;
			}

			TakeSnapshot();

			Stack = remainingStacks;

			UpdateState();

			if (_sim.IsLoggingEnabled)
			{
				LogRemoveStack();
			}
		}

		public void Remove(bool noProcs = false)
		{
			RemoveInternal(false, noProcs);
		}

		protected virtual void RemoveInternal(bool fromExecute, bool noProcs = false)
		{
			if (!IsActive)
			{
				return;
			}

			TakeSnapshot();

			// When called from a tick, the task has already run and is not scheduled, so there is
			// nothing to cancel.
			if (!fromExecute)
			{
				_sim.CancelTask(_task);
			}

			OnFinished();

			if (_sim.IsLoggingEnabled)
			{
				LogRemoved();
			}

			UpdateState();

			// logging should come before the proc evaluations
			
			if (!noProcs && _expireProcs != null)
			{
				if (AttachToTarget)
				{
					var prevTarget = _sim.CurrentNpcTask;
					_sim.SetTarget(Target);
					// some wiggle room for if debuff is removed at 5 yards
					var prevDist = Target.DistanceYd;
					// Expire procs are evaluated at attack range; the real distance is restored
					// after.
					Target.SetDistance(_sim.AttackRangeYd);
					TryProcs(_expireProcs);
					Target.SetDistance(prevDist);
					_sim.SetTarget(prevTarget);
				}
				else if (AttachToAlly)
				{
					var prevTarget = _sim.CurrentAllyTask;
					_sim.SetAlly(AllyTarget);
					TryProcs(_expireProcs);
					_sim.SetAlly(prevTarget);
				}
				else
				{
					TryProcs(_expireProcs);
				}
			}
		}

		public void MasterCancel(int sourceId, PetInstanceTask unit = null, NpcTask target = null, AllyTask ally = null)
		{
			// ToList copies the set first, so Cancel can change instance tracking during the loop.
			foreach (var instance in GetInstances(sourceId, unit, target, ally).ToList())
			{
				instance.Cancel();
			}
		}

		public void Cancel()
		{
			_cancelled = true;
			// Only a queued tick is cancelled and logged. If cancelled during its own tick, Tick
			// logs the removal after procs.
			if (_task.ScheduledTimeMs != int.MinValue)
			{
				_sim.CancelTask(_task);
				if (_sim.IsLoggingEnabled)
				{
					LogRemoved();
				}
			}
			OnFinished();
		}

		private void Tick()
		{
			// there's no point in ticking on a dead target, and anything that
			// uses cause is bound to the target presence
			if ((AttachToTarget && Target.IsDead) 
				|| (AttachToAlly && AllyTarget.IsDead) 
				|| (!AttachToTarget && !AttachToAlly && Pet != null && !_sim.PetTasks.Contains(Pet)))
			{
				OnFinished();
				return;
			}

			if (!_noTickOnNext)
			{
				_refreshed = false;
				OnTick(false);

				// I don't know why these are before the cancel check..
				// it has to do with overly aggressive conflation of partial ticks..
				// partial ticks that border on a refresh time are evaluated at the wrong time...
				// applying more adjustments to this will result in the same adjustment, since
				// it also aggressively conflates the calculated set of partial ticks to a desired set of future ticks

				TryProcs(_tickProcs);
				_ticksDone++;
				_roundingTicks++;

				_lastTickMs = _sim.CurrentTimeMs;

				// Cancel or refresh during OnTick or the procs has already handled scheduling, so
				// no next tick is queued here.
				if (_cancelled)
				{
					if (_sim.IsLoggingEnabled)
					{
						LogRemoved();
					}

					_cancelled = false;
					return;
				}

				if (_refreshed)
				{
					_refreshed = false;
					return;
				}
			}

			ScheduleNextTick();
		}

		protected void ScheduleNextTick()
		{
			// Tick-counted effects end on tick count, duration effects end on finish time.
			if ((_funcDurationMs == -1 && _ticksDone >= _ticks)
				|| (_funcDurationMs != -1 && _sim.CurrentTimeMs >= _finishMs))
			{
				RemoveInternal(true);
				return;
			}

			var intervalMs = GetIntervalMs();
			intervalMs = AdjustIntervalForRounding(intervalMs);

			_noTickOnNext = false;

			// this is where the magic in most games happens. It might not be exactly
			// as usual
			if (_finishMs != -1 && _sim.CurrentTimeMs + intervalMs > _finishMs)
			{
				// let's partial tick
				if (_partialTick)
				{
					// Same fraction for a later interval. Example: 600 ms left of a 2000 ms
					// interval gives 0.3.
					_nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / intervalMs;
				}
				else
				{
					_noTickOnNext = true;
				}
				intervalMs = _finishMs - _sim.CurrentTimeMs;
			}

			_sim.ScheduleTask(_task, _sim.CurrentTimeMs + intervalMs);
		}

		private int AdjustIntervalForRounding(int intervalMs)
		{
			// it is essential to have the exact expected total amount of ticks after the second tick,
			// so the regular intervalMs is changed if the rounding is off
			// maybe this functionality should be applied to every tick instead of just the second one (where it matters the most anyway)?
			if (_finishMs != -1 && _roundingApplyMs != -1 && _roundingIntervalMs != -1)
			{
				// calculate what it expected to be the amount of ticks after the second tick based on
				// where the last tick was, the dot finish time and the dot interval
				// this is rounded to the nearest tick count, because we want it to land on the very last number, not
				// overshoot it and be stuck in debt hell
				int ticksAfterSecondTick = Convert.ToInt32((double)(_finishMs - _roundingApplyMs) / _roundingIntervalMs);

				// Only acts when the coming tick is the last expected one, so earlier intervals
				// keep their nominal length.
				if (_roundingTicks + 1 == ticksAfterSecondTick)
				{
					// Snaps the tick onto the finish time when the scheduled time misses it by
					// only a rounding error. Example: 10000 ms from apply, 3333 ms interval gives
					// 3 expected ticks, and a miss of up to 3/2+1 = 2 ms is absorbed.
					if (Math.Abs(_sim.CurrentTimeMs + intervalMs - _finishMs) <= ticksAfterSecondTick / 2 + 1)
					{
						intervalMs = _finishMs - _sim.CurrentTimeMs;
					}
				}
			}

			return intervalMs;
		}

		#endregion

		#region Extension/Acceleration

		protected virtual void OnFinished()
		{
			ResetState();
		}

		public void Extend(int ms, bool alignToTick, int effectId)
		{
			if (!IsActive)
			{
				return;
			}

			ExtendCounts.IncrementItem(effectId, 1);

			if (_sim.IsLoggingEnabled)
			{
				LogExtend(ExtendCounts[effectId], ms);
			}

			if (_funcDurationMs == -1 && _funcTicks != -1)
			{
				// With tick-count effects, extend time is turned into ticks at one tick per
				// second, rounded to nearest. Example: 2500 ms gives 2, by banker's rounding.
				var addedTicks = Convert.ToInt32(ms / 1000.0);
				if (_ticksDone >= _ticks + addedTicks)
				{
					RemoveInternal(false);
					return;
				}
				TakeSnapshot();
				_ticks += addedTicks;
				UpdateState();
				return;
			}

			var curDuration = _finishMs;
			var newDuration = _finishMs + ms;
			var intervalMs = GetIntervalMs();

			// one tick time is aligned to the refresh path instead
			// of aligning the overall finishing time
			int nextTick = _task.ScheduledTimeMs == int.MinValue ? _lastTickMs + intervalMs : _task.ScheduledTimeMs;

			// figure out the exact 'finish' time of effect to match ingame behavior
			if (alignToTick)
			{
				// all we do here is some integer division to find out what would happen
				// if the effect was extended beyond where it currently is
				int remainingTicks = Math.Max(0, newDuration - nextTick) / intervalMs;

				// figure out duration if we round down
				var lowerTickTime = nextTick + (intervalMs * remainingTicks);

				// duration if we round up
				var upperTickTime = lowerTickTime + intervalMs;

				// duration should be the time to the closest tick
				// e.g. the one with a lower difference
				if (lowerTickTime <= newDuration && newDuration - lowerTickTime < upperTickTime - newDuration)
				{
					newDuration = lowerTickTime;
				}
				else
				{
					newDuration = upperTickTime;
				}

				// ms is recomputed so _durationMs grows by the aligned amount rather than the
				// requested one.
				ms = newDuration - curDuration;
			}

			if (newDuration <= _sim.CurrentTimeMs)
			{
				RemoveInternal(false);
				return;
			}

			TakeSnapshot();

			_durationMs += ms;

			_finishMs = newDuration;
			_noTickOnNext = false;

			// A shortened finish pulls the pending tick back to it. A longer one leaves it, since
			// ScheduleNextTick clamps later.
			if (_task.ScheduledTimeMs > _finishMs)
			{
				_sim.RescheduleTask(_task, _finishMs);
				if (_partialTick)
				{
					_nextTickMultiplier = (double)(_finishMs - _sim.CurrentTimeMs) / intervalMs;
				}
				else
				{
					_noTickOnNext = true;
				}
			}

			UpdateState();
		}

		public void Accelerate(double factor)
		{
			if (!IsActive)
			{
				return;
			}

			// Stacked acceleration is rejected. The factor resets to 1 on refresh or reset.
			if (_accelerationFactor != 1)
			{
				throw new ChillFormatException($"Effect: {Name}, Cannot accelerate a periodic effect more than once.");
			}

			if (_funcFirstIntervalMs != -1)
			{
				throw new ChillFormatException("Accelerating periodic effects with a custom first tick interval is not currently supported. Contact CyvaRa if you need this functionality to properly model a spell.");
			}

			TakeSnapshot();

			// we need this first to figure out how far we are into the tick
			// if we are accelerating right now
			var charTimeMs = GetIntervalMs();
			_accelerationFactor = factor;

			// ticks are / not / exactly 1 second... gahh....
			var acceleratedMs = Convert.ToInt32(charTimeMs / factor);

			if (_snapshotInterval)
			{
				_intervalMs = acceleratedMs;
			}

			if (_task.ScheduledTimeMs != int.MinValue)
			{
				// reschedule next tick
				var delta = (double)(_task.ScheduledTimeMs - _sim.CurrentTimeMs) / (_task.ScheduledTimeMs - _lastTickMs);
				_sim.RescheduleTask(_task, Convert.ToInt32(_sim.CurrentTimeMs + delta * acceleratedMs));
			}

			// effect will finish earlier, reschedule that too
			if (_funcDurationMs != -1)
			{
				// Same proportional rescale for the finish time. This divides by (finish -
				// applied), which is never zero once the duration is nonzero.
				var finishDelta = (double)(_finishMs - _sim.CurrentTimeMs) / (_finishMs - _appliedMs);
				var newFinishMs = ((_finishMs - _appliedMs) / factor);

				_finishMs = Convert.ToInt32(_sim.CurrentTimeMs + (finishDelta * newFinishMs));
				_durationMs = Convert.ToInt32(_durationMs / factor);
			}

			UpdateState();

			if (_sim.IsLoggingEnabled)
			{
				LogAccelerate(factor);
			}
		}

		#endregion

		#region Related Item Functions

		public bool GetIsActive()
		{
			var snapshot = GetSnapshot();
			if (snapshot != null)
			{
				return snapshot.IsActive;
			}
			return IsActive;
		}

		public int GetStacks()
		{
			var snapshot = GetSnapshot();
			if (snapshot != null)
			{
				return snapshot.Stack;
			}
			return Stack;
		}

		public double GetTimeRemainingSec()
		{
			var snapshot = GetSnapshot();
			if (snapshot != null)
			{
				return snapshot.TimeRemainingMs / 1000d;
			}
			return TimeRemainingMs(_sim.CurrentTimeMs) / 1000d;
		}

		public double GetDurationSec()
		{
			if (_funcDurationMs == -1)
			{
				if (_funcIntervalMs != -1 && _funcTicks != -1)
				{
					var interval = _sim.ExecuteIntFormula(_funcIntervalMs);
					var ticks = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTicks)), 1);
					return (interval * ticks)/ 1000d;
				}
				throw new ChillFormatException($"Effect {Name}: A DoT must have a duration, or an interval and tick count in order to calculate its duration.");
			}
			return _sim.ExecuteIntFormula(_funcDurationMs) / 1000d;
		}

		public bool CanRefresh()
		{
			if (!IsActive)
			{
				return true;
			}

			switch (_refreshType)
			{
				case PeriodicRefreshTypes.Replace:
					// Refresh is allowed only inside the last 30% of the duration, matching the
					// 130% cap used in Apply.
					return ((double)(_finishMs - _sim.CurrentTimeMs) / _durationMs) < 0.3;
				case PeriodicRefreshTypes.Legacy:
					if (_funcDurationMs == -1)
						return _ticksDone >= (_ticks - 1);
					var interval = GetIntervalMs();
					// A duration-based effect may be refreshed once less than one interval
					// remains.
					return _finishMs - _sim.CurrentTimeMs < interval;
				case PeriodicRefreshTypes.Stack:
					return true;
				case PeriodicRefreshTypes.Extend:
					var duration = _sim.ExecuteIntFormula(_funcDurationMs);
					// True when a refresh would add more than half a duration. Example: 10000 ms
					// duration with 4000 ms left adds 6000 ms, which is more than 5000.
					return _sim.CurrentTimeMs + duration - _finishMs > duration * 0.5;
			}
			return false;
		}

		public int CurrentTick()
		{
			// Reports 0 during an immediate tick. Otherwise it is the 1-based number of the coming
			// tick.
			return _isImmediateTick ? 0 : !IsActive ? 0 : _ticksDone + 1;
		}

		public int MasterCurrentTick()
		{
			var ef = GetMostRelevant();
			if (ef?.IsActive == true)
			{
				return ef.CurrentTick();
			}
			return 0;
		}

		public int MasterNextTickMs()
		{
			return GetMostRelevant()?._task.ScheduledTimeMs ?? 0;
		}

		public int MasterIntervalMs()
		{
			return GetMostRelevant()?.GetIntervalMs() ?? 0;
		}

		public int MasterDurationMs()
		{
			var duration = GetMostRelevant()?._durationMs ?? 0;
			// Reset state stores -1, which is reported as 0.
			return duration < 0 ? 0 : duration;
		}

		public int MasterTicksDone()
		{
			var ef = GetMostRelevant();
			if (ef?.IsActive != true)
			{
				return 0;
			}
			return ef._ticksDone;
		}

		public int MasterExtendCount()
		{
			var ef = GetMostRelevant();
			if (ef?.IsActive != true)
			{
				return 0;
			}
			return ef.ExtendCounts.Values.SumOrZero();
		}

		public int MasterTimeRemainingMs()
		{
			return GetMostRelevant()?.TimeRemainingMs(_sim.CurrentTimeMs) ?? 0;
		}

		public int TimeRemainingMs(int currentMs)
		{
			if (!IsActive)
			{
				return 0;
			}

			if (_funcDurationMs == -1)
			{
				var ticksRemaining = _ticks - _ticksDone;
				var intervalMs = GetIntervalMs();

				// if no tick is scheduled, that means the tick is currently
				// executing, so the remaining duration needs to include the
				// current tick length if it's an immediate tick
				if (_task.ScheduledTimeMs == int.MinValue)
				{
					return ticksRemaining * intervalMs;
				}

				// else the duration until the next tick
				ticksRemaining = Math.Max(0, ticksRemaining - 1);
				return _task.ScheduledTimeMs - currentMs + (ticksRemaining * intervalMs);
			}

			return _finishMs - currentMs;
		}

		public int GetIntervalMs()
		{
			if (!IsActive)
			{
				return 0;
			}

			int intervalMs;
			if (_snapshotInterval)
			{
				intervalMs = _intervalMs;
			}
			// could probably also be done with being evaluated when applied
			else if (_funcIntervalMs != -1)
			{
				intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
			}
			else
			{
				intervalMs = _sim.ExecuteIntFormula(_funcDurationMs);
			}

			if (_accelerationFactor != 1)
			{
				intervalMs = Convert.ToInt32(intervalMs / _accelerationFactor);
			}

			return intervalMs;
		}

		// any state of the effect has to be written in the target dot snapshot
		// when the dot is refreshed, extended, or stacks are added
		protected void TakeSnapshot()
		{
			if (!_isDot && !_isHot)
			{
				return;
			}
			// drop snapshots taken for a different cutoff
			if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs)
			{
				_snapshot = null;
			}
			if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
			{
				return;
			}
			if (_snapshot == null)
			{
				_snapshot = new Snapshot
				{
					TimeMs = _sim.SnapshotCutoffMs,
					IsActive = IsActive,
					Stack = Stack,
					TimeRemainingMs = TimeRemainingMs(_sim.SnapshotCutoffMs)
				};
			}
		}

		protected Snapshot GetSnapshot()
		{
			if ((!_isDot && !_isHot) || !_sim.UseSnapshots || _snapshot == null || _snapshot.TimeMs != _sim.SnapshotCutoffMs)
			{
				return null;
			}
			return _snapshot;
		}

		// the effect version of CharSpell, this passes all state information
		// to abilities/spells that might want to know this, such as DotRemainingTimePct
		protected void UpdateState()
		{
			if (!_isDot && !_isHot)
			{
				return;
			}
			// During unpredictable events, such as periodic ticks, the snapshot keeps its earlier
			// values.
			if (_snapshot != null && !_sim.InUnpredictableEvent)
			{
				_snapshot.IsActive = IsActive;
				_snapshot.Stack = Stack;
				_snapshot.TimeRemainingMs = TimeRemainingMs(_sim.SnapshotCutoffMs);
			}
			if (_isDot)
			{
				Target.UpdateDot((DotEffect)this);
			}
			if (_isHot)
			{
				AllyTarget.UpdateHot((HotEffect)this);
			}
		}

		protected virtual void OnApply()
		{ }
		protected virtual void OnRefresh()
		{ }
		protected virtual void OnApplied(int intervalMs)
		{ }
		protected virtual void OnRefreshed(int intervalMs)
		{ }

		#endregion
		
		protected class PeriodicTask : WowSimulatorTask
		{
			PeriodicEffect _effect;

			public PeriodicTask(WowSimulator sim, PeriodicEffect effect)
				: base(sim)
			{
				_effect = effect;
				// Ticks are marked unpredictable, which stops UpdateState from overwriting the
				// snapshot while they run.
				_unpredictable = true;
			}

			public override void OnExecute()
			{
				var prevSource = _sim.CurrentSourceTask;
				var prevNpc = _sim.CurrentNpcTask;
				var prevAlly = _sim.CurrentAllyTask;
				var slotValue = _sim.SpellSlotValue;
				if (_effect.AttachToTarget)
				{
					_sim.SetSource(_effect.Source);
					_sim.SetTarget(_effect.Target);
				}
				else if (_effect.AttachToAlly)
				{
					_sim.SetSource(_effect.Source, true);
					_sim.SetAlly(_effect.AllyTarget);
				}
				else
				{
					// Period Effects can't take into account any minion name conditions as it is unaware of the source at cast time, hence the reset when we set it as current here instead of the effect system taking this into account
					// All minions have the same name in the sim for this reason
					_sim.SetSource(_effect.Pet, true);
				}
				// Sim context is swapped to this effect's source, target and slot for the tick,
				// then fully restored.
				_sim.SpellSlotValue = _effect._slot;
				_effect.Tick();
				_sim.SetSource(prevSource);
				_sim.SetTarget(prevNpc);
				_sim.SetAlly(prevAlly);
				_sim.SpellSlotValue = slotValue;
			}

			public override void Reset()
			{
			}
		}
	}
}
