/*
 * Consumes a HoT handed over by the modify-HoT base. Without a StacksConsumed formula it is
 * removed completely. Otherwise the formula, parsed once at initialization, is evaluated per call
 * to get the stacks removed.
 */
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class ConsumeHotEffect : ModifyHotEffectBase
    {
        /// <summary>
        /// Formula handle, where -1 stands for no StacksConsumed formula and means the entire HoT
        /// is removed.
        /// </summary>
        private int _funcStacksConsumed = -1;

        public ConsumeHotEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (Json.StacksConsumed != null)
            {
                _funcStacksConsumed = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(EffectJson.StacksConsumed), Json.StacksConsumed);
            }
        }

        protected override void DoAction(HotEffect effect)
        {
            if (_funcStacksConsumed == -1)
            {
                effect.Remove();
            }
            else
            {
                // Convert.ToInt32 rounds ties to even, so a result of 1.5 removes 2 stacks and 0.5
                // removes none.
                effect.RemoveStacks(System.Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksConsumed)));
            }
        }
    }
}
