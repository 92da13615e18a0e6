/*
 * CooldownTask models a spell cooldown with charges as a scheduled simulator task. Spending a
 * charge through Start begins a recharge timer. When the scheduler executes the task, or Finish or
 * Reduce forces it, one charge comes back and the next recharge starts if charges are still
 * missing. Recalculate, Reduce, Extend and ModifyCharges change the running timer or the charge
 * count, then reschedule this task and any attached repeater. Before such changes TakeSnapshot may
 * record the state at the simulator's snapshot cutoff, and the three getters read that record
 * instead of live state while snapshots are in use.
 */
namespace CyvaRa.Wow.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using CyvaRa.Wow.Simulator.Input;

    internal class CooldownTask : WowSimulatorTask
    {
        /// <summary>
        /// Passed to ExecuteIntFormula each time a charge starts, so every charge gets a freshly
        /// computed duration.
        /// </summary>
        private int _funcCooldownMs;
        private int _maxCharges;
        /// <summary>
        /// Full length of the charge now recharging; Recalculate divides by it, and Reset sets it
        /// to -1.
        /// </summary>
        private int _durationMs;
        /// <summary>
        /// Absolute simulation time at which the current charge completes, or int.MinValue when no
        /// charge is recharging.
        /// </summary>
        private int _finishMs;
        /// <summary>
        /// True while a recharge timer is scheduled for this task.
        /// </summary>
        private bool _active;
        private string _name;

        /// <summary>
        /// Each learner stores the time a charge started, keyed by pet or player id, and adds the
        /// elapsed seconds to its tracker when that charge finishes.
        /// </summary>
        public List<WowSimulator.LearnedValue> Learners;

        public PetInstanceTask Source { get; private set; }

        public int Charges { get; private set; }
        public int MaxCharges { get { return _maxCharges; } }

        public bool SnapshotDuration { get; private set; }

        public SpellAction Spell;

        /// <summary>
        /// The state as of SnapshotCutoffMs, or null when none has been taken.
        /// </summary>
        private CooldownSnapshot _snapshot;

        public CooldownTask(
            WowSimulator sim,
            PetInstanceTask source,
            int funcCooldownMs,
            FormulaJson maxCharges,
            bool snapshotDuration,
            string name)
            : base(sim)
        {
            Source = source;
            _funcCooldownMs = funcCooldownMs;
            _name = name;
            SnapshotDuration = snapshotDuration;

            // A missing formula means a single-charge cooldown.
            if (maxCharges == null)
            {
                _maxCharges = 1;
            }
            else
            {
                // Max charges is evaluated only once, here, so a formula that scales with item
                // level would go stale once item level changes are allowed.
                if (_sim.AllowItemLevelChanges && maxCharges.ContainsItemLevelVariable())
                {
                    throw new ChillFormatException(
                        "Dynamic ilvl is on, but the static property max charges on the cooldown for " +
                        _name +
                        " is dependent on ItemScaleCoefficient.");
                }

                // The double result is truncated, so 2.7 gives 2 charges, and anything below 1 is
                // raised to 1.
                _maxCharges = (int)_sim.Parser.ParseDoubleFormulaNoCache(null, "MaxCharges", maxCharges)(_sim);
                if (_maxCharges < 1)
                {
                    _maxCharges = 1;
                }
            }
        }

        public override void Reset()
        {
            _active = false;
            _durationMs = -1;
            _finishMs = int.MinValue;
            Charges = _maxCharges;
            _snapshot = null;
        }

        public void Start(bool predictable, int cd = int.MinValue)
        {
            // Charges never drops below zero, and the cooldown still starts when no charge was
            // left.
            Charges = Math.Max(Charges - 1, 0);
            _unpredictable = !predictable;
            this.CanAnticipate = predictable;

            // A new use drops any earlier snapshot, so the next change records fresh state.
            _snapshot = null;

            // Special case if there is only one stack.
            if (_maxCharges <= 1)
            {
                // With one charge, the timer always restarts from now.
                StartCharge(cd);
            }
            else
            {
                // With several charges, a recharge already running keeps its finish time. For
                // example, with 2 max and 1 charge left while recharging, Start drops the count to
                // 0 and leaves the timer alone. FinishInternal then starts the next charge.
                if (!_active)
                {
                    StartCharge(cd);
                }
            }
        }

        private void StartCharge(int cd = int.MinValue)
        {
            _active = true;
            // int.MinValue means no override was given, so the duration comes from the formula.
            _durationMs = cd == int.MinValue ? _sim.ExecuteIntFormula(_funcCooldownMs) : cd;
            _finishMs = _sim.CurrentTimeMs + _durationMs;
            _sim.ScheduleTask(this, _finishMs);

            if (Learners != null)
            {
                foreach (var learner in Learners)
                {
                    // A ConditionFunc of -1 means the learner records every charge start.
                    if (learner.ConditionFunc == -1 || _sim.ExecuteBoolFormula(learner.ConditionFunc))
                    {
                        int id = Source?.Id ?? _sim.Player.Id;
                        learner.StartValue[id] = _sim.CurrentTimeMs;
                    }
                }
            }
        }

        public void Recalculate(int newDurationMs)
        {
            if (!_active)
            {
                return;
            }

            // Skips a zero duration, which would divide by zero in the ratio below.
            if (_durationMs == 0)
            {
                return;
            }

            TakeSnapshot();

            // Keeps the fraction of the charge still left. For example, a 10000 ms charge with
            // 4000 ms left gives 0.4, and a new 8000 ms duration finishes 3200 ms from now. The
            // ratio is capped at 1, for when the finish lies more than a full duration ahead.
            double ratio = (double)(_finishMs - _sim.CurrentTimeMs) / _durationMs;
            ratio = ratio > 1.0 ? 1.0 : ratio;
            _durationMs = newDurationMs;
            _finishMs = _sim.CurrentTimeMs + Convert.ToInt32(ratio * newDurationMs);
            _sim.RescheduleTask(this, _finishMs);

            UpdateState();

            if (Spell?.AttachedRepeater != null)
            {
                Spell.AttachedRepeater.Reschedule(_finishMs);
            }
        }

        public void Reduce(int ms, bool modifyDuration)
        {
            if (!_active)
            {
                return;
            }
            if (modifyDuration)
            {
                // Changes only the stored length, which later Recalculate ratios use; the current
                // finish time stays where it is.
                _durationMs -= ms;
                if (_durationMs <= 0)
                {
                    throw new ChillInvalidOperationException(
                        "Cannot modify the duration of a cooldown to be less than or equal to zero: " +
                        Spell?.Name);
                }
            }
            else
            {
                // Moves the finish time earlier; reaching or passing now completes the charge at
                // once.
                int finish = _finishMs - ms;
                if (finish <= _sim.CurrentTimeMs)
                {
                    // The part of the reduction beyond now. For example, finishing in 3000 ms and
                    // reduced by 5000 ms leaves 2000 ms to take off the next charge.
                    int overflow = _sim.CurrentTimeMs - finish;
                    FinishInternal(false);

                    if (Spell?.AttachedRepeater != null)
                    {
                        Spell.AttachedRepeater.Reschedule(_sim.CurrentTimeMs);
                    }

                    if (Spell?.LinkedPetRotation != null)
                    {
                        _sim.ScheduleTask(Spell.LinkedPetRotation, _sim.CurrentTimeMs);
                    }

                    // Recursion happens only if FinishInternal started another charge and some
                    // reduction is left over.
                    if (_active && Charges < _maxCharges && overflow > 0)
                    {
                        Reduce(overflow, modifyDuration);
                    }
                }
                else
                {
                    TakeSnapshot();

                    _finishMs = finish;
                    _sim.RescheduleTask(this, _finishMs);

                    UpdateState();

                    if (Spell?.AttachedRepeater != null)
                    {
                        Spell.AttachedRepeater.Reschedule(_finishMs);
                    }
                }
            }
        }

        public void Extend(int ms, bool modifyDuration)
        {
            if (!_active)
            {
                return;
            }
            if (modifyDuration)
            {
                // As in Reduce, only the stored length grows; the schedule is not touched.
                _durationMs += ms;
            }
            else
            {
                TakeSnapshot();

                _finishMs += ms;
                _sim.RescheduleTask(this, _finishMs);

                UpdateState();

                if (Spell?.AttachedRepeater != null)
                {
                    Spell.AttachedRepeater.Reschedule(_finishMs);
                }

                if (Spell?.LinkedPetRotation != null)
                {
                    // Wakes the linked pet rotation when the delayed charge is due.
                    _sim.ScheduleTask(Spell.LinkedPetRotation, _finishMs);
                }
            }
        }

        public void ModifyCharges(int charges)
        {
            // Records state before the count changes, so the snapshot keeps the earlier values.
            TakeSnapshot();

            if (charges > 0)
            {
                Charges = Math.Min(Charges + charges, _maxCharges);
                // Reaching full charges while a timer runs ends it; FinishInternal's own increment
                // is held at the maximum.
                if (Charges == _maxCharges && _active)
                {
                    FinishInternal(false);
                }
                else
                {
                    UpdateState();

                    Spell?.OnCooldownChargeReady();
                }
            }
            else if (charges < 0 && Charges > 0)
            {
                Charges = Math.Max(Charges + charges, 0);
                // Losing a charge with no timer running starts a new recharge at the formula
                // duration.
                if (!_active && Charges < _maxCharges)
                {
                    if (!_sim.InUnpredictableEvent)
                    {
                        _snapshot = null;
                    }

                    StartCharge();
                }

                UpdateState();
            }
        }

        /// <summary>
        /// Force the cooldown charge on this task to finish.
        /// </summary>
        public void Finish()
        {
            FinishInternal(false);
        }

        private void FinishInternal(bool fromExecute)
        {
            TakeSnapshot();

            // When the scheduler runs the task it has already fired, so only a forced finish
            // cancels it.
            if (!fromExecute)
            {
                _sim.CancelTask(this);
            }

            if (Learners != null)
            {
                foreach (var learner in Learners)
                {
                    int id = Source?.Id ?? _sim.Player.Id;
                    double value;
                    if (learner.StartValue.TryGetValue(id, out value))
                    {
                        // Seconds between charge start and finish; for example, a start at 2000 ms
                        // and a finish at 14000 ms adds 12.0.
                        learner.Tracker.AddValue((_sim.CurrentTimeMs - value) / 1000.0);
                        learner.StartValue.Remove(id);
                    }
                }
            }

            Charges = Math.Min(Charges + 1, _maxCharges);
            _finishMs = int.MinValue;

            // Finishing with no timer running just adds a charge, up to the maximum.
            if (_active)
            {
                _active = false;
                // Keeps recharging until every charge is back.
                if (Charges < _maxCharges)
                {
                    StartCharge();
                }
            }

            UpdateState();

            Spell?.OnCooldownChargeReady();
        }

        public override void OnExecute()
        {
            FinishInternal(true);
        }

        private void TakeSnapshot()
        {
            // A snapshot taken for a different cutoff no longer applies.
            if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                _snapshot = null;
            }

            // A cutoff of 0 means snapshotting was never set up; before the cutoff, live state is
            // still current.
            if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
            {
                // No snapshot needs to be taken, either because it's not initialized or the cutoff has not been reached.
                return;
            }

            // Only the first change after the cutoff captures state; later calls keep those
            // earlier values.
            if (_snapshot == null)
            {
                _snapshot = new CooldownSnapshot
                {
                    TimeMs = _sim.SnapshotCutoffMs,
                    Charges = Charges,
                    Active = _active,
                    FinishMs = _finishMs
                };
            }

            // No need to update the state, the method has already been modified in place and
            // the state is considered to not have fully changed until Finish() is called.
        }

        private CooldownSnapshot GetSnapshot()
        {
            // Live state is used when snapshots are off, none was taken, or it belongs to another
            // cutoff.
            if (!_sim.UseSnapshots || _snapshot == null || _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                return null;
            }

            return _snapshot;
        }

        private void UpdateState()
        {
            // Outside unpredictable events, changes are carried into the snapshot as well, so only
            // unpredictable changes stay hidden from the getters.
            if (_snapshot != null && !_sim.InUnpredictableEvent)
            {
                _snapshot.Charges = Charges;
                _snapshot.Active = _active;
                _snapshot.FinishMs = _finishMs;
            }

            // Tells the spell whether at least one charge is ready.
            Spell?.UpdateCooldownState(Charges > 0);
        }

        public int GetCharges()
        {
            var snapshot = GetSnapshot();
            if (snapshot != null)
            {
                return snapshot.Charges;
            }

            return Charges;
        }

        public int GetTimeRemainingMs()
        {
            var snapshot = GetSnapshot();
            if (snapshot != null)
            {
                // The spell is unusable only with no charges and a timer running; otherwise
                // nothing remains to wait for.
                if (snapshot.Charges <= 0 && snapshot.Active)
                {
                    return snapshot.FinishMs - _sim.CurrentTimeMs;
                }

                return 0;
            }

            if (Charges <= 0 && _active)
            {
                return _finishMs - _sim.CurrentTimeMs;
            }

            return 0;
        }

        public int GetChargeTimeRemainingMs()
        {
            var snapshot = GetSnapshot();
            if (snapshot != null)
            {
                // Time until the next charge returns, even when other charges are still available;
                // a timer that is already due counts as 0.
                if (!snapshot.Active || snapshot.FinishMs - _sim.CurrentTimeMs <= 0)
                {
                    return 0;
                }

                return snapshot.FinishMs - _sim.CurrentTimeMs;
            }

            if (!_active || _finishMs - _sim.CurrentTimeMs <= 0)
            {
                return 0;
            }

            return _finishMs - _sim.CurrentTimeMs;
        }

        /// <summary>
        /// Charges, timer state and finish time as of the snapshot cutoff stored in TimeMs.
        /// </summary>
        private class CooldownSnapshot
        {
            public int TimeMs;
            public int Charges;
            public bool Active;
            public int FinishMs;
        }
    }
}
