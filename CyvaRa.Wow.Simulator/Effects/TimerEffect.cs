/*
 * Runs a delayed or periodic effect on the simulator's task schedule, firing tick procs on each
 * fire and expire procs at the end. The object built from the spell JSON acts as a master that
 * never schedules itself: its Execute finds or creates one instance per target, ally or unit key
 * and executes that instance. OnExecute then computes the instance's fire times and schedules its
 * own TimerTask. Each TimerTask fire switches the simulator to the instance's source, target or
 * ally, calls TimerFired, and restores the previous context. Instances share the master's instance
 * map and pool, and a finished instance returns to the pool only when multiple instances are
 * allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator.Effects
{
    // Unlike all other effects, this effect targets units as specified by "UnitMode" and "UnitNames" rather than
    // the default of petUnits when this is used in a PetEffect or SpellEffect.
    internal class TimerEffect : MultiUnitEffectBase
    {
        bool _tickImmediately;
        bool _allowMultiple;
        public bool AttachToTarget;
        public bool AttachToAlly;

        /// <summary>
        /// Formula handles from the parser, later passed to ExecuteIntFormula or
        /// ExecuteDoubleFormula; -1 marks a formula absent from the JSON, and the fire-time mode is
        /// chosen from which ones are set.
        /// </summary>
        int _funcDurationMs = -1;
        int _funcIntervalMs = -1;
        int _funcFirstIntervalMs = -1;
        int _funcTicks = -1;

        int _finishMs;
        /// <summary>
        /// Absolute fire times, filled only in ticks mode; _tickPos indexes the next entry, and the
        /// last entry always equals _finishMs.
        /// </summary>
        int[] _tickTimes;
        int _tickPos;
        int _tickCount;
        /// <summary>
        /// Set once the last regular tick is done but _finishMs still lies ahead, so the next fire
        /// runs only the expire procs.
        /// </summary>
        bool _expiring;

        TimerTask _task;
        Proc[] _expireProcs;
        Proc[] _tickProcs;

        bool _isMaster;
        TimerEffect _master;
        int _instanceId;
        int _instanceCounter = 1;
        /// <summary>
        /// Instances grouped by the packed key from ToKey. Clones made with MemberwiseClone hold
        /// the same dictionary and stack references, so every instance edits the master's
        /// collections.
        /// </summary>
        Dictionary<ulong, HashSet<TimerEffect>> _instances = new Dictionary<ulong, HashSet<TimerEffect>>();
        Stack<TimerEffect> _pool = new Stack<TimerEffect>();
        ulong _instanceKey;
        bool _cancelled;

        public TimerEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            _task = new TimerTask(_sim, this);
            Initialize();
        }

        private TimerEffect Clone()
        {
            // A shallow copy keeps the parsed formula handles and the shared _instances and _pool,
            // but the clone needs its own TimerTask, because a task scheduled for one instance
            // must fire on that instance only.
            TimerEffect o = (TimerEffect)this.MemberwiseClone();
            this.CloneBase(o);
            // Increments the master's counter, so ids rise in creation order; Cancel uses them to
            // process instances oldest first.
            o._instanceId = _instanceCounter++;
            o._isMaster = false;
            o._master = this;
            o._task = new TimerTask(o._sim, o);
            o.Reset();
            return o;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Only the object passing through initialization is a master; Clone clears this flag
            // on copies, which makes their Execute go to base.Execute instead of spreading out
            // again.
            _isMaster = true;
            _tickImmediately = Json.TickImmediately;
            _allowMultiple = Json.AllowMultiple;
            AttachToTarget = Json.AttachToTarget;
            AttachToAlly = Json.AttachToAlly;
            if (Json.DurationSec != null)
            {
                var funcJson = this.SpellAction.ModifyFormulaBySpellSpeed("DurationSec", Json.DurationSec);
                _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", funcJson);
            }
            if (Json.IntervalSec != null)
            {
                var funcJson = this.SpellAction.ModifyFormulaBySpellSpeed("IntervalSec", Json.IntervalSec);
                _funcIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "IntervalSec", funcJson);
            }
            if (Json.FirstIntervalSec != null)
            {
                var funcJson = this.SpellAction.ModifyFormulaBySpellSpeed("FirstIntervalSec", Json.FirstIntervalSec);
                _funcFirstIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "FirstIntervalSec", funcJson);
            }
            if (Json.Ticks != null)
            {
                _funcTicks = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, "Ticks", Json.Ticks);
            }
        }

        protected override void OnReset()
        {
            IsActive = false;
            _task.Reset();
            // Registers this object under its name in the simulator's table of timer effects.
            _sim.TimerEffects[Name] = this;
            _finishMs = 0;
            _tickTimes = null;
            _tickPos = 0;
            _tickCount = 0;
            _expiring = false;
            // Only the master walks the instance map. Instance resets return their objects to the
            // pool only when multiple instances are allowed; otherwise they stay in their key's
            // set to be reused by the next Execute.
            if (_isMaster)
            {
                foreach (var tuple in _instances)
                {
                    foreach (var o in tuple.Value)
                    {
                        o.Reset();
                        if (_allowMultiple)
                        {
                            _pool.Push(o);
                        }
                    }
                    if (_allowMultiple)
                    {
                        tuple.Value.Clear();
                    }
                }
            }
        }

        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.TimerExpired:
                    AddProc(proc, ref _expireProcs);
                    break;
                case ProcTriggerTypes.TimerTicked:
                    AddProc(proc, ref _tickProcs);
                    break;
                default:
                    // Only expiry and tick triggers are supported here; any other trigger type
                    // throws.
                    throw new ChillFormatException(
                        $"The specified proc trigger type is not implemented for timer effects: {type}");
            }
        }

        public override void Execute()
        {
            if (_isMaster)
            {
                if (AttachToTarget)
                {
                    // The current actor's id becomes the middle part of each key, so two sources
                    // on the same target get separate instances.
                    int id = CurrentActorUniqueId();
                    foreach (var npcTask in _targetInfo.GetNpcs())
                    {
                        // Targets that are not present get no instance.
                        if (!npcTask.IsPresent) continue;
                        var key = ToKey(id, null, npcTask, null);
                        // MULTI NOTE: "TIMER" KEY IS ONLY SHARED IF ALLOW MULTIPLES IS FALSE
                        // OTHERWISE UNIQUE KEY FOR EACH SOURCE TARGET PAIR. WORKS FOR EXPECTED INPUTS ONLY, BUT IT IS A HACK.
                        TimerEffect instance = null;
                        // With multiple instances disallowed, the first instance already stored
                        // under the key is re-executed, which restarts its timer; with them
                        // allowed a fresh or pooled instance is taken on every call.
                        if (!_allowMultiple)
                        {
                            instance = _instances.GetOrAdd(key).FirstOrDefault();
                        }
                        if (instance == null)
                        {
                            instance = _pool.Count == 0 ? Clone() : _pool.Pop();
                            instance.Source = _sim.CurrentSourceTask;
                            instance.Target = npcTask;
                            instance._instanceKey = key;
                            _instances.GetOrAdd(key).Add(instance);
                        }
                        instance.Execute();
                    }
                }
                else if (AttachToAlly)
                {
                    int id = CurrentActorUniqueId();
                    foreach (var allyTask in _targetInfo.GetAllies())
                    {
                        var key = ToKey(id, null, null, allyTask);
                        TimerEffect instance = null;
                        if (!_allowMultiple)
                        {
                            instance = _instances.GetOrAdd(key).FirstOrDefault();
                        }
                        if (instance == null)
                        {
                            instance = _pool.Count == 0 ? Clone() : _pool.Pop();
                            instance.Source = _sim.CurrentSourceTask;
                            instance.AllyTarget = allyTask;
                            instance._instanceKey = key;
                            _instances.GetOrAdd(key).Add(instance);
                        }
                        instance.Execute();
                    }
                }
                else
                {
                    // The unit path switches the simulator source to each unit in turn, so the
                    // original source and target are saved here and restored after each instance
                    // runs.
                    var sourceOld = _sim.CurrentSourceTask;
                    var targetOld = _sim.CurrentNpcTask;
                    var units = _sim.GetUnitModeUnits(_unitMode, _unitNames);
                    int id = CurrentActorUniqueId();
                    foreach (var unitTask in units)
                    {
                        var key = ToKey(id, unitTask, null, null);
                        TimerEffect instance = null;
                        if (!_allowMultiple)
                        {
                            instance = _instances.GetOrAdd(key).FirstOrDefault();
                        }
                        if (instance == null)
                        {
                            instance = _pool.Count == 0 ? Clone() : _pool.Pop();
                            instance.Source = _sim.CurrentSourceTask;
                            instance.Pet = unitTask;
                            instance._instanceKey = key;
                            _instances.GetOrAdd(key).Add(instance);
                        }
                        _sim.SetSource(unitTask, true);
                        instance.Execute();
                        _sim.SetSource(sourceOld, false);
                        _sim.SetTarget(targetOld);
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
            int time;
            // Worked example of ticks mode with duration 6000 ms, 3 ticks, starting at time 0.
            // Without immediate ticking the interval is 2000 and the fire times are 2000, 4000 and
            // 6000. With immediate ticking the interval is 6000 / 2 = 3000 and the fire times are
            // 0, 3000 and 6000.
            if (_funcDurationMs != -1)
            {
                var durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
                _finishMs = _sim.CurrentTimeMs + durationMs;
                if (_funcIntervalMs != -1)
                {
                    // interval mode - execute periodically until expired.
                    time = _sim.CurrentTimeMs + (_tickImmediately ? 0 : _sim.ExecuteIntFormula(_funcIntervalMs));
                }
                else if (_funcTicks != -1)
                {
                    // ticks mode - execute a number of evenly spaced ticks until expired.
                    var count = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTicks)), 1);
                    // With immediate ticking the first tick lands at the start time, so the
                    // duration is split into count - 1 gaps; Math.Max keeps a single tick from
                    // dividing by zero.
                    var interval = Convert.ToInt32((double) durationMs / (_tickImmediately ? Math.Max(count - 1, 1) : count));
                    _tickTimes = new int[count];
                    var i = 0;
                    var offset = 0;
                    if (_tickImmediately)
                    {
                        _tickTimes[0] = _sim.CurrentTimeMs;
                        i = 1;
                        // The negative offset shifts the later slots back by one interval, so slot
                        // j lands at j times the interval rather than j + 1 times.
                        offset = -interval;
                    }
                    for (int j = i; j < count - 1; j++)
                    {
                        _tickTimes[j] = _sim.CurrentTimeMs + interval * (j + 1) + offset;
                    }
                    // Convert.ToInt32 rounds the interval, so the last slot is pinned to _finishMs
                    // rather than computed, and no rounding drift can push it away from the finish
                    // time.
                    _tickTimes[count - 1] = _finishMs; // force final tick at expiry
                    time = _tickTimes[0];
                }
                else
                {
                    // duration only mode - execute immediately once and then expire.
                    time = _finishMs;
                }
            }
            else
            {
                // count only mode - execute a specific number of times without expiry or intervals.
                _tickCount = Math.Max(Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTicks)), 1);
                // Count-only mode depends on both the Ticks and IntervalSec formulas being set.
                time = _sim.CurrentTimeMs + (_tickImmediately ? 0 : _sim.ExecuteIntFormula(_funcIntervalMs));
            }
            // A first interval replaces only the first fire time, and only in modes that have a
            // regular interval; later fires use IntervalSec again.
            if (_funcIntervalMs != -1 && _funcFirstIntervalMs != -1)
            {
                time = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcFirstIntervalMs);
            }
            // _tickPos counts the tick about to fire. TimerFired raises it after each non-final
            // fire, and CurrentTick reports it.
            _tickPos = 1; // tick from 1...
            IsActive = true;
            _cancelled = false;
            _expiring = false;
            _sim.ScheduleTask(_task, time);
            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("+Timer", duration: -1);
            }
        }

        public void Cancel(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            var key = ToKey(sourceId, unit, target, ally);
            if (_instances.TryGetValue(key, out var items))
            {
                // The list is sorted and copied first, because OnFinished removes instances from
                // this same set when multiple instances are allowed, and editing a HashSet while
                // enumerating it throws.
                foreach (var instance in items.OrderBy(x => x._instanceId).ToList())
                {
                    // The flag also matters when Cancel runs from inside a tick proc of this same
                    // instance: TimerFired checks it after the procs run and stops before
                    // scheduling again.
                    instance._cancelled = true;
                    if (instance._task.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED)
                    {
                        _sim.CancelTask(instance._task);
                        if (_sim.IsLoggingEnabled)
                        {
                            LogInfoEvent("-Timer", duration: -1);
                        }
                    }
                    // A cancelled instance ends without running its expire procs.
                    instance.OnFinished();
                }
            }
        }

        private void TimerFired()
        {
            var time = 0;
            bool done;
            // TRY INTERVAL EXPIRY
            if (_expiring)
            {
                // This is the fire scheduled exactly at _finishMs. It skips the tick procs and
                // falls through to the expire procs, because the finish time is no longer in the
                // future.
                done = true;
            }
            else
            {
                // Tick procs run before the next fire time is chosen, so a proc can cancel the
                // timer on its own tick.
                TryProcs(_tickProcs);
                if (_cancelled)
                {
                    if (_sim.IsLoggingEnabled)
                    {
                        LogInfoEvent("-Timer", duration: -1);
                    }
                    _cancelled = false;
                    return;
                }
                if (_funcDurationMs != -1)
                {
                    if (_funcIntervalMs != -1)
                    {
                        // interval mode - execute periodically until expired.
                        time = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcIntervalMs);
                        // Worked example with duration 10000 ms and interval 3000 ms, starting at
                        // time 0. Ticks fire at 3000, 6000 and 9000. At 9000 the next time would
                        // be 12000, which is past the finish, so an expiring fire is scheduled at
                        // 10000.
                        done = time > _finishMs;
                    }
                    else
                    {
                        // non-periodic - execute until expired, or else execute at least once.
                        done = _sim.CurrentTimeMs >= _finishMs;
                        // In ticks mode the final slot equals _finishMs, so the tick at that slot
                        // makes done true and the expire procs run in the same fire. Duration-only
                        // mode first fires at _finishMs and ends here at once.
                        if (!done)
                        {
                            // ticks mode - execute a number of evenly spaced ticks until expired.
                            time = _tickTimes[_tickPos];
                        }
                    }
                }
                else
                {
                    // count mode - execute a specific number of times without expiry.
                    done = _tickPos >= _tickCount;
                    // With 3 ticks, fires happen with _tickPos at 1, 2 and 3, and the third fire
                    // finishes the count.
                    if (!done)
                    {
                        time = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcIntervalMs);
                    }
                }
            }
            if (done)
            {
                // Force one last "tick" at the exact time the interval expires.
                // This is an artifact of MMO-Champion defining intervals differently to Wowhead.
                // e.g. Abyss II: Oblivion channels for 10 seconds.
                // MMOC damage tables show a slightly reduced magnitude for the final 2 ticks.
                // Wowhead combat logs show the player damage seconds before the npc deal damage.
                // This implies MMO-Champion ticks until the expiry time is exceeded, which is "correct"
                // from a strict simulation view, while Wowhead ticks until the last possible time before the expiry time,
                // which most closely matches in-game experience as the player observes the damage first.
                if (_funcDurationMs != -1 && _finishMs > _sim.CurrentTimeMs)
                {
                    _expiring = true;
                    _sim.ScheduleTask(_task, _finishMs);
                    return;
                }
                TryProcs(_expireProcs);
                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent("-Timer", duration: -1);
                }
                OnFinished();
            }
            else
            {
                _tickPos++;
                _sim.ScheduleTask(_task, time);
            }
        }

        void OnFinished()
        {
            IsActive = false;
            _tickPos = 0;
            _expiring = false;
            if (_allowMultiple)
            {
                // Pooled reuse happens only with multiple instances allowed. A single-instance
                // timer stays in its key's set so that the next Execute reuses it.
                Reset();
                _master._instances[_instanceKey].Remove(this);
                _master._pool.Push(this);
            }
        }

        /// <summary>
        /// GetMostRelevant runs a second time here only when the first result is active.
        /// </summary>
        public int CurrentTick() => GetMostRelevant()?.IsActive == true ? GetMostRelevant()._tickPos : 0;

        public int TimeRemainingMs()
        {
            var timer = GetMostRelevant();
            if (timer != null)
            {
                if (!timer.IsActive) return 0;
                // Count mode has no finish time, so the remaining time is measured to the next
                // scheduled fire.
                if (timer._funcDurationMs == -1)
                {
                    // count mode
                    return timer._task.ScheduledTimeMs - _sim.CurrentTimeMs;
                }
                else
                {
                    // duration mode
                    return timer._finishMs - _sim.CurrentTimeMs;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the instance whose target, ally or unit matches the simulator's current one. If
        /// none matches, it returns the first instance met in the first set enumerated, which may
        /// be inactive; with no instances it returns null.
        /// </summary>
        TimerEffect GetMostRelevant()
        {
            TimerEffect firstActive = null;
            var i = CurrentActorUniqueId();
            // MULTI NOTE: "TIMER" KEY IS ONLY SHARED IF ALLOW MULTIPLES IS FALSE
            // OTHERWISE UNIQUE KEY FOR EACH SOURCE TARGET PAIR. WORKS FOR EXPECTED INPUTS ONLY, BUT IT IS A HACK.
            if (AttachToTarget)
            {
                foreach (var items in _instances.Values)
                {
                    bool instance = false;
                    foreach (var e in items)
                    {
                        instance = e.Target == _sim.CurrentNpcTask;
                        // The non-short-circuit | still evaluates both sides; the first element
                        // seen becomes a fallback, and a later match replaces it and ends both
                        // loops.
                        if (firstActive == null | instance)
                        {
                            firstActive = e;
                            break;
                        }
                    }
                    if (instance) break;
                }
            }
            else if (AttachToAlly)
            {
                foreach (var items in _instances.Values)
                {
                    bool instance = false;
                    foreach (var e in items)
                    {
                        instance = e.AllyTarget == _sim.CurrentAllyTask;
                        if (firstActive == null | instance)
                        {
                            firstActive = e;
                            break;
                        }
                    }
                    if (instance) break;
                }
            }
            else
            {
                foreach (var items in _instances.Values)
                {
                    bool instance = false;
                    foreach (var e in items)
                    {
                        instance = e.Pet == _sim.CurrentSourceTask;
                        if (firstActive == null | instance)
                        {
                            firstActive = e;
                            break;
                        }
                    }
                    if (instance) break;
                }
            }
            return firstActive;
        }

        ulong ToKey(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            ulong key;
            if (AttachToTarget)
            {
                // Packs three ids into one key: this effect's id from bit 0, the source id from
                // bit 20, and the target, ally or unit id from bit 40. Example: effect id 5,
                // source id 2 and target id 3 give 5 + 2097152 + 3298534883328 = 3298536980485.
                key = (uint)this.UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)target.Id << 40);
            }
            else if (AttachToAlly)
            {
                key = (uint)this.UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)ally.Id << 40);
            }
            else
            {
                // A null unit means the player, so its Id fills the upper field.
                var unitName = unit == null ? _sim.Player.Id : unit.Id;
                key = (uint)this.UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)unitName << 40);
            }
            return key;
        }
        
        class TimerTask : WowSimulatorTask
        {
            TimerEffect _effect;
            public TimerTask(WowSimulator sim, TimerEffect effect) : base(sim)
            {
                _effect = effect;
            }
            public override void OnExecute()
            {
                // The simulator context is saved here because TimerFired and its procs read the
                // current source, target, ally and spell slot, and those must be restored after
                // the fire.
                var oldSource = _sim.CurrentSourceTask;
                var oldTarget = _sim.CurrentNpcTask;
                var oldAlly = _sim.CurrentAllyTask;
                var oldSlot = _sim.SpellSlotValue;
                // reset whatever unit is using this timer to its correct user, just in case, assuming it survived for >1 second
                if (_effect.AttachToTarget)
                {
                    // A dead target ends the instance without running tick or expire procs. The
                    // context has not been changed yet, so returning early needs no restore.
                    if (_effect.Target.IsDead)
                    {
                        _effect.OnFinished();
                        return;
                    }
                    _sim.SetSource(_effect.Source, false);
                    _sim.SetTarget(_effect.Target);
                }
                else if (_effect.AttachToAlly)
                {
                    // The true flag passed to SetSource here differs from the target branch's
                    // false; only the unit path in Execute and this branch pass true.
                    _sim.SetSource(_effect.Source, true);
                    _sim.SetAlly(_effect.AllyTarget);
                }
                else
                {
                    // WARNING: REFRESH BLIZZ/PYROBLAST TIMER CAUSES THIS! BUT ONLY IF NOT EXECUTED EXACTLY EVERY 1 SECOND.
                    if (_effect.Pet != null && !_sim.PetTasks.Contains(_effect.Pet))
                    {
                        _effect.OnFinished();
                        return;
                    }
                    _sim.SetSource(_effect.Pet, true);
                }
                // The spell slot is set from the instance, so procs run in the context of the slot
                // that started the timer.
                _sim.SpellSlotValue = _effect._slot;
                _effect.TimerFired();
                _sim.SetSource(oldSource, false);
                _sim.SetTarget(oldTarget);
                _sim.SetAlly(oldAlly);
                _sim.SpellSlotValue = oldSlot;
            }
            /// <summary>
            /// Pool reuse works through the TimerEffect reset path, so this task needs no state of
            /// its own cleared here.
            /// </summary>
            public override void Reset()
            {
            }
        }
    }
}
