/*
 * Makes the current pet start casting a spell named in the effect's data. The spell is looked up
 * by name during reset, and execution does nothing if the lookup failed.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;

    internal class StartCastEffect : SpellEffectBase
    {
        private SpellAction _spell;
        private string _spellName;

        public StartCastEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            _spellName = Json.CastSpellName;
        }

        protected override void OnReset()
        {
            // The lookup happens at most once. After a successful find, later resets keep the
            // resolved spell.
            if (_spell == null)
            {
                _sim.SpellActions.TryGetValue(_spellName, out _spell);
            }
        }

        protected override void OnExecute()
        {
            if (_spell == null) return;

            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("Trigger Cast", "Cast/channel started on " + _spell.Name, targetId: _sim.CurrentNpcTask?.Id ?? 0);
            }

            // Only a pet actor can be told to cast; with the player as the current actor, this
            // throws.
            if (_sim.CurrentSourceTask == null) throw new ChillFormatException("Start Cast effects only support starting casts when the current actor is a pet.");
            _sim.CurrentSourceTask.ActionList.DoPetCast(_spell);
        }
    }
}
