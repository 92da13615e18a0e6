/*
 * Spawns the NPC held in the public Npc field for a formula-computed duration, passing the current
 * NPC target to it. Npc is not assigned here and is used without a null check, so it must be set
 * before the first execution. The NPC's name, title, icon and school are copied from JSON into
 * public fields.
 */
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class SpawnNpcEffect : SpellEffectBase
    {
        public string NpcName;
        public string NpcTitle;
        public string NpcIcon;
        public SpellSchools NpcSchool;

        public NpcTask Npc;

        private int _funcDurationMs;

        public SpawnNpcEffect(WowSimulator sim, EffectJson json, SpellAction spell)
           : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            NpcName = Json.NpcName;
            NpcTitle = Json.NpcTitle;
            NpcIcon = Json.NpcIcon;
            NpcSchool = Json.NpcSchool;

            _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec, null, null, null);
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            // The duration formula is evaluated again on each spawn.
            var durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
           
            if (_sim.IsLoggingEnabled)
            {
                // The log is written before Spawn, so it shows the distance held before the spawn
                // call.
                LogInfoEvent("+NPC", $"{Npc} spawned, {Npc.DistanceYd.ToString("F0")}yd away", -1, 0);
            }

            Npc.Spawn(durationMs, _sim.CurrentNpcTask);
        }
    }
}
