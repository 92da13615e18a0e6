
namespace CyvaRa.Wow.Simulator.Effects
{
    // Re-executes the spell/effect that triggered the current instance of its owner spell
    class DuplicateEffect : SpellEffectBase
    {
        public DuplicateEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            // While a duplicate runs, any nested duplicate is skipped. Without this, a trigger
            // that re-fires this effect would recurse without end.
            if (_sim.InDuplicate) // Really important flag to avoid inifinite recursion. SpellsToTrigger must always be within a different spell (see restriction in WowSimulator.ExecuteEffect too).
                return;

            if (_sim.TriggerSpellAction == null && _sim.TriggerEffect == null)
                throw new ChillFormatException("Error executing effect: " + Name + ". A duplicate effect must trigger off of an event caused by either a spell or effect. Some triggers like Power Depleted or Target Changed aren't related to a spell or effect.");

            _sim.InDuplicate = true;
            // The triggering effect takes precedence over the triggering spell when both are set.
            if (_sim.TriggerEffect != null)
            {
                if (_sim.IsLoggingEnabled)
                {
                    _sim.TriggerLabelStack.Push("Duplicate");
                    LogInfoEvent("Duplicate", $"Duplicating effect {_sim.TriggerEffect.Name}");
                }
                // The count is raised only for the duration of the re-executed effect and restored
                // right after.
                _sim.TriggerStackCount++; // (See StackOwner / StackCounterSpell for why we increment / decrement here)
                _sim.TriggerEffect.Execute();
                _sim.TriggerStackCount--;
                if (_sim.IsLoggingEnabled)
                {
                    _sim.TriggerLabelStack.Pop();
                }
            }
            else
            {
                LogInfoEvent("Duplicate", $"Duplicating spell {_sim.TriggerSpellAction.Name}");
                _sim.TriggerSpellAction.ExecuteFromTrigger("Duplicate");
            }
            // The flag is cleared only on normal return; an exception from the re-executed spell
            // or effect leaves it set.
            _sim.InDuplicate = false;
        }
    }
}
