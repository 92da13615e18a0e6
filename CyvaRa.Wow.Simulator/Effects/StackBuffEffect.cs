/*
 * Adds or removes stacks on a buff, using a count computed by a formula on each run. A positive
 * count adds stacks, a negative one is handed to RemoveStacks, and zero leaves the buff unchanged.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;
    using System;

    internal class StackBuffEffect : ModifyBuffEffectBase
    {
        private int _funcStacksPerApplication = -1;

        public StackBuffEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _funcStacksPerApplication = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.StacksPerApplication), Json.StacksPerApplication);
        }

        protected override void DoAction(BuffEffect effect)
        {
            // Convert.ToInt32 rounds to the nearest integer, with halves going to even. For
            // example, 2.5 becomes 2 and 3.5 becomes 4.
            int stacks = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksPerApplication));
            if (stacks > 0)
            {
                effect.AddStacks(stacks);
            }
            else if (stacks < 0)
            {
                effect.RemoveStacks(stacks);
            }
        }
    }
}
