using System.Linq;
using System.Collections.Generic;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    // Master: Stores state, functions. Ticking only if it's also the most recent AppliedOn snapshot
    // Slave (AppliedOn, AppliedFrom) : Start as clones of master, so Master is NOT referenced by AppliedOn, 
    class DotEffect : PeriodicEffect
    {
        DamageEffect _tickEffect;
        public DamageEffect TickEffect
        {
            get { return _tickEffect; }
            private set { _tickEffect = value; }
        }
        public int CacheBit = -1; // Used for recursively checking if a Dot is on a target for ChameleonEffect
        public int CacheBitWidth = 0;
        public ulong CacheBitMask = 0;

        int _funcDamage;
        bool _snapshotDamage;
        bool _appendDamage;
        bool _scalesWithStacks;

        double _tickDamage; // Total damage of future tick after all modifiers are applied. 
        double _damageDone; // Damage dealt when ticking
        double _expectedDamage; // Expected damage over the full duration, for use with real-time Append.

        public DotEffect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            _isDot = true;
        }

        private DotEffect Clone()
        {
            // MemberwiseClone copies every field by reference, so the periodic base state is
            // cloned separately and the copy is then reset, leaving no shared mutable state with
            // this dot.
            DotEffect dot = (DotEffect)MemberwiseClone();
            ClonePeriodicBase(dot);
            dot.Reset();
            return dot;
        }

        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.DotApplied:
                    AddProc(proc, ref _applyProcs);
                    return;
                case ProcTriggerTypes.DotRemoved:
                    AddProc(proc, ref _expireProcs);
                    return;
                case ProcTriggerTypes.DotRefreshed:
                    AddProc(proc, ref _refreshProcs);
                    return;
            }
            // Any trigger type other than applied, removed or refreshed falls through the switch
            // and is rejected here.
            throw new ChillFormatException("The specified proc trigger type is not implemented for spell periodic damage effects: " + type);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            AttachToTarget = true;
            Identifier.IsPeriodic = true;
            TickEffect = new DamageEffect(_sim, base.Json, Spell) { IsPeriodic = true };
            // The formula index is kept so snapshot, append and live damage all evaluate the same
            // formula with TickEffect set as the formula effect.
            _funcDamage = TickEffect.DamageFunc; // This prase function isn't normally used, it's replaced by TickEffect
            _snapshotDamage = Json.SnapshotDamage;
            _appendDamage = Json.AppendDamage;
            _scalesWithStacks = Json.ScalesWithStacks;
        }

        protected override void OnReset()
        {
            base.OnReset();
            // Only the master owns TickEffect state; clones share the same TickEffect reference,
            // so resetting it from a clone would wipe the master's.
            if (_isMaster)
                TickEffect.Reset();
        }

        protected override void ResetState()
        {
            base.ResetState();
            _tickDamage = 0;
            _damageDone = 0;
            _expectedDamage = 0;
        }

        protected override void OnRefresh()
        {
            base.OnRefresh();
            if (IsReportEnabled)
            {
                var row = ReportRow();
                // Uptime is credited for the span since the last apply on every refresh as well as
                // on finish.
                row.Uptime += _sim.CurrentTimeMs - _appliedMs;
            }
        }

        protected override void OnApplied(int intervalMs)
        {
            base.OnApplied(intervalMs);
            if (_snapshotDamage || _appendDamage)
            {
                // FormulaEffect must point at TickEffect only while the formula runs and be
                // cleared after, so later formulas do not read this effect.
                _sim.FormulaEffect = TickEffect;
                _tickDamage = _sim.ExecuteDoubleFormula(_funcDamage);
                _sim.FormulaEffect = null;

                if (_appendDamage)
                {
                    double ticks = _ticks;
                    // With a finish time, ticks are recounted from the time left rather than
                    // taking _ticks. Example: 12000ms left at a 3000ms interval gives 4 ticks.
                    if (_finishMs != -1)
                    {
                        int duration = _finishMs - _sim.CurrentTimeMs;
                        if (_partialTick)
                        {
                            ticks = (double)duration / intervalMs; // Exact number of ticks, accounting for fractional.
                        }
                        else
                        {
                            ticks = (duration / intervalMs);
                            // Whole-tick rounding adds one tick when the remainder is within
                            // roughly ticks/2 + 1 ms of a full interval. Example: 11995ms at
                            // 3000ms gives 3, and 3 is raised to 4 because 12000 <= 11995 + 1.5 +
                            // 1.
                            if ((ticks + 1) * intervalMs <= duration + (ticks / 2.0) + 1) // Round the same as _ticks
                                ticks++;
                        }                     
                    }
                    _expectedDamage = _tickDamage * ticks;
                }
            }
            _damageDone = 0;
        }

        protected override void OnRefreshed(int intervalMs)
        {
            base.OnRefreshed(intervalMs);
            if (_snapshotDamage || _appendDamage)
            {
                _sim.FormulaEffect = TickEffect;
                _tickDamage = _sim.ExecuteDoubleFormula(_funcDamage);
                _sim.FormulaEffect = null;

                if (_appendDamage)
                {
                    double ticks = _ticks;
                    if (_finishMs != -1)
                    {
                        // Refresh counts from _roundingApplyMs instead of the current time, so the
                        // new count lines up with the rounded tick schedule.
                        int duration = _finishMs - _roundingApplyMs;
                        if (_partialTick)
                        {
                            ticks = (double)duration / intervalMs; // Exact number of ticks, accounting for fractional.
                        }
                        else
                        {
                            ticks = (duration / intervalMs);
                            if ((ticks + 1) * intervalMs <= duration + (ticks / 2.0) + 1) // Round the same as _ticks
                                ticks++;
                        }

                        // The rounding ticks is in the future, meaning we haven't done more ticks then expected yet. Need to acount for partial ticks
                        if (_roundingApplyMs > _sim.CurrentTimeMs)
                        {
                            // While the rounding point is still ahead, one tick's worth is spread
                            // over ticks + 1. Example: 4 ticks of 100 become 5 ticks of 80, the
                            // same 400 total.
                            _tickDamage *= ticks / (ticks + 1.0); // Remove 1 tick, so we're now expecting ticks + partial ticks 
                            ticks++; // Add 1 tick
                        }
                    }
                    // With Append, the new tick damage is averaged with the old. The edge case is if the previous dot has no ticks left in it, in which case new snapshot isn't averaged
                    double damageRemaining = _expectedDamage - _damageDone;
                    
                    if (_sim.IsLoggingEnabled)
                        LogInfoEvent("", $"{damageRemaining:F1} from old added to {_tickDamage * ticks:F1} over {ticks:F2} new ticks");

                    // Leftover damage from the old application is folded into each new tick.
                    // Example: 300 remaining over 5 ticks adds 60 per tick. ticks must be non-zero
                    // or this divides by zero.
                    _tickDamage += damageRemaining / ticks; 
                    _expectedDamage = _tickDamage * ticks;
                    // Don't reset damage done, we're going to assume it's a full duration by expected damage this time. (Damage done needed per tick in case of Speed of Time)
                }
            }
            _damageDone = 0;
        }

        protected override void OnTick(bool isImmediate)
        {
            double damage = TickDamage(_nextTickMultiplier);
            TickEffect.DoDamage(damage);
            // Immediate ticks are left out of _damageDone, so they do not count against the
            // expected append total.
            if (!isImmediate)
                _damageDone += damage;
        }

        protected override void OnFinished()
        {
            if (IsReportEnabled)
            {
                var row = ReportRow();
                row.Uptime += _sim.CurrentTimeMs - _appliedMs;
            }
            base.OnFinished();
        }

        // Used by IndependentCoefficient parse formulae, and in TickDamage below.
        public double TickDamage()
        {
            return TickDamage(_nextTickMultiplier);
        }

        // If there's a task, returns the next tick damage. The damage of the next tick on the dot, taking into account our current snapshot if we have one.
        // If there's no task, the dot is simulating as a clone on a target, but it has no damage since it hasn't been ticked. Uses our current buffs to generate a damage value.
        // Most other parameters (dots we're spreading, shadow weaving stacks, devouring plague critical strikes used for dump to hit) are computed on instantiation.
        // Note: Optimization: We cache _tickDamage, so it can be read by sources like Moonfury.
        double TickDamage(double multiplier)
        {
            double damage;
            if (_snapshotDamage || _appendDamage) // _tickDamage is the snapshot of the damage at the time it was applied, matching most dots like Shadow Word: Pain
            {
                damage = _tickDamage; 
            }
            else // _tickDamage is the damage at wherever this function is called, instead of the time the dot originally applied. Happens for something like Trinket 1 on Devouring Plague.
            {
                // Shadowy Insight: 189910, if a smarter solution is needed: Drastically increases Devouring Plague damage when triggered by Shadowy Suggestion.
                _sim.FormulaEffect = TickEffect;
                // Without snapshot or append, damage is recomputed from current buffs on every
                // call.
                damage = _sim.ExecuteDoubleFormula(_funcDamage);
                _sim.FormulaEffect = null; // !! Note: If _sim.FormulaEffect wasn't also set to null after each effect damage ability, there are situations it'd incorrectly be set to a future Effect damage like this one. !!
            }

            // Tick nodamage due to like effects like Lyn's which have to strip buffs
            damage *= multiplier;

            // Stack scaling is applied after the multiplier, so a 0 multiplier still yields 0.
            if (_scalesWithStacks)
                damage *= Stack;

            return damage;
        }

        // Used for Serendipity, Reorigination
        public double DamageRemaining()
        {
            if (!IsActive)
            {
                return 0;
            }

            // Even if the model will do things like Speed of Time (reduced interval) and Pyroclasm (increase damage this tick), this doesn't apply to future ticks. So we can calculate this by current interval.
            double damage = 0;
            // Multiplier 1 is passed so a one-off next-tick modifier is not projected onto every
            // remaining tick.
            double currentDamage = TickDamage(1);
            if (_funcDurationMs == -1) // Infinite ticks left
            {
                damage = currentDamage * (_ticks - _ticksDone);
            }
            else
            {
                int intervalMs = GetIntervalMs();
                if (intervalMs == 0)
                {
                    throw new ChillFormatException("Effect " + Name + ": Attempt to calculate DamageRemaining, but the current tick interval is 0, so we can't figure out how many more ticks will happen.");
                }
                int nextTickMs = _task.ScheduledTimeMs;
                // This sentinel marks a tick scheduled for immediate execution; counting then
                // starts one interval from now.
                if (nextTickMs == SimulatorTask.NOT_SCHEDULED) // Probably won't happen, but just in case: We have axactly 1 tick left but its scheduled for immediately. Give it an interval from now.
                {
                    nextTickMs = _sim.CurrentTimeMs + intervalMs;
                }
                // Counts every tick at or before _finishMs. Example: next tick at 3000, interval
                // 3000, finish 9000 gives 3 ticks.
                for (;nextTickMs <= _finishMs ; nextTickMs += intervalMs)
                {
                    damage += currentDamage;
                }
                if (_partialTick && nextTickMs > _finishMs) // Between one round up the partial amount
                {
                    // After the loop, nextTickMs has passed finish, so the fraction is measured
                    // from the last counted tick. Example: last tick 9000, finish 10500, interval
                    // 3000 gives 0.5 of a tick.
                    double partialAmount = (double)(_finishMs - (nextTickMs - intervalMs)) / intervalMs;
                    damage += (partialAmount * currentDamage);
                }
            }
            return damage;
        }

        public void Spread(NpcTask target, DotSpreadActions action)
        {
            // Reuses an existing dot from this actor on the target if there is one, otherwise a
            // fresh clone.
            DotEffect spreadDot = (DotEffect) InitializeInstance(null, target, null);
            if (action == DotSpreadActions.Apply)
            {
                spreadDot.Apply();
                return;
            }
            else if (action == DotSpreadActions.ExecuteSpell)
            {
                spreadDot.Spell.Execute();
                return;
            }
            // The new target hasn't been ticked yet to create its snapshot, so take a snapshot again here
            // !! Note: If IndependentCoefficient is ever used on a dot, DamageFunc needs to be re-parsed on 'executing dot'. If it's not actually executed yet, we'll need to snapshot from and reset that as well
            spreadDot.TakeSnapshot();

            // Copy needed for OnTick
            spreadDot._finishMs = _finishMs;
            spreadDot._appliedMs = _appliedMs;
            spreadDot._durationMs = _durationMs;
            spreadDot._lastTickMs = _lastTickMs;
            spreadDot._intervalMs = _intervalMs;
            spreadDot._roundingTicks = _roundingTicks;
            spreadDot._roundingIntervalMs = _roundingIntervalMs;
            spreadDot._roundingApplyMs = _roundingApplyMs;
            spreadDot._nextTickMultiplier = _nextTickMultiplier;
            spreadDot._noTickOnNext = _noTickOnNext;
            spreadDot._ticksDone = _ticksDone;
            spreadDot._ticks = _ticks;
            spreadDot._accelerationFactor = _accelerationFactor;
            spreadDot._cancelled = _cancelled;
            spreadDot._refreshed = _refreshed;
            spreadDot.Stack = Stack;
            spreadDot.IsActive = IsActive;
            // ExtendCounts and the snapshot are copied so later extends or snapshots on either dot
            // do not change the other.
            spreadDot.ExtendCounts = new Dictionary<int, int>(ExtendCounts);
            spreadDot._snapshot = _snapshot?.Clone();
            spreadDot._tickDamage = _tickDamage;
            spreadDot._expectedDamage = _expectedDamage;
            spreadDot._damageDone = _damageDone;

            // ScheduleNextTick is needed for Sphere of Dread, since we're spreading a dot in the simluation while we're still calculating beginning the ScheduleTask loop for the source's start of simulation
            // (if the spread happens immidiately, like for a Spell2Action like Incarnation). When a dot starts in the simulation normally, it always has a nex tick already scheduled, that's why
            // we don't already have this else statement, and have to account for it here.
            if (_task.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED) // Used for immediate spreading (from an apply, refresh, expire, or channeled tick proc). We don't schedule or call ScheduleNextTick when ScheduledTimeMs == CurrentTime
            {
                // The clone's old task is cancelled before scheduling, so the spread dot does not
                // end up with two pending ticks.
                _sim.CancelTask(spreadDot._task);
                spreadDot.ScheduleNextTick(); // Since the target spread to doesn't have a Dot already, we're spreading from this dot's _tickDamage value as if it was just applied
            }
            else
            {
                _sim.ScheduleTask(spreadDot._task, _task.ScheduledTimeMs);
            }
            spreadDot.UpdateState();

            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("Spread", $"Spread from {Target.Json.Title} {Target.Id}", -1, target.Id);
            }
        }

        protected override PeriodicEffect InitializeInstance(PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            int instanceId = CurrentActorUniqueId();
            // At most one dot per actor id and name is kept per target.
            DotEffect dot = target.GetDot(instanceId, Name);
            if (dot == null)
            {
                dot = Clone();
                // Source is whoever was acting when the dot was created.
                dot.Source = _sim.CurrentSourceTask; // For DotModifier / CounterStack fields. Source of instantiation, not who's doing the ticking.
                dot.Target = target; 
                target.AddDot(instanceId, dot);
            }

            return dot;
        }

        protected override IEnumerable<PeriodicEffect> GetInstances(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            PeriodicEffect effect = target.GetDot(sourceId, Name);
            if (effect != null)
            {
                yield return effect;
            }
        }

        // Get the most relevant dot for actions that check a dot with unmatched actor, e.g. Dot Present, Duplicate, ModifyDot, ammount remaining.
        // No longer needed for stat checks like haste and crit since it's done in CounterStack, which always filters actor in the child tasks (and DoTCounter is presumed)
        protected override PeriodicEffect GetMostRelevant()
        {
            // With no current NPC there is no target to look up, so nothing is returned.
            if (_sim.CurrentNpcTask == null)
            {
                return null;
            }
            return _sim.CurrentNpcTask.GetDot(CurrentActorUniqueId(), Name);
        }

        FightReportRow ReportRow()
        {
            return _sim.Data.GetDamageRow(CurrentReportActorId(true), _sim.NpcToFirstUnitId[Target.NpcId], Identifier.Id);
        }

        void LogAura(SpellAuraEventType type, int extendCount = 0, string info = null)
        {
            string msg = GetTimeRemainingSec().ToString("F1") + "s left";
            if (info != null)
            {
                msg += ", " + info;
            }
            LogEvent(new SpellAuraEvent()
            {
                AuraEventType = type,
                IsDebuff = true,
                Stacks = Stack,
                Amount = extendCount,
            }, Source?.Identifier.Id ?? _sim.Player.Id, Target.Id, SpellTypes.Spell, msg);
        }
        protected override void LogAccelerate(double factor)
        {
            LogInfoEvent(factor.ToString("F2"), "DoT accelerated.", SourceId, Target.Id);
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
