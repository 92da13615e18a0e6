/*
 * Ends the fight for the player. A tank is killed through the boss task; for any other role, the
 * simulation is terminated. When logging is enabled, a death event is logged with the player as
 * source and 0 as target.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;

    internal class SuicideEffect : SpellEffectBase
    {
        public SuicideEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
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
            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("+Dead", "I have committed suicide.", _sim.Player.Id, 0);
            }

            // The tank branch hands the death to the boss task together with the report flag. The
            // other branch stops the simulation directly.
            if (_sim.Player.IsTank())
            {
                _sim.BossTask.KillTank(0, _sim.IsReportEnabled);
            }
            else
            {
                _sim.Terminate();
            }
        }
    }
}
