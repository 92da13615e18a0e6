/*
 * Runs an arbitrary delegate once when the scheduler reaches this task's time; it holds no state
 * to clear.
 */
using System;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator
{
    internal class ScheduleActionTask : WowSimulatorTask
    {
        Action _action;

        public ScheduleActionTask(Action action, WowSimulator sim) : base(sim)
        {
            _action = action;
        }

        public override void OnExecute()
        {
            _action();
        }

        public override void Reset()
        {
        }
    }
}
