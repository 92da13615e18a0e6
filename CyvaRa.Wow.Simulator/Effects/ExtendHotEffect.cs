/*
 * Does the same for heal-over-time effects. It computes a millisecond duration from a formula on
 * each execution and skips the base execution when the duration is zero. Otherwise it extends a
 * hot passed to DoAction, optionally aligned to its ticks, while this effect's own extension count
 * is under the cap.
 */
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ExtendHotEffect : ModifyHotEffectBase
    {
        int _funcDurationMs;
        int _maxExtensions;
        bool _alignToTick;

        // Temp values
        int _ms;

        public ExtendHotEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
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

        protected override void DoAction(HotEffect effect)
        {
            // Keyed by this effect's UniqueId, so separate extend effects keep separate counts on
            // one hot. An absent key yields 0; for example, a cap of 3 allows the extension at
            // counts 0 through 2 and stops it at 3.
            effect.ExtendCounts.TryGetValue(UniqueId, out int extendCount);
            // MaxExtensions = 0 (the default) means unlimited extensions.
            if ((_maxExtensions == 0 || extendCount < _maxExtensions))
            {
                effect.Extend(_ms, _alignToTick, UniqueId);
            }
        }
    }
}
