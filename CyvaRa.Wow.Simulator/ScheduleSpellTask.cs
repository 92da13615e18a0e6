/*
 * Fires a spell later as a given pet at a given target or ally, then restores the simulator's
 * previous source, target and ally.
 */
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator
{
    internal class ScheduleSpellTask : WowSimulatorTask
    {
        private SpellAction _spell;
        public PetInstanceTask Source;
        public NpcTask Target;
        public AllyTask AllyTarget;

        public ScheduleSpellTask(WowSimulator sim, SpellAction spell) : base(sim)
        {
            _spell = spell;
        }

        public override void Reset()
        {
            Source = null;
            Target = null;
            AllyTarget = null;
        }

        public override void OnExecute()
        {
            var tmpSource = _sim.CurrentSourceTask;
            var tmpNpc = _sim.CurrentNpcTask;
            var tmpAlly = _sim.CurrentAllyTask;
            _sim.SetSource(Source, false);
            // A null Target or AllyTarget leaves the simulator's current one in place, but Source
            // is always set, even when null.
            if (Target != null)
            {
                _sim.SetTarget(Target);
            }
            if (AllyTarget != null)
            {
                _sim.SetAlly(AllyTarget);
            }
            // The spell is checked again at run time and is skipped when it can no longer execute.
            if (_spell.CanExecute(Source))
            {
                _spell.Execute();
            }
            _sim.SetSource(tmpSource, false);
            _sim.SetTarget(tmpNpc);
            _sim.SetAlly(tmpAlly);
        }
    }
}
