/*
 * Prepares the simulator's spells from rotation and spell data before a fight runs.
 * FlattenRotations picks the named rotation, works on a clone of it, finds its one non-pre-fight
 * Auto list, and moves any auto-attack action into a new list of its own at the front.
 * InitializeBuiltInSpellJson writes trinket and potion aliases, which FindSpells then reads, so it
 * must run first for those entries to be found. FindSpells fills SpellActions and SpellAliases
 * with every spell the rotation, pets, items and enchants need, and inserts extra trinket and
 * potion actions. InitializeSpells initializes those spells, maps UseSpellId links and packs dot
 * and hot stack counts into cache bits. CreateEffect and IndexEffect build effects and file them
 * by kind, and InitializeProcs creates procs from trigger lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator : SimulatorBase
    
    {
        (RotationJson MainRotation, RotationActionListJson AutoActions) FlattenRotations(string mainRotationId, List<RotationJson> rotations)
        {
            // A null or empty list throws; there is no fallback rotation.
            if (rotations == null || rotations.Count == 0) throw new ChillFormatException("No rotation was specified, the simulator won't know what to do!");

            // The first rotation whose Name matches wins; later ones with the same name are
            // ignored.
            var rotation = rotations.FirstOrDefault(x => x.Name == mainRotationId);
            if (rotation == null) throw new ChillFormatException($"No rotation could be found with name {mainRotationId} that is valid for {Player.SubSpec()}.");
            // The removals and the insert below are made on the result of this clone.
            rotation = JsonUtility.Clone(rotation);

            #region Split out Auto Actions (inserted on pre-fight)
            RotationActionListJson AutoActions = null;
            RotationActionJson autoAction = null;
            int autoActionCount = 0;
            for (int i = 0; i < rotation.ActionLists.Count; i++)
            {
                // Only Auto lists not flagged pre-fight are counted, so pre-fight and other list
                // types can appear any number of times; a second match throws.
                if (rotation.ActionLists[i].Type == RotationActionListTypes.Auto && !rotation.ActionLists[i].IsPreFight)
                {
                    AutoActions = rotation.ActionLists[i];
                    autoActionCount++;
                    if (autoActionCount > 1)
                    {
                        throw new ChillFormatException("A rotation must have exactly one 'Auto' action list that is not flagged as pre-fight (it can have any number of pre-fight or on-demand lists). " +
                            rotation.Name + " has more than one non-pre-fight 'Auto' action lists.");
                    }
                }

                // More than one auto-attack in one list throws here, and one in each of two lists
                // throws at the autoAction check below, so a rotation keeps at most one.
                var actionsWhere = rotation.ActionLists[i].Actions.If().Where(x => x.Type == RotationActionTypes.AutoAttack).ToList();
                if (actionsWhere.Count > 1)
                {
                    throw new ChillFormatException($"You can only have one Auto Attack action in an action list. There are at least {actionsWhere.Count} in {rotation.Name}.");
                }
                if (actionsWhere.Count == 1)
                {
                    if (autoAction != null) throw new ChillFormatException("You can only have one Auto Attack action in an action list. There are at least 2 in " + rotation.Name + ".");
                    autoAction = actionsWhere[0];
                    // The action leaves its original list and comes back below as the sole action
                    // of a new list.
                    rotation.ActionLists[i].Actions.Remove(actionsWhere[0]);
                }
            }

            if (autoAction != null)
            {
                // The action's own condition becomes the new list's start condition, so the action
                // itself runs with no condition.
                var startCondition = autoAction.Condition;
                autoAction.Condition = null;

                // With no condition only the fight-time clause is used; otherwise "Rage > 20"
                // becomes "(Rage > 20) and FightSecRemaining <= FightDurationSec", the parentheses
                // keeping an "or" inside the old formula from escaping the added clause.
                if (startCondition == null) startCondition = new FormulaJson() { Formula = "FightSecRemaining <= FightDurationSec" };
                else startCondition.Formula = "(" + startCondition.Formula + ") and FightSecRemaining <= FightDurationSec";

                // Index 0 puts this list ahead of every other list; it is not returned as
                // AutoActions because the search loop has already finished.
                rotation.ActionLists.Insert(0, new RotationActionListJson()
                {
                    Type = RotationActionListTypes.Auto,
                    StartCondition = startCondition,
                    Actions = new List<RotationActionJson>() { autoAction }
                });
            }
            #endregion

            // AutoActions is null when the rotation has no non-pre-fight Auto list.
            return (MainRotation: rotation, AutoActions: AutoActions);
        }

        void InitializeBuiltInSpellJson(List<SpellJson> spells)
        {
            CreateTrinketSpellJson(Slots.Trinket1, spells);
            CreateTrinketSpellJson(Slots.Trinket2, spells);

            // The first consumable in list order whose name contains "Potion" and is not one of
            // these three gets the UsePotion alias; with no match the alias stays unset and
            // FindSpells adds no implicit potion.
            HashSet<string> ignore = new HashSet<string>() { "PotionHealing", "PotionMana", "PotionRejuvenation" };
            var potion = spells.FirstOrDefault(x => x.Category == SpellCategories.Consumable && !ignore.Contains(x.Name) && x.Name.Contains("Potion"));
            if (potion != null) SpellAliases["UsePotion"] = potion.Name;
        }

        void CreateTrinketSpellJson(Slots slot, List<SpellJson> spells)
        {
            Item trinket;
            // An empty slot adds no alias.
            if (!CharComplete.Items.TryGetValue(slot, out trinket)) return;

            var trinketSpell = spells.FirstOrDefault(x => x.IsItem && x.Id == trinket.Id);
            if (trinketSpell != null)
            {
                // An active trinket in Trinket1 becomes "UseTrinket1", a passive one
                // "ProcTrinket1"; the spell is matched by item Id.
                var alias = ((trinketSpell.IsActive ? "Use" : "Proc") + slot);
                SpellAliases[alias] = trinketSpell.Name;
            }
        }

        void InitializeExecuteDebuff(ClassJson classJson, BossJson bossJson)
        {
            var json = new EffectJson()
            {
                Name = ExecuteDebuffName,
                Title = "Execute Range",
                Icon = "inv_misc_questionmark",
                School = SpellSchools.Physical,
                Type = EffectTypes.Buff,
                AlwaysOn = true,
                IsDebuff = true,
                NoReport = true,
            };

            // This effect is built directly rather than through CreateEffect, so IndexEffect never
            // files it and it is reached only through ExecuteDebuff.
            this.ExecuteDebuff = new BuffEffect(this, json, null);
        }

        void FindSpells(List<SpellJson> spells, List<SpellJson> enchants)
        {
            HashSet<string> inFight = new HashSet<string>();

            // Find Item Use Spells
            bool PotionUsed;
            // Aliased trinket and potion spells are registered first; mapping each spell name to
            // itself makes Get skip them later.
            foreach (var alias in new string[] { "UseTrinket1", "UseTrinket2", "UsePotion" })
            {
                if (SpellAliases.ContainsKey(alias))
                {
                    var spell = spells.FirstOrDefault(x => x.Name == SpellAliases[alias]);
                    if (spell != null)
                    {
                        SpellActions[spell.Name] = new SpellAction(this, spell);
                        SpellAliases[spell.Name] = spell.Name;
                    }
                }
            }

            // Potion - We will check our action list to see if potion usage is defined
            _usePrePotion = !(CharComplete.Profile.Options.Potion == PotionTypes.None);
            PotionUsed = false;
            foreach (var actionList in _mainRotation.ActionLists)
            {
                // Only named Spell actions are sorted into the pre-fight or in-fight sets, by the
                // flag of the list holding them.
                foreach (var action in actionList.Actions.Where(x => x.Type == RotationActionTypes.Spell && !string.IsNullOrEmpty(x.Name)))
                {
                    if (actionList.IsPreFight) SpellsAppliedPreFight.Add(action.Name);
                    else inFight.Add(action.Name);

                    if (action.Name == "UsePotion")
                    {
                        if (actionList.IsPreFight) _usePrePotion = false;
                        else PotionUsed = true;
                    }
                }
            }

            // Every action in every list registers what it names, disabled ones included: racial
            // actions add all of SimConstants.RacialActiveBuffs and auto attacks add both hands'
            // spells.
            foreach (var action in _mainRotation.ActionLists.SelectMany(x => x.Actions))
            {
                if (action.Type == RotationActionTypes.RacialBuffs)
                {
                    foreach (var spellName in SimConstants.RacialActiveBuffs) Get(spellName);
                }
                else if (action.Type == RotationActionTypes.AutoAttack)
                {
                    Get(action.MainHandSpell);
                    Get(action.OffHandSpell);
                }
                else Get(action.Name);
            }

            foreach (var m in _mainRotation.MovementSpells.If()) Get(m);

            // Actions in SummonPet effects' pet lists also name spells, so those are registered
            // too.
            foreach (var spell in spells)
            {
                foreach (var eff in spell.Effects)
                {
                    if (eff.Type == EffectTypes.SummonPet && eff.PetActionList != null)
                    {
                        foreach (var action in eff.PetActionList.Actions.If())
                        {
                            Get(action.Name);
                        }
                    }
                }
            }

            #region Implicitly Added Potions (not done already) during combat
            // If Prepot or Using Auto Trinkets Remove From PreFight List
            SpellsAppliedPreFight.RemoveWhere(x => x == SpellAliases.GetOrDefault("UseTrinket1") || x == SpellAliases.GetOrDefault("UseTrinket2") || x == SpellAliases.GetOrDefault("UsePotion"));

            #region Trinkets Used
            // Active item spells not already bound to a trinket slot alias are candidates for
            // implicit use.
            foreach (var item in spells.Where(x => x.IsItem && x.IsActive))
            {
                if (SpellAliases.GetOrDefault("UseTrinket1") as string == item.Name || SpellAliases.GetOrDefault("UseTrinket2") as string == item.Name)
                {
                    continue;
                }

                // An item already named by a Spell action in any list is left alone.
                bool exists = false;
                foreach (var actionList in _mainRotation.ActionLists)
                {
                    for (int i = 0; i < actionList.Actions.Count; i++)
                    {
                        var action = actionList.Actions[i];
                        if (action.Type == RotationActionTypes.Spell && action.Name == item.Name)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (exists) break;
                }
                if (exists) continue;

                // In each list, a clone of the first enabled UseTrinket action (or Spell named
                // "UseTrinket1") is inserted in front of it with the item's name, keeping the
                // anchor's condition and settings; [A, UseTrinket, B] becomes [A, Item,
                // UseTrinket, B], and lists with no anchor get nothing.
                foreach (var actionList in _mainRotation.ActionLists)
                {
                    for (int i = 0; i < actionList.Actions.Count; i++)
                    {
                        var action = actionList.Actions[i];
                        if (!action.Disabled)
                        {
                            if (action.Type == RotationActionTypes.UseTrinket || (action.Type == RotationActionTypes.Spell && action.Name == "UseTrinket1"))
                            {
                                var cloned = JsonUtility.Clone(action);
                                cloned.Type = RotationActionTypes.Spell;
                                cloned.Name = item.Name;

                                // Inserting at i pushes the anchor to i+1; the break stops the
                                // loop before it reaches the anchor again.
                                actionList.Actions.Insert(i, cloned);

                                // Registration repeats for each list that gets an insert, each
                                // time replacing the SpellAction with a new one.
                                SpellActions[item.Name] = new SpellAction(this, item);
                                SpellAliases[item.Name] = item.Name;
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            // Implicitly Added Potion
            if (!PotionUsed && SpellAliases.ContainsKey("UsePotion") && CharComplete.Profile.Options.Potion != PotionTypes.None)
            {
                // The potion is inserted before the same trinket anchor; injected items are Spell
                // actions with item names and never match it, so [A, Item, UseTrinket] becomes [A,
                // Item, UsePotion, UseTrinket].
                foreach (var actionList in _mainRotation.ActionLists)
                {
                    for (int i = 0; i < actionList.Actions.Count; i++)
                    {
                        var action = actionList.Actions[i];
                        if (!action.Disabled)
                        {
                            if (action.Type == RotationActionTypes.UseTrinket || (action.Type == RotationActionTypes.Spell && action.Name == "UseTrinket1"))
                            {
                                var cloned = JsonUtility.Clone(action);
                                cloned.Type = RotationActionTypes.Spell;
                                cloned.Name = "UsePotion";

                                actionList.Actions.Insert(i, cloned);
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            #region Persistent Summons
            // Persistent spells are registered whether or not the rotation names them.
            foreach (var spell in spells.Where(x => x.IsPersistent))
            {
                SpellActions[spell.Name] = new SpellAction(this, spell);
                SpellAliases[spell.Name] = spell.Name;
            }
            #endregion

            #region Get Additional Spells Used To Refund
            // Spells with cooldown, buff-consume or resource effects are registered regardless of
            // rotation use, replacing any SpellAction already stored under the same name.
            foreach (var spell in spells.Where(x => x.Effects.If().Any(y => y.Type == EffectTypes.ModifyCooldown || y.Type == EffectTypes.ConsumeBuff || y.Type == EffectTypes.Resource)))
            {
                SpellActions[spell.Name] = new SpellAction(this, spell);
                SpellAliases[spell.Name] = spell.Name;
            }
            #endregion

            #region Enchants
            foreach (var spell in enchants)
            {
                // Enchants share the SpellActions namespace, so a name already registered by any
                // step above throws.
                if (SpellActions.ContainsKey(spell.Name))
                {
                    throw new ChillFormatException("A spell naming conflict was found (duplicate name) between a normal spell and this enchant: " + spell.Name);
                }
                SpellActions[spell.Name] = new SpellAction(this, spell);
                SpellAliases[spell.Name] = spell.Name;
            }
            #endregion

            #region Fixup Group Aliases
            // Each "_AOE" alias key is pointed at the SpellAction of the spell it aliases, so the
            // group name and the spell share one action; keys whose target was never registered
            // are skipped.
            foreach (var group in SpellAliases.Keys.Where(x => x.EndsWith("_AOE")))
            {
                if (SpellActions.TryGetValue(SpellAliases[group], out SpellAction a))
                {
                    SpellActions[group] = a;
                }
            }
            #endregion

            // Registers a spell the rotation names under its own name. Names already in
            // SpellAliases (trinket and potion slots, spells seen before) and names that match no
            // spell are left as they are.
            void Get(string name)
            {
                if (string.IsNullOrEmpty(name) || SpellAliases.ContainsKey(name)) return;
                // The first spell with that name is used; an unknown name registers nothing.
                var spell = spells.FirstOrDefault(x => x.Name == name);
                if (spell == null) return;
                SpellActions[spell.Name] = new SpellAction(this, spell);
                SpellAliases[spell.Name] = spell.Name;
            }
        }

        int InitializeSpells()
        {
            #region Initialize Spells By Ascending Name
            // Only entries whose alias maps to their own key are taken, which skips group keys
            // sharing another spell's action; a SpellActions key with no SpellAliases entry makes
            // the indexer throw. The query is deferred and is evaluated once per loop, in the same
            // name order both times.
            var initialize = SpellActions.Where(x => SpellAliases[x.Key] == x.Key).OrderBy(x => x.Key).Select(x => x.Value);
            foreach (var spell in initialize)
            {
                // All spells are initialized before any UseSpellId lookup runs in the next loop.
                spell.Initialize();
            }
            foreach (var spell in initialize)
            {
                // If a spell has use spell id, lets map it up here
                if (spell.Json.UseSpellId != 0)
                {
                    // The first spell with the matching game spell id is used; no match leaves no
                    // mapping.
                    var mySpell = Spells.Values.FirstOrDefault(x => x.SpellId == spell.Json.UseSpellId);
                    if (mySpell != null) _spellToUseSpellId[spell.Identifier.Id] = mySpell.Id;
                }

                // Internal Spell Lookups
                foreach (var effect in spell.Effects.If().Where(x => x.Json.UseSpellId != 0))
                {
                    var mySpell = Spells.Values.FirstOrDefault(x => x.SpellId == effect.Json.UseSpellId);
                    if (mySpell != null) _spellToUseSpellId[effect.Identifier.Id] = mySpell.Id;
                }
            }
            #endregion

            #region Cache Bits
            // Bits are handed out from 0 upward, dots first and then hots, each in UniqueId order;
            // effects whose CacheBit is already set keep it and take no new bits.
            int cacheBit = 0;
            foreach (var eff in _dotEffects.Values.OrderBy(x => x.UniqueId))
            {
                if (eff.CacheBit == -1)
                {
                    eff.CacheBit = cacheBit;
                    eff.CacheBitWidth = 1;
                    // The width is the fewest bits whose all-ones value reaches MaxStacks: for
                    // MaxStacks 5, width 1 gives 1 and width 2 gives 3, both below 5, so width 3
                    // (value 7) is used; MaxStacks of 1 or less keeps width 1.
                    if (eff.MaxStacks > 1)
                    {
                        while ((1 << eff.CacheBitWidth) - 1 < eff.MaxStacks) eff.CacheBitWidth++;
                    }

                    cacheBit += eff.CacheBitWidth;
                    for (int i = 0; i < eff.CacheBitWidth; i++)
                    {
                        // For CacheBit 4 and width 3 this ORs in bits 4, 5 and 6, a mask of 0x70,
                        // on top of whatever the mask held before.
                        eff.CacheBitMask |= (ulong)1 << (eff.CacheBit + i);
                    }
                }
            }
            foreach (var eff in _hotEffects.Values.OrderBy(x => x.UniqueId))
            {
                if (eff.CacheBit == -1)
                {
                    eff.CacheBit = cacheBit;
                    eff.CacheBitWidth = 1;
                    if (eff.MaxStacks > 1)
                    {
                        while ((1 << eff.CacheBitWidth) - 1 < eff.MaxStacks) eff.CacheBitWidth++;
                    }

                    cacheBit += eff.CacheBitWidth;
                    for (int i = 0; i < eff.CacheBitWidth; i++)
                    {
                        eff.CacheBitMask |= (ulong)1 << (eff.CacheBit + i);
                    }
                }
            }
            #endregion

            // The result is the total bit count used across dots and hots, which is also the next
            // free bit.
            return cacheBit;
        }

        void IndexEffect(SpellEffectBase effect)
        {
            // Every effect is stored by name here; a later effect with the same name replaces the
            // earlier one.
            _allEffects[effect.Name] = effect;

            // The type checks stop at the first match, so the order of this chain decides where a
            // type lands.
            if (effect is DamageEffect)
            {
                DamageEffects[effect.Name] = effect as DamageEffect;
            }
            else if (effect is BuffEffect)
            {
                // Buffs are kept as a list per name, so several buffs may share one name.
                _buffEffects.GetOrAdd(effect.Name).Add(effect as BuffEffect);

                // Buffs coming from item spells are also recorded by name in _trinketBuffEffects.
                if (effect.Spell?.Json.IsItem == true) _trinketBuffEffects.Add(effect.Name);
            }
            else if (effect is HealEffect)
            {
                HealEffects[effect.Name] = effect as HealEffect;
            }
            else if (effect is ShieldEffect)
            {
                ShieldEffects[effect.Name] = effect as ShieldEffect;
            }
            else if (effect is DotEffect)
            {
                _dotEffects[effect.Name] = effect as DotEffect;
                // DamageEffects holds the dot's tick effect under the dot's name, not the dot
                // itself; heal-over-time effects below follow the same pattern.
                DamageEffects[effect.Name] = (effect as DotEffect).TickEffect;
            }
            else if (effect is HotEffect)
            {
                _hotEffects[effect.Name] = effect as HotEffect;
                HealEffects[effect.Name] = (effect as HotEffect).TickEffect;
            }
            else if (effect is Timer2Effect)
            {
                TimerEffects[effect.Name] = effect as Timer2Effect;
            }
        }

        public SpellEffectBase CreateEffect(EffectJson effectJson, SpellAction spell)
        {
            try
            {
                // The effect class is chosen by effect type and built through its (simulator,
                // json, spell) constructor, then indexed before it is returned.
                var effect = (SpellEffectBase)Activator.CreateInstance(_effectTypeToClass[effectJson.Type], new object[] { this, effectJson, spell });
                IndexEffect(effect);
                return effect;
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                if (tie.InnerException != null)
                {
                    // Constructor errors arrive wrapped by reflection; they are rethrown as
                    // ChillFormatException with the inner message, and without an inner exception
                    // the original is rethrown.
                    throw new ChillFormatException(tie.InnerException.Message, tie.InnerException);
                }
                throw;
            }
        }

        void InitializeProcs(List<SpellAction> uniqueSpells)
        {
            // Procs
            foreach (var spell in uniqueSpells)
            {
                // CurrentSpellValue holds the spell being processed while its procs are created
                // and is reset to null afterwards.
                CurrentSpellValue = spell;
                // Spell-level triggers are used only when the spell has execute effects;
                // effect-level triggers are always used.
                if (spell.ExecuteEffects.Length > 0)
                {
                    foreach (var trigger in spell.Json.TriggersFrom.If())
                    {
                        CreateProc(spell, null, trigger);
                    }
                }
                foreach (var effect in spell.Effects)
                {
                    foreach (var trigger in effect.Json.TriggersFrom.If())
                    {
                        CreateProc(spell, effect, trigger);
                    }
                }
                CurrentSpellValue = null;
            }
        }

        /// <summary>
        /// The array is replaced by a copy one longer, and ref lets the caller's array reference
        /// see the new one; a null list becomes a one-element array.
        /// </summary>
        void AddGlobalProc(Proc proc, ref Proc[] list)
        {
            if (list == null) list = new Proc[] { proc };
            else
            {
                var temp = list.ToList();
                temp.Add(proc);
                list = temp.ToArray();
            }
        }
    }
}
