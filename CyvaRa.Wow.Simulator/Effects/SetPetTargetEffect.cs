/*
 * Makes pets fixate on the simulator's current NPC target. When a name set is configured, only the
 * named pets do; otherwise the pets returned for the Pet unit mode do. Without a current NPC
 * target, the effect only logs the failure.
 */
using CyvaRa.Wow.Simulator.Input;
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Effects
{
    class SetPetTargetEffect : SpellEffectBase
    {
        private HashSet<string> _petNames;

        public SetPetTargetEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            _petNames = Json.PetNames;
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            if (_sim.CurrentNpcTask == null)
            {
                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent("+Fixate", "Failed attempt to set pet target, no current target.", -1, 0);
                }
                return;
            }

            List<PetInstanceTask> units;
            // An empty name set is treated the same as no names.
            if (_petNames != null && _petNames.Count > 0)
            {
                // -1 is passed as the pet condition handle, since these modes use no condition.
                units = _sim.GetUnitModeUnits(UnitModes.SpecificPets, _petNames, -1);
            }
            else
            {
                units = _sim.GetUnitModeUnits(UnitModes.Pet, null, -1);
            }

            foreach (var unit in units)
            {
                unit.Fixate(_sim.CurrentNpcTask);

                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent("+Fixate", $"Pet fixated on target.", unit.Identifier.Id, _sim.CurrentNpcTask.Id);
                }
            }
        }
    }
}
