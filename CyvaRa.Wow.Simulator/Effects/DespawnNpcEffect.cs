/*
 * Despawns every NPC task registered under the configured NPC name when executed, and does nothing
 * if none exist under that name. Initialization only copies the name, and reset has no state to
 * clear.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class DespawnNpcEffect : SpellEffectBase
    {
        public string NpcName;

        public DespawnNpcEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            NpcName = Json.NpcName;
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            if (_sim.NpcTasks.TryGetValue(NpcName, out List<NpcTask> tasks))
            {
                foreach (var task in tasks)
                {
                    task.Despawn();
                }
            }
        }
    }
}
