namespace CyvaRa.Wow.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class GcdTask : WowSimulatorTask
    {
        // This needs to separate from the ActionListTask because if we allowed
        // parallel execution it would delay player and pets from checking their
        // action lists normally while the GCD was active, which it should not.
        //
        // Having this task separate means it can be blocked while the GCD is blocked.
        private ActionListTask _list;
        private SpellAction _spell;
        private int _durationMs;

        // Guard var to make it so the rotation is not always checked after every GCD.
        private bool _doRotationCheck;

        public ActionListTask List { get { return _list; } }

        public GcdTask(WowSimulator sim) : base(sim)
        {
            // Alway cancel the GCD for last if a StopCasting event occurs.
            // This is done because otherwise it will always trigger the rotation check when they normally wouldn't.
            Priority = 2147483646;
            IsInsignificant = true;
        }

        public override void Reset()
        {
            _list = null;
            _spell = null;
            _doRotationCheck = false;
        }

        public override void OnExecute()
        {
            if (_doRotationCheck)
            {
                _list.Execute();
            }
        }

        public void Start(ActionListTask list, SpellAction spell, int gcdMs)
        {
            _list = list;
            _spell = spell;
            _durationMs = gcdMs;
            _sim.ScheduleTask(this, _sim.CurrentTimeMs + gcdMs);

            // The rotation check runs when the GCD ends only when the action list would already be
            // free before then.
            _doRotationCheck = list.EarliestAvailableMs < ScheduledTimeMs;
        }

        public void Update()
        {
            int newDurationMs = _spell.GlobalCooldownMs();
            if (_durationMs == newDurationMs)
            {
                return;
            }

            // Keeps the same fraction of the GCD left under the new duration, e.g. 600 of 1500 ms
            // left rescaled to 1000 ms leaves 400 ms.
            double ratio = (double)(ScheduledTimeMs - _sim.CurrentTimeMs) / _durationMs;

            _durationMs = newDurationMs;
            int newScheduledMs = _sim.CurrentTimeMs + Convert.ToInt32(ratio * _durationMs);

            // Before the cutoff, a change in GCD length moves when the list can next act, so the
            // snapshot cutoff and cast time move by the same amount.
            if (_sim.SnapshotCutoffMs > 0 && _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
            {
                int prevEarliest = Math.Max(_list.EarliestAvailableMs, ScheduledTimeMs);
                int newEarliest = Math.Max(_list.EarliestAvailableMs, newScheduledMs);
                var diffMs = newEarliest - prevEarliest;

                _sim.ActivateSnapshotting(
                    _sim.SnapshotCutoffMs + diffMs,
                    _sim.SnapshotCastMs + diffMs);
            }

            _sim.RescheduleTask(this, newScheduledMs);

            UpdateRotationCheckScheduling();
        }

        public void EarliestAvailableTimeAdjusted()
        {
            _doRotationCheck = _list.EarliestAvailableMs < ScheduledTimeMs;
        }

        public void UpdateRotationCheckScheduling()
        {
            // If the list becomes free no earlier than the GCD ends, the list itself is scheduled
            // at its own time and the GCD does not trigger the check; otherwise the GCD triggers
            // it and the list's own schedule is cancelled.
            if (_list.EarliestAvailableMs >= ScheduledTimeMs)
            {
                _doRotationCheck = false;
                _sim.ScheduleTask(_list, _list.EarliestAvailableMs);
            }
            else
            {
                _doRotationCheck = true;
                _sim.CancelTask(_list);
            }
        }
    }
}
