/*
 * Lengthens buffs by a duration formula evaluated on each execution, giving the result to a buff
 * passed to DoAction unless it has reached the extension cap. A zero duration returns before the
 * base execution runs.
 */
using CyvaRa.Wow.Log.Events;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ExtendBuffEffect : ModifyBuffEffectBase
    {
        /// <summary>
        /// Handle of the DurationSec formula, parsed from seconds into milliseconds.
        /// </summary>
        int _funcDurationMs;
        int _maxExtensions;

        // Temp values
        int _ms;

        public ExtendBuffEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec);
            _maxExtensions = Json.MaxExtensions;
        }

        protected override void OnReset()
        {
            base.OnReset();
            _ms = 0;
        }

        protected override void OnExecute()
        {
            // Kept in a field because DoAction receives only the buff, so it must be set before
            // base.OnExecute runs.
            _ms = _sim.ExecuteIntFormula(_funcDurationMs);
            if (_ms != 0)
            {
                base.OnExecute();
            }
        }

        protected override void DoAction(BuffEffect effect)
        {
            // A cap of 0 means unlimited; with a cap of 2, ExtendCount 0 or 1 extends and 2 is
            // skipped.
            if ((_maxExtensions == 0 || effect.ExtendCount < _maxExtensions))
            {
                effect.Extend(_ms);
            }
        }
    }
}
