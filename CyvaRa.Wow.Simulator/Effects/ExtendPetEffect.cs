/*
 * Extends the lifetime of pet instances chosen by a unit mode. The mode is validated, and the
 * duration and optional pet-condition formulas are parsed, once at initialization. Each execution
 * then evaluates the duration in milliseconds and walks the selected units. It extends each one
 * whose extension count for this effect is under the cap, and logs the time left when logging is
 * on and the extension took effect.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ExtendPetEffect : SpellEffectBase
    {
        int _funcDuration;
        int _maxExtensions;
        UnitModes _unitMode;
        HashSet<string> _unitNames;
        int _unitPetCondFunc;

        public ExtendPetEffect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }
        /// <summary>
        /// Throws for any unit mode outside the pet-related set, so a misconfigured effect fails at
        /// initialization rather than on execution.
        /// </summary>
        protected override void OnInitialize()
        {
            // Note that UnitNames is only used for pets
            if (Json.Unit != UnitModes.Self && Json.Unit != UnitModes.Master && Json.Unit != UnitModes.Pet && Json.Unit != UnitModes.MasterAndPet 
                && Json.Unit != UnitModes.SpecificPets && Json.Unit != UnitModes.MasterAndSpecificPets && Json.Unit != UnitModes.PetConditional)
            {
                throw new ChillFormatException("Effect " + Name + ": Unit mode must be Self, Pet, SpecificPets, or PetConditional on an Extend Pet effect.");
            }

            _funcDuration = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec);
            _maxExtensions = Json.MaxExtensions;
            _unitMode = Json.Unit;
            _unitNames = Json.UnitNames;
            if (_unitMode == UnitModes.PetConditional)
            {
                // Parsed only for PetConditional. In other modes _unitPetCondFunc keeps its
                // default of 0 and is still passed to GetUnitModeUnits.
                _unitPetCondFunc = _sim.Parser.ParseBooleanFormula(Spell?.Json.Name, "UnitPetCondition", Json.UnitPetCondition);
            }
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            int ms = _sim.ExecuteIntFormula(_funcDuration);
            // A zero duration returns before any unit is selected or counted.
            if (ms == 0)
            {
                return;
            }

            foreach (PetInstanceTask target in _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc))
            {
                // A null entry stands for the player rather than a pet, and the player cannot be
                // extended here, so it is reported as a configuration error.
                if (target == null)
                {
                    throw new ChillFormatException("Effect " + Name + ": An Extend Pet effect tried to execute on the player. This usually happens with mode set to Self, and triggering when the Player is the current actor.");
                }
                // Counts are keyed by this effect's UniqueId. A missing key gives 0, and a cap of
                // 0 means unlimited extensions.
                target.ExtendCounts.TryGetValue(UniqueId, out int extendCount);
                if (_maxExtensions == 0 || extendCount < _maxExtensions) 
                {
                    bool extended = target.Extend(ms, UniqueId);
                    if (_sim.IsLoggingEnabled & extended)
                    {
                        // Seconds until the pet task's scheduled time; for example,
                        // ScheduledTimeMs 15000 at current time 12500 gives 2.5s.
                        var time = ((target.ScheduledTimeMs - _sim.CurrentTimeMs) / 1000.0);
                        LogInfoEvent("+Extend", $"Pet extended, {time:F1}s left.", CurrentActorUniqueId(), target.Identifier.Id);
                    }
                }
            }
        }
    }
}
