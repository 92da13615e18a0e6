/*
 * Connects configured proc triggers to the simulator's event sources during setup, and builds the
 * debug-action and ally tables. CreateProc records each Proc in _procs with a 1-based index, then
 * calls WireProc once or twice depending on the trigger type. WireProc routes a proc by trigger
 * type. It can go to simulator-wide lists, to every NPC task, to the player, to the boss task or
 * ally lists, or to healer tasks. Otherwise it goes to the matching effects of each canonical
 * spell action that passes the filter. InitializeAllies creates the self ally and the configured
 * allies, sizes InjuredAllies by the largest ally id, and resolves an Auto healer position.
 * GetEffectId hands out increasing ids from a shared counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using MathNet.Numerics.LinearAlgebra;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Effects;
using MathNet.Numerics;

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator
        : SimulatorBase
    {
        /// <summary>
        /// Each trigger category either returns early once its target holds the proc, or falls
        /// through to the per-spell loop. Only BeforeDamageTaken, DamageTaken, HealReceived and
        /// AllyHealReceived reach both an early target and the spell loop.
        /// </summary>
        void WireProc(Proc proc, ProcTriggerTypes type, ProcTriggerFilterJson filter)
        {
            // global procs
            switch (type)
            {
                // These simulator-wide trigger types are stored through AddGlobalProc into lists
                // passed by ref. The filter is never consulted for them.
                case ProcTriggerTypes.TargetChanged:
                    AddGlobalProc(proc, ref _changeTargetProcs);
                    return;
                case ProcTriggerTypes.MoveStarted:
                    AddGlobalProc(proc, ref _moveStartProcs);
                    return;
                case ProcTriggerTypes.MoveStopped:
                    AddGlobalProc(proc, ref _moveStopProcs);
                    return;
            }

            // NPC procs
            if (type == ProcTriggerTypes.NpcDied)
            {
                // An NpcDied proc is attached to every NPC task in _npcTasks when this runs, and
                // the filter is ignored.
                foreach (var npc in _npcTasks)
                {
                    npc.AddProc(proc, type);
                }

                return;
            }

            // player procs
            switch (type)
            {
                // Power depleted and capped triggers belong to the player alone, again without
                // using the filter.
                case ProcTriggerTypes.PowerDepeleted:
                case ProcTriggerTypes.AlternatePowerDepleted:
                case ProcTriggerTypes.PowerCapped:
                case ProcTriggerTypes.AlternatePowerCapped:
                    Player.AddProc(proc, type);
                    return;
            }

            // ally procs
            Func<WowSimulator, bool> condition = null;
            // The filter condition is parsed once here. It is used in two ways: evaluated
            // immediately against this simulator for boss and healer targets, and handed to
            // filter.Passes for spell actions.
            if (filter != null)
            {
                // When AllowItemLevelChanges is on, a condition that refers to an item-level
                // variable is refused with ChillFormatException before it is parsed.
                if (AllowItemLevelChanges && filter.Condition != null && filter.Condition.ContainsItemLevelVariable())
                    throw new ChillFormatException("Dynamic ilvl is on, but a proc trigger filter has a non-dynamic property dependent on ItemScaleCoefficient.");
                condition = Parser.ParseBooleanFormulaNoCache(null, "Condition", filter.Condition, true);
            }

            // These enemy-side and damage-taken types go to the boss task when one exists. The
            // condition is evaluated once, at wiring time, and never per event. Without a boss,
            // only DamageTaken, BeforeDamageTaken and BeforeDeath have ally-wide lists; every
            // other type in this group is then dropped.
            if (type == ProcTriggerTypes.BeforeBossAttack || type == ProcTriggerTypes.BeforeDamageTaken || type == ProcTriggerTypes.DamageTaken
                || type == ProcTriggerTypes.PhysicalDamageTaken || type == ProcTriggerTypes.MagicDamageTaken
                || type == ProcTriggerTypes.Avoided || type == ProcTriggerTypes.Dodged || type == ProcTriggerTypes.Parried || type == ProcTriggerTypes.Blocked || type == ProcTriggerTypes.BlockCrit
                || type == ProcTriggerTypes.BeforeDeath || type == ProcTriggerTypes.EnemyMissed)
            {
                if (condition == null || condition(this))
                {
                    if (_bossTask != null)
                        _bossTask.AddProc(proc, type);

                    else if (type == ProcTriggerTypes.DamageTaken)
                        AddGlobalProc(proc, ref _allyDamageTakenProcs);
                    else if (type == ProcTriggerTypes.BeforeDamageTaken)
                        AddGlobalProc(proc, ref _allyBeforeDamageTakenProcs);
                    else if (type == ProcTriggerTypes.BeforeDeath)
                        AddGlobalProc(proc, ref _allyBeforeDeathProcs);
                }
                // BeforeDamageTaken and DamageTaken continue to the spell loop so
                // SelfDamageEffects also receive the proc. The rest of this group stops here.
                if (type != ProcTriggerTypes.BeforeDamageTaken && type != ProcTriggerTypes.DamageTaken)
                    return;
            }

            // Every healer task receives a heal-received proc whose condition holds. The type then
            // continues to the spell loop, where heal effects are also wired.
            if (type == ProcTriggerTypes.HealReceived || type == ProcTriggerTypes.AllyHealReceived)
            {
                if (condition == null || condition(this))
                {
                    foreach (var healer in _healerTasks)
                    {
                        healer.AddProc(proc, type);
                    }
                }
                // no return, so we still add it to self procs
            }

            // apply this proc to every spell action with a child effect of the appropriate type
            // it's just easier to search all spells, because they don't always have effects...
            foreach (var kv in SpellActions.Where(x => SpellAliases[x.Key] == x.Key))
            {
                // Only entries whose alias maps to their own key are visited. An action reachable
                // under several names therefore receives the proc once.
                var action = kv.Value;
                // A null filter accepts every action. Otherwise Passes decides using the sub-spec
                // and the parsed condition.
                if (filter == null || filter.Passes(action, Character.SubSpec, condition, this))
                {
                    switch (type)
                    {
                        // Damage-taken procs attach to the action's SelfDamageEffects that accept
                        // the filter.
                        case ProcTriggerTypes.BeforeDamageTaken:
                        case ProcTriggerTypes.DamageTaken:
                            if (action.Effects != null)
                            {
                                foreach (var effect in action.Effects.OfType<SelfDamageEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.SpellCastStart:
                        case ProcTriggerTypes.SpellChannelEnd:
                        case ProcTriggerTypes.SpellOnCast:
                        case ProcTriggerTypes.SpellCast:
                        case ProcTriggerTypes.SpellChargeReady:
                            // Cast-related triggers attach to the action itself, and only when its
                            // Json marks it active.
                            if (action.Json.IsActive)
                                action.AddProc(proc, type);
                            break;

                        case ProcTriggerTypes.SpellHeal:
                        case ProcTriggerTypes.SpellHealCrit:
                        case ProcTriggerTypes.SpellHealNonCrit:
                        case ProcTriggerTypes.SpellOverheal:
                        case ProcTriggerTypes.HealReceived:
                        case ProcTriggerTypes.AllyHealReceived:
                            if (action.Effects != null)
                            {
                                foreach (var obj in action.Effects)
                                {
                                    // A HotEffect contributes its TickEffect, so HoT ticks can
                                    // fire the same heal triggers as direct heals.
                                    HealEffect h = null;
                                    if (obj is HealEffect)
                                        h = obj as HealEffect;
                                    else if (obj is HotEffect)
                                        h = ((HotEffect)obj).TickEffect;

                                    if (h != null && h.CanTriggerFrom(filter))
                                    {
                                        // Received-heal and overheal triggers pass the type
                                        // itself. The hit-style variants pass two flags instead:
                                        // SpellHeal gives (true, true), SpellHealCrit gives
                                        // (false, true) and SpellHealNonCrit gives (true, false).
                                        if (type == ProcTriggerTypes.HealReceived || type == ProcTriggerTypes.AllyHealReceived || type == ProcTriggerTypes.SpellOverheal)
                                            h.AddProc(proc, type);
                                        else
                                            h.AddProc(proc, type != ProcTriggerTypes.SpellHealCrit, type != ProcTriggerTypes.SpellHealNonCrit);
                                    }
                                }
                            }
                            break;

                        case ProcTriggerTypes.SpellHit:
                        case ProcTriggerTypes.SpellCrit:
                        case ProcTriggerTypes.SpellNonCrit:
                            if (action.Effects != null)
                            {
                                foreach (var obj in action.Effects)
                                {
                                    DamageEffect d = null;
                                    if (obj is DamageEffect)
                                        d = obj as DamageEffect;
                                    else if (obj is DotEffect)
                                        d = ((DotEffect)obj).TickEffect;

                                    if (d != null && d.CanTriggerFrom(filter))
                                    {
                                        // The flags follow the heal case: SpellHit gives (true,
                                        // true), SpellCrit gives (false, true) and SpellNonCrit
                                        // gives (true, false). DotEffect ticks are included
                                        // through TickEffect.
                                        d.AddProc(proc, type != ProcTriggerTypes.SpellCrit, type != ProcTriggerTypes.SpellNonCrit);
                                    }
                                }
                            }
                            break;

                        // MissileFired is attached to both damage and heal effects, including DoT
                        // and HoT ticks, so one action can register the proc on several effects.
                        case ProcTriggerTypes.MissileFired:
                            if (action.Effects != null)
                            {
                                foreach (var obj in action.Effects)
                                {
                                    DamageEffect d = null;
                                    if (obj is DamageEffect)
                                        d = obj as DamageEffect;
                                    else if (obj is DotEffect)
                                        d = ((DotEffect)obj).TickEffect;

                                    if (d != null && d.CanTriggerFrom(filter))
                                    {
                                        d.AddProc(proc, type);
                                    }
                                }

                                foreach (var obj in action.Effects)
                                {
                                    HealEffect h = null;
                                    if (obj is HealEffect)
                                        h = obj as HealEffect;
                                    else if (obj is HotEffect)
                                        h = ((HotEffect)obj).TickEffect;

                                    if (h != null && h.CanTriggerFrom(filter))
                                    {
                                        h.AddProc(proc, type);
                                    }
                                }
                            }
                            break;

                        case ProcTriggerTypes.IgnoredHit:
                        case ProcTriggerTypes.IgnoredCrit:
                        case ProcTriggerTypes.IgnoredNonCrit:
                        case ProcTriggerTypes.IgnoreDamageRemoved:
                            if (action.Effects != null)
                            {
                                foreach (var effect in action.Effects.OfType<IgnoreDamageEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    // The type is passed along with the same pair of flags.
                                    // IgnoredHit and IgnoreDamageRemoved both give (true, true),
                                    // IgnoredCrit gives (false, true) and IgnoredNonCrit gives
                                    // (true, false).
                                    effect.AddProc(proc, type, type != ProcTriggerTypes.IgnoredCrit, type != ProcTriggerTypes.IgnoredNonCrit);
                                }
                            }
                            break;

                        case ProcTriggerTypes.TimerExpired:
                        case ProcTriggerTypes.TimerTicked:
                            if (action.Effects != null)
                            {
                                // Timer triggers attach to Timer2Effects that accept the filter.
                                foreach (var effect in action.Effects.OfType<Timer2Effect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.BuffApplied:
                        case ProcTriggerTypes.BuffRemoved:
                        case ProcTriggerTypes.BuffBeforeRemoved:
                            if (action.Effects != null)
                            {
                                // Buff triggers attach to BuffEffects that accept the filter.
                                foreach (var effect in action.Effects.OfType<BuffEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.ShieldApplied:
                        case ProcTriggerTypes.ShieldRemoved:
                        case ProcTriggerTypes.ShieldAbsorbed:
                            if (action.Effects != null)
                            {
                                // Shield triggers attach to ShieldEffects that accept the filter.
                                foreach (var effect in action.Effects.OfType<ShieldEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.DotApplied:
                        case ProcTriggerTypes.DotRemoved:
                        case ProcTriggerTypes.DotRefreshed:
                            if (action.Effects != null)
                            {
                                // DoT lifecycle triggers attach to the DotEffect itself, not to
                                // its tick.
                                foreach (var effect in action.Effects.OfType<DotEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.HotApplied:
                        case ProcTriggerTypes.HotRemoved:
                        case ProcTriggerTypes.HotRefreshed:
                            if (action.Effects != null)
                            {
                                // HoT lifecycle triggers attach to the HotEffect itself, not to
                                // its tick.
                                foreach (var effect in action.Effects.OfType<HotEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.PetSummoned:
                        case ProcTriggerTypes.PetDismissed:
                        case ProcTriggerTypes.Summoned:
                        case ProcTriggerTypes.Dismissed:
                            if (action.Effects != null)
                            {
                                // Pet and summon triggers all attach to SummonPetEffects.
                                foreach (var effect in action.Effects.OfType<SummonPetEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.PowerConsumed:
                        case ProcTriggerTypes.AlternatePowerConsumed:
                            // An action with a power or alternate power cost receives the consumed
                            // trigger itself, and its ResourceEffects may receive it as well. One
                            // action can therefore hold the proc in more than one place.
                            if (action.Json.PowerCost != null || action.Json.AlternatePowerCost != null)
                                action.AddProc(proc, type);
                            if (action.Effects != null)
                            {
                                foreach (var effect in action.Effects.OfType<ResourceEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        case ProcTriggerTypes.PowerGained:
                        case ProcTriggerTypes.AlternatePowerGained:
                            if (action.Effects != null)
                            {
                                // Gained-power triggers go only to ResourceEffects, never to the
                                // action itself.
                                foreach (var effect in action.Effects.OfType<ResourceEffect>().Where(x => x.CanTriggerFrom(filter)))
                                {
                                    effect.AddProc(proc, type);
                                }
                            }
                            break;

                        // Any unlisted type, including the combined hit-or-heal types, lands here.
                        // The throw sits inside the loop, so it only happens when at least one
                        // action passes the filter.
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Must run before the simulation starts, because wiring attaches the proc to objects that
        /// raise events.
        /// </summary>
        void CreateProc(SpellAction spell, SpellEffectBase effect, ProcTriggerJson json)
        {
            // The index is the count before adding plus one. The first proc gets 1, the second 2,
            // and so on, in creation order.
            var proc = new Proc(this, spell, effect, json, _procs.Count + 1);
            _procs.Add(proc);

            switch (json.Type)
            {
                // Combined types are split into two WireProc calls with the same filter. The
                // single Proc object then listens to both the damage and heal variants.
                case ProcTriggerTypes.SpellHitOrHeal:
                    WireProc(proc, ProcTriggerTypes.SpellHit, json.Filter);
                    WireProc(proc, ProcTriggerTypes.SpellHeal, json.Filter);
                    break;

                case ProcTriggerTypes.SpellCritOrHealCrit:
                    WireProc(proc, ProcTriggerTypes.SpellCrit, json.Filter);
                    WireProc(proc, ProcTriggerTypes.SpellHealCrit, json.Filter);
                    break;

                case ProcTriggerTypes.SpellNonCritOrHealNonCrit:
                    WireProc(proc, ProcTriggerTypes.SpellNonCrit, json.Filter);
                    WireProc(proc, ProcTriggerTypes.SpellHealNonCrit, json.Filter);
                    break;

                default:
                    WireProc(proc, json.Type, json.Filter);
                    break;
            }
        }

        /// <summary>
        /// Uses pre-increment, so a counter starting at 0 yields 1 on the first call. Every caller
        /// shares the same sequence.
        /// </summary>
        public int GetEffectId()
        {
            return ++_effectIdCounter;
        }

        void InitializeDebug()
        {
            // The dictionary is recreated on each call, so earlier debug actions are discarded.
            // When the rotation has no action lists it stays empty.
            DebugActions = new Dictionary<string, DebugAction>();
            if (_mainRotation.ActionLists == null)
                return;

            foreach (var actionList in _mainRotation.ActionLists.Where(x => x.Actions != null))
            {
                // Only actions with a DebugId and a debug type other than None are kept. A
                // repeated DebugId overwrites the earlier entry rather than throwing.
                foreach (var actionJson in actionList.Actions.Where(x => x.DebugId != null && x.Debug != DebugActionTypes.None))
                {
                    DebugActions[actionJson.DebugId] = new DebugAction(this, actionJson);
                }
            }
        }

        /// <summary>
        /// The resulting tables index the same AllyTask instances by name, by type and in one flat
        /// list. _allyTasks and InjuredAllies are derived from them at the end.
        /// </summary>
        void InitializeAllies(BossJson json, WowSimulatorParameters parameters)
        {
            var alliesList = new List<AllyTask>();
            AllyTasks = new Dictionary<string, List<AllyTask>>();
            AlliesByTypeRandom = new Dictionary<AllyTypes, List<AllyTask>>();
            AlliesRandom = new List<AllyTask>();
            // Starts from the player's id so InjuredAllies can always hold the self ally, even
            // when no other allies exist.
            var maxAllyId = Player.Id;

            // The self ally reuses the player's id and is created whether or not allies are
            // configured. It is registered under the name "Self" in every table.
            var selfAlly = new AllyTask(this, Player.Id, new BossAllyJson() { Type = AllyTypes.Self, Name = "Self", Title = "Self" }, parameters);
            AllyTasks.GetOrAdd("Self").Add(selfAlly);
            AlliesByTypeRandom.GetOrAdd(AllyTypes.Self).Add(selfAlly);
            AlliesRandom.Add(selfAlly);
            alliesList.Add(selfAlly);
            // ClosestAlly for the Self type is always the self ally.
            ClosestAlly[AllyTypes.Self] = selfAlly;

            if (_hasAllies)
            {
                foreach (var allyJson in json.Allies.If())
                {
                    // Names are checked against AllyTasks, which already holds "Self", so a
                    // configured ally named Self is also rejected. Multiple copies must come from
                    // Count instead.
                    if (AllyTasks.ContainsKey(allyJson.Name))
                        throw new ChillFormatException("Two allies cannot have the same name.  Try numbering them or adding a Count to spawn multiple instances of the same type of ally.");

                    // A Count of zero or less still yields one instance. For example, Count 3
                    // gives instances 0, 1 and 2.
                    var count = Math.Max(allyJson.Count, 1);
                    for (var i = 0; i < count; i++)
                    {
                        // Each copy gets its own identifier from the ally json and its instance
                        // index. All copies share the same name entry in AllyTasks.
                        var aid = CreateAllyIdentifier(allyJson, i);
                        var ally = new AllyTask(this, aid, allyJson, parameters);
                        alliesList.Add(ally);
                        AllyTasks.GetOrAdd(allyJson.Name).Add(ally);
                        AlliesByTypeRandom.GetOrAdd(allyJson.Type).Add(ally);
                        AlliesRandom.Add(ally);
                        // Tracks the largest id seen so InjuredAllies can be indexed directly by
                        // id.
                        maxAllyId = Math.Max(maxAllyId, aid);
                    }
                }

                // determine healer position
                _healerPosition = parameters.HealerPosition;
                // Auto is resolved only when allies exist; otherwise _healerPosition keeps its
                // previous value. A Holy Paladin goes melee with CrusadersMight or without
                // BeaconOfTheLightbringer. A Mistweaver goes melee with SpiritOfTheCrane or
                // RisingMist. Every other sub-spec, and those two without the listed talents, goes
                // ranged.
                if (_healerPosition == SimHealerPositions.Auto)
                {
                    if (Character.SubSpec == SubSpecs.PaladinHoly)
                    {
                        if (Player.HasTalent("CrusadersMight") || !Player.HasTalent("BeaconOfTheLightbringer"))
                            _healerPosition = SimHealerPositions.Melee;
                        else
                            _healerPosition = SimHealerPositions.Ranged;
                    }
                    else if (Character.SubSpec == SubSpecs.MonkMistweaver)
                    {
                        if (Player.HasTalent("SpiritOfTheCrane") || Player.HasTalent("RisingMist"))
                            _healerPosition = SimHealerPositions.Melee;
                        else
                            _healerPosition = SimHealerPositions.Ranged;
                    }
                    else
                    {
                        _healerPosition = SimHealerPositions.Ranged;
                    }
                }
            }
            // The array order is self first, then configured allies in json order with their
            // copies grouped.
            _allyTasks = alliesList.ToArray();
            // The array is sized by the highest id plus one. With ids 1 through 5 it has length 6,
            // and index 0 is unused unless some ally has id 0.
            InjuredAllies = new bool[maxAllyId + 1];
        }
    }
}
