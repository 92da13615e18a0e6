/*
 * Applies an abstract action to every active heal-over-time effect this actor owns on each ally
 * chosen by the target info; the effect names come from the spells and effects that pass the
 * AffectedSpells filter. Unlike the damage-over-time variant, it does not change the simulator's
 * target. It visits the allies one at a time and tries each name on that ally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class ModifyHotEffectBase : MultiUnitEffectBase
    {
        private string[] _hotNames;
        private Func<WowSimulator, bool> _funcAffectedSpellsCondition;

        public ModifyHotEffectBase(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            _funcAffectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, nameof(Json.AffectedSpells.Condition), Json.AffectedSpells.Condition, true);
        }

        protected override void OnExecute()
        {
            int sourceId = CurrentActorUniqueId();
            _targetInfo.ForEachAlly(_sim.CurrentAllyTask, delegate (AllyTask ally)
            {
                foreach (string hotName in _hotNames)
                {
                    // The lookup is keyed on the casting actor's id, so heals of the same name
                    // from other sources are skipped.
                    HotEffect hot = ally.GetHot(sourceId, hotName);
                    if (hot?.IsActive == true)
                    {
                        DoAction(hot);
                    }
                }
            });
        }

        protected abstract void DoAction(HotEffect effect);

        protected override void OnReset()
        {
            if (_hotNames == null)
            {
                var hs = new HashSet<string>();
                foreach (SpellAction spell in _sim.SpellActions.Values.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, _funcAffectedSpellsCondition, _sim)))
                {
                    foreach (SpellEffectBase spellEffect in spell.Effects.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec)))
                    {
                        if (spellEffect is HotEffect hot)
                        {
                            hs.Add(hot.Name);
                        }
                    }
                }
                // Sorting fixes the order in which the action is applied, whatever order the hash
                // set enumerates in.
                _hotNames = hs.OrderBy(x => x).ToArray();
            }
        }
    }
}
