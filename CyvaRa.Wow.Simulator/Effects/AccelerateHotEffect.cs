/*
 * Scales the tick rate of heal-over-time effects by a factor taken from a formula. The
 * TickAcceleration formula is parsed once at initialization into a handle. Each execution
 * evaluates it, then the base class routes DoAction, which passes the factor to Accelerate. Reset
 * puts the factor back to 1.
 */
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class AccelerateHotEffect : ModifyHotEffectBase
    {
        private int _funcFactor;

        private double _factor;

        public AccelerateHotEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            this.Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _funcFactor = _sim.Parser.ParseDoubleFormula(this.Spell?.Json.Name, nameof(Json.TickAcceleration), Json.TickAcceleration);
        }

        protected override void OnReset()
        {
            base.OnReset();

            _factor = 1;
        }

        protected override void OnExecute()
        {
            // The factor is evaluated before base.OnExecute so that DoAction uses the fresh value,
            // not the previous one.
            _factor =_sim.ExecuteDoubleFormula(_funcFactor);
            base.OnExecute();
        }

        protected override void DoAction(HotEffect effect)
        {
            effect.Accelerate(_factor);
        }
    }
}
