/*
 * Lengthens dots by a millisecond duration computed from a formula on each execution, optionally
 * aligned to the dot's ticks, and limits how many times this particular effect may extend the same
 * dot. A zero duration skips the base execution entirely.
 */
using CyvaRa.Wow.Log.Events;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ExtendDotEffect : ModifyDotEffectBase
    {
        int _funcDurationMs;
        int _maxExtensions;
        bool _alignToTick;

        // Temp values
        int _ms;

        public ExtendDotEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec);
            _maxExtensions = Json.MaxExtensions;
            _alignToTick = Json.AlignToTick;
        }

        protected override void OnReset()
        {
            base.OnReset();
            _ms = 0;
        }

        protected override void OnExecute()
        {
            _ms = _sim.ExecuteIntFormula(_funcDurationMs);
            if (_ms != 0)
            {
                base.OnExecute();
            }
        }

        protected override void DoAction(DotEffect effect)
        {
            // Counts are keyed by this effect's UniqueId, so each extending effect has its own cap
            // on a given dot. A missing key leaves extendCount at 0, so the first extension always
            // passes the cap check.
            effect.ExtendCounts.TryGetValue(UniqueId, out int extendCount);
            // MaxExtensions = 0 (the default) means unlimited extensions.
            if ((_maxExtensions == 0 || extendCount < _maxExtensions))
            {
                effect.Extend(_ms, _alignToTick, UniqueId);
            }
        }
    }
}
