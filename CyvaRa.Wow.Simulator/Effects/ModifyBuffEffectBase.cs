/*
 * Base for effects that act on buffs and debuffs that are already running. Subclasses supply
 * DoAction, and this class chooses which auras to hand it. On the first reset, it gathers the
 * unique ids of buff effects from spells and effects passing the AffectedSpells filter, split into
 * own buffs, debuffs and ally buffs. On execute, it looks each id up under the current actor's id
 * on the chosen units, the target NPCs and the targeted allies. It calls DoAction for each active
 * aura, pointing the simulator's source at the unit for own buffs and its target at the NPC for
 * debuffs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Effects
{
    abstract class ModifyBuffEffectBase : MultiUnitEffectBase
    {
        int[] _buffIds;
        int[] _debuffIds;
        int[] _allyBuffIds;
        Func<WowSimulator, bool> _affectedSpellsCondition;

        public ModifyBuffEffectBase(WowSimulator sim, Input.EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {

        }
        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Parsed without caching, with true as the fallback, and used by OnReset to filter
            // spells.
            _affectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, "Condition", Json.AffectedSpells.Condition, true);
        }
        protected override void OnExecute()
        {
            // The caster id is taken once, before any source or target switching, so every lookup
            // uses the same id.
            var sourceId = CurrentActorUniqueId();

            if (_buffIds.Length > 0)
            {
                var oldUnit = _sim.CurrentSourceTask;
                var oldTarget = _sim.CurrentNpcTask;

                var units = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);
                foreach (var id in _buffIds)
                {
                    foreach (var unit in units)
                    {
                        // A null unit stands for the player.
                        var buff = unit == null ? _sim.Player.GetBuff(sourceId, id) : unit.GetBuff(sourceId, id);
                        if (buff?.IsActive == true)
                        {
                            // Source and target are restored after each DoAction, so the next buff
                            // starts from the original state.
                            _sim.SetSource(unit, true);
                            DoAction(buff);
                            _sim.SetSource(oldUnit, false);
                            _sim.SetTarget(oldTarget);
                        }
                    }
                }
            }
            if (_debuffIds.Length > 0)
            {
                var npc = _sim.CurrentNpcTask;
                var npcs = _targetInfo.GetNpcs(npc);
                foreach (var id in _debuffIds)
                {
                    foreach (var npcTemp in npcs)
                    {
                        var debuff = npcTemp.GetDebuff(sourceId, id);
                        if (debuff?.IsActive == true)
                        {
                            _sim.SetTarget(npcTemp);
                            DoAction(debuff);
                        }
                    }
                }
                // The original target is restored once, after all debuffs are handled.
                _sim.SetTarget(npc);
            }
            if (_allyBuffIds.Length > 0)
            {
                _targetInfo.ForEachAlly(_sim.CurrentAllyTask, (ally) =>
                {
                    foreach (var id in _allyBuffIds)
                    {
                        var buff = ally.GetBuff(sourceId, id);
                        if (buff?.IsActive == true)
                        {
                            DoAction(buff);
                        }
                    }
                });
            }
        }
        protected override void OnReset()
        {
            // The id lists are built only once, on the first reset. OnExecute needs that reset to
            // have run, because it reads the arrays' lengths.
            if (_buffIds == null)
            {
                var buffs = new HashSet<int>();
                var debuffs = new HashSet<int>();
                var allyBuffs = new HashSet<int>();

                foreach (var spell in _sim.SpellActions.Values.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, _affectedSpellsCondition, _sim)))
                {
                    foreach (var effect in spell.Effects.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec)))
                    {
                        if (effect is BuffEffect buff)
                        {
                            // IsDebuff is checked first, so an effect flagged as both a debuff and
                            // an ally buff is treated as a debuff.
                            if (buff.IsDebuff)
                            {
                                debuffs.Add(buff.UniqueId);
                            }
                            else if (buff.IsAllyBuff)
                            {
                                allyBuffs.Add(buff.UniqueId);
                            }
                            else
                            {
                                buffs.Add(buff.UniqueId);
                            }
                        }
                    }
                }
                // The hash sets have already removed duplicate ids, so each aura is acted on at
                // most once per holder and execution.
                _buffIds = buffs.InOrder().ToArray();
                _debuffIds = debuffs.InOrder().ToArray();
                _allyBuffIds = allyBuffs.InOrder().ToArray();
            }
        }
        protected abstract void DoAction(BuffEffect effect);
    }
}
