/*
 * Base types for scheduled work. A task holds its scheduled time, with NOT_SCHEDULED marking a
 * task that is not queued. The simulator-bound subclass wraps every run: it counts tasks and
 * aborts past a fixed limit, fires the execute-range debuff once when the current npc first drops
 * below its execute threshold, and sets the unpredictable-event flag only for the length of the
 * subclass's own work.
 */
using CyvaRa;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator
{
    public abstract class SimulatorTask
    {
        public const int NOT_SCHEDULED = -2146483648;
        internal SimulatorTask Previous, Next;
        internal int ScheduledTimeMs = NOT_SCHEDULED;
        internal int Priority;
        internal bool IsInsignificant;
        internal bool CanAnticipate;
        public abstract void Execute();
        public abstract void Reset();
        public override string ToString()
        {
            // The time is padded to ten characters so printed times line up.
            return (ScheduledTimeMs.ToString().PadLeft(10, ' ') + "  ");
        }
    }

    internal abstract class WowSimulatorTask : SimulatorTask
    {
        protected WowSimulator _sim;
        protected bool _unpredictable;

        public WowSimulatorTask(WowSimulator sim) { _sim = sim; }
        public abstract void OnExecute();

        public override void Execute()
        {
            _sim.TaskCount++;
            if (_sim.TaskCount > WowSimulator.MAX_TASKS_PER_SIM)
            {
                throw new ChillFormatException("Simulation aborted: there is a very high chance that there is an infinite loop in your simulation. This usually happens if you e.g. put something high in your rotation with no cooldown, cost, or condition.");
            }
            if (_sim.CurrentNpcTask != null && !_sim.CurrentNpcTask.InExecuteRange && _sim.CurrentNpcTask.HealthRemaining() < _sim.CurrentNpcTask.ExecuteRangePercent)
            {
                // The flag is set before the debuff fires, so it fires only once for each npc.
                _sim.CurrentNpcTask.InExecuteRange = true;
                _sim.ExecuteDebuff.Execute();
            }
            var before = _sim.InUnpredictableEvent;
            _sim.InUnpredictableEvent = _unpredictable;
            OnExecute();
            // The earlier flag is put back so that a nested task run leaves the outer task's state
            // as it was.
            _sim.InUnpredictableEvent = before;
        }
    }
}
