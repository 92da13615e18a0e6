/*
 * Repeats one spell action on a fixed rhythm for a pet or for the simulator itself, registering
 * itself in the matching Repeaters list. Each run swaps in the pet as the source, suspends itself
 * when there is no target or the target is out of attack range, and otherwise fires the action and
 * schedules its next run after the cast time, for cast actions, or after the cooldown. Delay,
 * CancelDelay and Reschedule move the next run, and for non-cast actions they keep the original
 * time so a cancelled delay can restore it. A zero cast time or cooldown throws, since the task
 * would otherwise repeat at the same moment forever.
 */
using System;
using System.Linq;
using CyvaRa;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator
{
    internal class RepeatTask : WowSimulatorTask
    {
        public SpellAction Action;
        public PetInstanceTask Source;
        public bool CanUseWhileCasting { get; private set; }
        public bool IsCast { get; private set; }
        private int _originalScheduleMs;
        public int DelayMs { get; private set; }
        public int RescheduleTotal { get; private set; }
        private string _label;
        public RepeatTask(WowSimulator sim) : base(sim)
        {
            // Runs of this task mark the simulator as being in an unpredictable event.
            _unpredictable = true;
        }

        public void Initialize(SpellAction action, PetInstanceTask pet)
        {
            Action = action;
            Source = pet;
            CanUseWhileCasting = action.Json.CanUseWhileCasting;
            IsCast = action.CastTimeMs() > 0;
            if (!IsCast)
            {
                // Only non-cast actions attach this repeater to the action; Reset detaches it
                // again.
                Action.AttachedRepeater = this;
            }
            if (pet != null)
            {
                pet.Repeaters.Add(this);
            }
            else
            {
                _sim.Repeaters.Add(this);
            }

            _label = "Repeat Task: " + action.Name;
        }

        /// <summary>
        /// Pending delay state is cleared at the start of each run, since that run was the delayed
        /// one.
        /// </summary>
        public override void OnExecute()
        {
            DelayMs = NOT_SCHEDULED;
            _sim.CurrentActionLabel = _label;
            _originalScheduleMs = NOT_SCHEDULED;
            var tmpSource = _sim.CurrentSourceTask;
            var tmpNpc = _sim.CurrentNpcTask;
            _sim.SetSource(Source, true);
            // The target is checked after SetSource, so this is the target that is current for the
            // pet.
            if (_sim.CurrentNpcTask == null || _sim.CurrentNpcTask.DistanceYd > _sim.AttackRangeYd)
            {
                _sim.SuspendRepeater(this);
            }
            else
            {
                if (_sim.IsLoggingEnabled && !Action.IsAutoAttack)
                {
                    ActionListTask.LogCastSuccess(_sim, Action, Action.IsAllyCast, 0);
                }
                Action.Execute();
                if (IsCast)
                {
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + GetCastTimeMs());
                }
                else
                {
                    var cooldown = _sim.ExecuteIntFormula(Action.CooldownMsFunc);
                    if (cooldown == 0)
                    {
                        throw new ChillFormatException(Action.Name + " is in a Repeat action but returned 0 for its cooldown. Repeat actions must always return a non-zero cooldown or cast time.");
                    }
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + cooldown);
                }
            }
            // The previous source and target are restored whether the action fired or the task was
            // suspended.
            _sim.SetSource(tmpSource, false);
            _sim.SetTarget(tmpNpc);
            _sim.CurrentActionLabel = null;
        }

        public override void Reset()
        {
            if (Action != null)
            {
                Action.AttachedRepeater = null;
            }
            Action = null;
            Source = null;
            CanUseWhileCasting = false;
            IsCast = false;
            _originalScheduleMs = NOT_SCHEDULED;
            _label = null;
            DelayMs = NOT_SCHEDULED;
            RescheduleTotal = 0;
        }

        public void Resume()
        {
            // Cast actions start a fresh cast from now; non-cast actions fire at once through the
            // counted Execute path.
            if (IsCast)
            {
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + GetCastTimeMs());
            }
            else
            {
                Execute();
            }
        }

        public void Reschedule(int finishMs)
        {
            if (ScheduledTimeMs == NOT_SCHEDULED)
            {
                return;
            }
            var newMs = finishMs;
            // A pending delay later than finishMs wins. Example: DelayMs 5000 and finishMs 4000
            // reschedule to 5000.
            if (DelayMs != NOT_SCHEDULED && DelayMs > newMs)
            {
                newMs = DelayMs;
            }
            _sim.RescheduleTask(this, newMs);
        }

        public void Delay(int timeMs)
        {
            if (IsCast)
            {
                if (ScheduledTimeMs != NOT_SCHEDULED)
                {
                    // A cast is restarted so that it ends one full cast time after timeMs.
                    _sim.RescheduleTask(this, timeMs + GetCastTimeMs());
                }
            }
            else
            {
                DelayMs = timeMs;
                // A run that is already later than timeMs stays where it is, and no original time
                // is saved for it.
                if (ScheduledTimeMs != NOT_SCHEDULED && ScheduledTimeMs < timeMs)
                {
                    _originalScheduleMs = ScheduledTimeMs;
                    _sim.RescheduleTask(this, timeMs);
                }
            }
        }

        public void CancelDelay()
        {
            if (IsCast)
            {
                if (ScheduledTimeMs != NOT_SCHEDULED)
                {
                    _sim.RescheduleTask(this, _sim.CurrentTimeMs + GetCastTimeMs());
                }
            }
            else
            {
                if (ScheduledTimeMs != NOT_SCHEDULED && _originalScheduleMs != NOT_SCHEDULED)
                {
                    DelayMs = NOT_SCHEDULED;
                    // The saved time is never restored into the past. Example: originally 3000,
                    // now 4200, so the run goes to 4200.
                    var ms = Math.Max(_originalScheduleMs, _sim.CurrentTimeMs);
                    _sim.RescheduleTask(this, ms);
                }
            }
        }

        private int GetCastTimeMs()
        {
            var time = Action.CastTimeMs();
            if (time == 0)
            {
                throw new ChillFormatException(Action.Name + " is in a Repeat action but returned 0 for its cast time. Repeat actions must always return a non-zero cast time or cooldown.");
            }
            return time;
        }
    }
}
