/*
 * Holds the unit mode, unit names, optional pet condition and target info that subclasses use to
 * choose the units an effect reaches, all read from the effect JSON during initialization.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class MultiUnitEffectBase : SpellEffectBase
    {
        protected UnitModes _unitMode;
        protected HashSet<string> _unitNames;
        protected int _unitPetCondFunc;
        protected TargetModeInfo _targetInfo;

        public MultiUnitEffectBase(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
        }

        protected override void OnInitialize()
        {
            _unitMode = Json.Unit;
            _unitNames = Json.UnitNames;
            if (_unitMode == UnitModes.PetConditional)
            {
                // Parsed only in pet-conditional mode; otherwise the field keeps its default of 0.
                _unitPetCondFunc = _sim.Parser.ParseBooleanFormula(Spell?.Json.Name, nameof(Json.UnitPetCondition), Json.UnitPetCondition, false);
            }
            _targetInfo = TargetModeInfo.CreateForTarget(Spell, Json, _sim);
        }
    }
}
