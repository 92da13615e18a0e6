/*
 * Applies an abstract action to every active damage-over-time effect this actor owns on the
 * effect's NPC targets; the effect names come from the spells and effects that the AffectedSpells
 * filter accepts. OnInitialize builds that filter's condition, OnReset fills the sorted name list
 * once, and OnExecute walks names and targets, making each target current while the subclass's
 * DoAction runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class ModifyDotEffectBase : MultiUnitEffectBase
    {
        /// <summary>
        /// Sorted, de-duplicated names that stay null until the first OnReset, so OnReset must run
        /// before OnExecute.
        /// </summary>
        private string[] _dotNames;
        private Func<WowSimulator, bool> _funcAffectedSpellsCondition;

        public ModifyDotEffectBase(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _funcAffectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, nameof(Json.AffectedSpells.Condition), Json.AffectedSpells.Condition, true);
        }

        protected override void OnExecute()
        {
            int currentActorId = CurrentActorUniqueId();
            NpcTask currentNpc = _sim.CurrentNpcTask;
            IEnumerable<NpcTask> targets = _targetInfo.GetNpcs(currentNpc);
            foreach (string dotName in _dotNames)
            {
                foreach (NpcTask npcTask in targets)
                {
                    DotEffect dot = npcTask.GetDot(currentActorId, dotName);
                    if (dot?.IsActive == true)
                    {
                        // DoAction sees the NPC that owns the dot as the simulator's target; the
                        // original target is put back once all names and targets are done.
                        _sim.SetTarget(npcTask);
                        DoAction(dot);
                    }
                }
            }
            _sim.SetTarget(currentNpc);
        }

        protected abstract void DoAction(DotEffect effect);

        protected override void OnReset()
        {
            // Built only on the first reset; later resets keep the same list.
            if (_dotNames == null)
            {
                var hs = new HashSet<string>();
                foreach (SpellAction spell in _sim.SpellActions.Values.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, _funcAffectedSpellsCondition, _sim)))
                {
                    foreach (SpellEffectBase spellEffect in spell.Effects.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec)))
                    {
                        if (spellEffect is DotEffect dot)
                        {
                            hs.Add(dot.Name);
                        }
                    }
                }
                _dotNames = hs.OrderBy(x => x).ToArray();
            }
        }
    }
}
