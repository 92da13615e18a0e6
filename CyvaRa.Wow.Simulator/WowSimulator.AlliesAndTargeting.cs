/*
 * Builds and resets the simulation's supporting actors: AI healer tasks, boss damage-rule tasks
 * for healers, the tank's boss task and the task that tops off the player's health. It also wires
 * learned values and rotation parameters, and provides the ally iteration and targeting helpers
 * that heal and targeting logic call. Initialize methods read the boss script and main rotation
 * and fill arrays and lookups; the matching Reset methods restart those tasks and clear per-run
 * state, so they need the Initialize step first. The ally helpers walk allies in HP order, linked
 * order or by distance, shuffle allies that tie inside a group, and return false as soon as a
 * shuffled walk reports false. Temporary lists are borrowed from two pools and pushed back
 * cleared. Changing the target or ally bumps RangeCheckKey or AllyRangeCheckKey.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CyvaRa.OpenSource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Effects;

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator
        : SimulatorBase
    {
        void InitializeAiHealers(BossJson boss, WowSimulatorParameters parameters)
        {
            var healers = new List<AllyHealers>();
            // Tanks get tank healers and healers get extra healers; any other spec leaves the
            // healer list empty, so _healerTasks becomes an empty array.
            if (Character.SubSpec.IsTank())
            {
                var count = boss.TankHealerCount;
                // A missing or out-of-range tank healer count falls back to the full four rather
                // than being clamped; for example, 7 becomes 4 and 0 becomes 4.
                if (count <= 0 || count > 4)
                {
                    count = 4;
                }
                // Enum members are looked up by name, so counts 1 to 4 need members TankHealer1 to
                // TankHealer4.
                for (var i = 1; i <= count; i++)
                {
                    healers.Add(TrEnum.Parse<AllyHealers>("TankHealer" + i));
                }
            }
            else if (Character.SubSpec.IsHealer())
            {
                var count = boss.HealHealerCount;
                // A count of -1 means no AI healers; any other count of zero or less means 3, and
                // counts above 5 are capped at 5.
                if (count != -1)
                {
                    if (count <= 0)
                    {
                        count = 3;
                    }
                    if (count > 5)
                    {
                        count = 5;
                    }
                    // Names start at Healer2, so a count of 3 adds Healer2, Healer3 and Healer4,
                    // and the cap of 5 reaches Healer6.
                    for (var i = 1; i <= count; i++)
                    {
                        healers.Add(TrEnum.Parse<AllyHealers>("Healer" + (i + 1)));
                    }
                }
            }
            var ret = new List<HealerTask>();
            foreach (var h in healers)
            {
                ret.Add(new HealerTask(h, this, boss, parameters));
            }
            _healerTasks = ret.ToArray();
        }

        /// <summary>
        /// Runs per simulation and needs InitializeAiHealers to have set _healerTasks. Each healer
        /// is reset and started, and its totals entry is replaced with a fresh metric, so no
        /// numbers carry over from a previous run.
        /// </summary>
        void ResetAiHealers()
        {
            foreach (var h in _healerTasks)
            {
                h.Reset();
                h.Start();
                Data.AiHealerTotals[h.Identifier.Id] = new SimResult.AiHealerMetric()
                {
                    Label = h.Identifier.PlayerName
                };
            }
        }

        void InitializeKillas(BossJson boss, WowSimulatorParameters parameters)
        {
            var killas = new List<KillaTask>();
            // Only healer simulations get one KillaTask per boss damage rule; other specs end up
            // with an empty _killaTasks array.
            if (Character.SubSpec.IsHealer())
            {
                foreach (var br in boss.DamageRules.If())
                {
                    killas.Add(new KillaTask(this, parameters, boss, br));
                }
            }
            _killaTasks = killas.ToArray();
            // The damage reduction from versatility is half the stat. For example,
            // TotalVersatility 0.2 gives 1 - 0.1 = 0.9.
            VersFunc = Parser.ParseDoubleFormula(null, "vers", new FormulaJson()
            {
                Formula = "1 - TotalVersatility / 2"
            });
            // The spell identifier takes a freshly issued id, so each initialization registers a
            // separate spell entry.
            VersSpell = new SpellIdentifier()
            {
                Id = GetNextSpellId(),
                Name = "Versatility DR",
                SpellId = -23797,
                Icon = "spell_shadow_burningspirit"
            };
            // The same identifier is stored twice: by its id in Spells and under a fixed key in
            // UniqueSpells, so either lookup finds it.
            UniqueSpells["sth-versstat"] = Spells[VersSpell.Id] = VersSpell;
        }

        /// <summary>
        /// Each task is restarted for the new run and needs InitializeKillas to have set
        /// _killaTasks.
        /// </summary>
        void ResetKillas()
        {
            foreach (var p in _killaTasks)
            {
                p.Reset();
                p.Start();
            }
        }

        /// <summary>
        /// Learned value names and rotation parameter names must each be unique, otherwise a
        /// ChillFormatException is thrown. Each learned value is attached to whatever feeds it: a
        /// spell action's cooldown, a buff's DPS, or a switch's duration.
        /// </summary>
        void InitializeLearnedValues()
        {
            foreach (var v in _mainRotation.LearnedValues.If())
            {
                if (_learnedValues.ContainsKey(v.Name))
                {
                    throw new ChillFormatException("Two learned values have the same name, they must be unique: " + v.Name);
                }
                var lv = new LearnedValue(this)
                {
                    Name = v.Name,
                    Type = v.Type
                };
                _learnedValues[lv.Name] = lv;
                // The tracker carries the same name, so the metrics dictionary and the trackers
                // report matching labels.
                lv.Tracker.Name = lv.Name;
                if (v.Type == LearnedValueTypes.Cooldown)
                {
                    SpellAction action;
                    // If the named spell action does not exist, the learned value is still
                    // registered but nothing feeds it.
                    if (SpellActions.TryGetValue(v.SpellName, out action))
                    {
                        if (action.CooldownLearners == null)
                        {
                            action.CooldownLearners = new List<LearnedValue>();
                        }
                        action.CooldownLearners.Add(lv);
                    }
                }
                else if (v.Type == LearnedValueTypes.BuffDps)
                {
                    List<BuffEffect> buffs;
                    if (_buffEffects.TryGetValue(v.EffectName, out buffs))
                    {
                        // Only the first buff effect registered under the name gets the learner,
                        // even when several effects share that name.
                        var buff = buffs[0];
                        if (buff.DpsLearners == null)
                        {
                            buff.DpsLearners = new List<LearnedValue>();
                        }
                        buff.DpsLearners.Add(lv);
                    }
                }
                else if (v.Type == LearnedValueTypes.SwitchDuration)
                {
                    // Several learned values can watch one switch; GetOrAdd makes the list the
                    // first time the switch name is seen.
                    SwitchLearners.GetOrAdd(v.SwitchName).Add(lv);
                    lv.SwitchOffOnEnd = v.SwitchOffOnEnd;
                }
                if (v.DefaultValue != null)
                {
                    // The formulas are parsed here once and stored as handles for later
                    // evaluation, not evaluated now.
                    lv.DefaultFunc = Parser.ParseDoubleFormula(null, "DefaultValue", v.DefaultValue);
                }
                if (v.Condition != null)
                {
                    lv.ConditionFunc = Parser.ParseBooleanFormula(null, "Condition", v.Condition);
                }
                // To-the-death values are also kept in a separate list that ResetLearners checks
                // to decide whether runs should go past the fight duration.
                if (v.ToTheDeath)
                {
                    if (_toTheDeathLearnedValues == null)
                    {
                        _toTheDeathLearnedValues = new List<LearnedValue>();
                    }
                    _toTheDeathLearnedValues.Add(lv);
                }
            }
            foreach (var rp in _mainRotation.Parameters.If())
            {
                if (_rotationParameters.ContainsKey(rp.Name))
                {
                    throw new ChillFormatException("Two rotation parameters have the same name, they must be unique: " + rp.Name);
                }
                // Only the parsed formula handle is stored; RotationParameter evaluates it again
                // on every call.
                _rotationParameters[rp.Name] = Parser.ParseDoubleFormula(null, "Value", rp.Value);
            }
        }

        /// <summary>
        /// Clears learned values. Used to free memory at the end of simulations.
        /// </summary>
        public void ClearLearners()
        {
            foreach (var lv in _learnedValues.Values)
            {
                lv.Clear();
            }
        }

        /// <summary>
        /// Besides resetting every learned value, this decides whether the next run should continue
        /// past the normal duration. That happens when any to-the-death value with at least 10
        /// samples still has a relative error above 10%.
        /// </summary>
        void ResetLearners()
        {
            foreach (var lv in _learnedValues.Values)
            {
                lv.Reset();
            }
            // The flag starts false each run and is set again only if an unsettled value is found
            // below.
            _continuePastDuration = false;
            if (_toTheDeathLearnedValues != null)
            {
                foreach (var lv in _toTheDeathLearnedValues)
                {
                    var tracker = lv.Tracker;
                    // Fewer than 10 samples are never enough to force longer runs, so the early
                    // runs keep the normal duration.
                    if (tracker.Count >= 10)
                    {
                        tracker.CalculateStats();
                        // For example, Avg 20 and Error 3 give 0.15, which is above 0.1, so runs
                        // continue. With Avg 0 and a nonzero Error the ratio is infinite and also
                        // sets the flag; with both 0 the ratio is NaN, the comparison is false and
                        // nothing is set.
                        if ((tracker.Error / tracker.Avg) > 0.1)
                        {
                            _continuePastDuration = true;
                            // One unsettled value is enough, so the rest are skipped.
                            break;
                        }
                    }
                }
            }
        }

        public Dictionary<string, MetricTracker> GetLearnedValueMetrics()
        {
            // Builds a new dictionary on each call, keyed by learned value name.
            return _learnedValues.ToDictionary(x => x.Key, x => x.Value.Tracker);
        }

        public double LearnedValueAverage(string name)
        {
            LearnedValue lv;
            // An unknown name returns 0, which callers cannot tell apart from a learned average of
            // 0; the Min, Max and Count lookups below behave the same way.
            if (!_learnedValues.TryGetValue(name, out lv))
            {
                return 0;
            }
            return lv.GetAverage();
        }
        public double LearnedValueMin(string name)
        {
            LearnedValue lv;
            if (!_learnedValues.TryGetValue(name, out lv))
            {
                return 0;
            }
            return lv.GetMin();
        }
        public double LearnedValueMax(string name)
        {
            LearnedValue lv;
            if (!_learnedValues.TryGetValue(name, out lv))
            {
                return 0;
            }
            return lv.GetMax();
        }
        public double LearnedValueCount(string name)
        {
            LearnedValue lv;
            return _learnedValues.TryGetValue(name, out lv) ? lv.Tracker.Count : 0;
        }

        /// <summary>
        /// Resolves a value in this order: an override if one is set for the name, then the
        /// rotation's formula evaluated now, and otherwise 0.
        /// </summary>
        public double RotationParameter(string name)
        {
            double dOverride;
            if (RotationParameterOverrides != null && RotationParameterOverrides.TryGetValue(name, out dOverride))
            {
                return dOverride;
            }
            int formula;
            if (_rotationParameters.TryGetValue(name, out formula))
            {
                return ExecuteDoubleFormula(formula);
            }
            return 0;
        }

        /// <summary>
        /// Heals the player to full and then syncs the Self ally entry, so ally-based healing logic
        /// sees the same health as the player.
        /// </summary>
        void TopOffPlayer()
        {
            Player.AddHealth(Player.MaxHealth());
            ClosestAlly[AllyTypes.Self].SyncWithPlayer();
        }

        public bool HasAllyBeforeDeathProcs()
        {
            return _allyBeforeDeathProcs != null;
        }
        /// <summary>
        /// Only DamageTaken, BeforeDamageTaken and BeforeDeath select a proc list; any other
        /// trigger type, or a type with no procs, does nothing.
        /// </summary>
        public void TryAllyDamageTakenProcs(ProcTriggerTypes type, double dmg, double baseDmg, string label)
        {
            Proc[] procs = null;
            if (type == ProcTriggerTypes.DamageTaken)
            {
                procs = _allyDamageTakenProcs;
            }
            else if (type == ProcTriggerTypes.BeforeDamageTaken)
            {
                procs = _allyBeforeDamageTakenProcs;
            }
            else if (type == ProcTriggerTypes.BeforeDeath)
            {
                procs = _allyBeforeDeathProcs;
            }
            if (procs != null)
            {
                // The trigger damage values are shared simulator state that proc effects read.
                // Each proc gets the passed values, and the previous values are put back after
                // each proc, so an enclosing trigger still sees its own damage once these procs
                // finish.
                var oldDmg = TriggerDamageValue;
                var oldBaseDmg = TriggerBaseDamageValue;
                for (var i = 0; i < procs.Length; i++)
                {
                    TriggerDamageValue = dmg;
                    TriggerBaseDamageValue = baseDmg;
                    procs[i].TryEffects(label: label);
                    TriggerDamageValue = oldDmg;
                    TriggerBaseDamageValue = oldBaseDmg;
                }
            }
        }

        /// <summary>
        /// Non-tank specs skip this, so _bossTask stays null and ResetTankStuff schedules no boss
        /// task.
        /// </summary>
        void InitializeTankStuff(BossJson boss, WowSimulatorParameters parameters)
        {
            if (!Character.SubSpec.IsTank())
            {
                return;
            }
            // The check reads the _boss field, not the boss argument, and a tank run without boss
            // actions fails at initialization.
            if (_boss.Actions.Count == 0)
            {
                throw new ChillFormatException("The loaded boss script has no actions against the tank. Tank simulations require that the boss hit the tank. Try the Wet Noodle script if you want to do pure DPS simulations for a tank.");
            }
            _bossTask = new BossTask(this, _boss, parameters);
        }

        void ResetTankStuff()
        {
            // Tanks and healers start each run at full health; the top-off task is built once and
            // rescheduled at time 0 on every reset.
            if (Player.IsTank() || Player.IsHealer())
            {
                if (_topOffTask == null)
                {
                    _topOffTask = new ScheduleActionTask(TopOffPlayer, this);
                }
                ScheduleTask(_topOffTask, 0);
            }
            if (_bossTask != null)
            {
                _bossTask.Reset();
                ScheduleTask(_bossTask, 0);
            }
        }

        /// <summary>
        /// Only the flag is set. BigHealCooldownUsed clears it when the simulation moves past an
        /// AoE heal checkpoint.
        /// </summary>
        public void UseBigHealCooldown()
        {
            _healCdUsed = true;
        }
        /// <summary>
        /// Reports whether the big heal cooldown counts as spent for the current AoE heal event.
        /// With no AoE checkpoints, or after the last one has been passed, it returns true. Inside
        /// the current checkpoint's window, from TimeMs through TimeMs + DurationMs, it returns the
        /// flag.
        /// </summary>
        public bool BigHealCooldownUsed()
        {
            List<AoeCheckpoint> aoeCheckpoints;
            int checkpointPos;
            if (!HealEventCheckpoints.TryGetValue(SimHealEventTypes.Aoe, out aoeCheckpoints) ||
                !_healEventCheckpointPos.TryGetValue(SimHealEventTypes.Aoe, out checkpointPos)
                || aoeCheckpoints.Count == 0 || checkpointPos >= aoeCheckpoints.Count)
            {
                return true;
            }
            var aoe = aoeCheckpoints[checkpointPos];
            if (CurrentTimeMs >= aoe.TimeMs && CurrentTimeMs <= aoe.TimeMs + aoe.DurationMs)
            {
                return _healCdUsed;
            }
            // Outside the window, the stored position moves past every checkpoint that started
            // before now, and the flag is cleared each time. For example, with checkpoints at
            // 10000 and 60000 and the time at 20000, the position moves to 1, the flag is cleared,
            // and false is returned at the 60000 checkpoint. Before the first checkpoint the flag
            // is returned unchanged.
            for (var i = checkpointPos; i < aoeCheckpoints.Count; i++)
            {
                if (aoeCheckpoints[i].TimeMs < CurrentTimeMs)
                {
                    _healEventCheckpointPos[SimHealEventTypes.Aoe]++;
                    _healCdUsed = false;
                }
                else
                {
                    return _healCdUsed;
                }
            }
            // This is reached only when this call has just passed the last checkpoint, so it
            // returns false, while later calls return true from the check above.
            return false;
        }

        /// <summary>
        /// Pooled lists start with capacity for every ally. Each borrowed list must go back through
        /// DisposeTempAllyList exactly once and must not be used afterward, since it may be handed
        /// out again.
        /// </summary>
        List<AllyTask> GetTempAllyList()
        {
            if (_allyIteratePool.Count > 0)
            {
                return _allyIteratePool.Pop();
            }
            return new List<AllyTask>(_allyTasks.Length);
        }

        void DisposeTempAllyList(List<AllyTask> list)
        {
            if (list != null)
            {
                // Lists are cleared before going back to the pool, so the next borrower always
                // gets an empty list.
                list.Clear();
                _allyIteratePool.Push(list);
            }
        }

        List<double> GetTempAllyHpList()
        {
            if (_allyIterateHpPool.Count > 0)
            {
                return _allyIterateHpPool.Pop();
            }
            return new List<double>(_allyTasks.Length);
        }
        void DisposeTempAllyHpList(List<double> list)
        {
            if (list != null)
            {
                list.Clear();
                _allyIterateHpPool.Push(list);
            }
        }

        /// <summary>
        /// With preserveTypeOrder, types are visited in the given order and allies are shuffled
        /// within each type, and allyTypeFilter is ignored. Otherwise all allies are shuffled
        /// together and the filter is applied.
        /// </summary>
        public bool AllyForEachRandom(HashSet<AllyTypes> allyTypeFilter, List<AllyTypes> allyTypes, bool preserveTypeOrder, Func<AllyTask, bool> action)
        {
            if (preserveTypeOrder)
            {
                foreach (var at in allyTypes)
                {
                    List<AllyTask> tasks;
                    if (AlliesByTypeRandom.TryGetValue(at, out tasks))
                    {
                        if (!Rng.ShuffleForEach(tasks, action))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            else
            {
                // && binds tighter than ||, so an ally outside a non-null filter counts as a
                // success and the walk goes on without calling the action.
                return Rng.ShuffleForEach(AlliesRandom, ally => allyTypeFilter != null && !allyTypeFilter.Contains(ally.Type) || action(ally));
            }
        }
        /// <summary>
        /// Runs one injured-first walk per type in list order, so every ally of the first type is
        /// offered before any ally of the next type.
        /// </summary>
        public bool AllyForEachTypeThenInjured(List<AllyTypes> allyTypes, Func<AllyTask, bool> action)
        {
            foreach (var at in allyTypes)
            {
                if (!AllyForEachInjured(null, at, action))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Walks the NextByHp chain and offers allies in buckets. An ally joins the current bucket
        /// unless its HealthPercent is more than 0.1 above the first HP in that bucket; each bucket
        /// is shuffled before its allies are offered.
        /// </summary>
        public bool AllyForEachInjured(HashSet<AllyTypes> allyTypes, AllyTypes allyType, Func<AllyTask, bool> action)
        {
            var success = true;
            var tempAllies = GetTempAllyList();
            var lastHp = -1.0;
            for (var ally = FirstAllyHp; ally != null; ally = ally.NextByHp)
            {
                // Passing a null set together with AllyTypes.None matches every ally; otherwise an
                // ally matches the single type or any type in the set.
                if ((allyTypes == null && allyType == AllyTypes.None) || (allyType == ally.Type || allyTypes != null && allyTypes.Contains(ally.Type)))
                {
                    var hp = ally.HealthPercent();
                    // Compared with the bucket's first HP, not the previous ally's. For example,
                    // 0.30, 0.35, 0.45, 0.50 give the buckets {0.30, 0.35} and {0.45, 0.50}. The
                    // first match flushes the still-empty list.
                    if (hp > lastHp + 0.1)
                    {
                        if (!Rng.ShuffleForEach(tempAllies, action))
                        {
                            success = false;
                            break;
                        }
                        tempAllies.Clear();
                        lastHp = hp;
                    }
                    tempAllies.Add(ally);
                }
            }
            // The last bucket is flushed only if no earlier bucket stopped the walk.
            if (success)
            {
                success = Rng.ShuffleForEach(tempAllies, action);
            }
            // The pooled list is returned on both the success and the early-stop paths.
            DisposeTempAllyList(tempAllies);
            return success;
        }

        public bool AllyForEachTypeThenClosest(List<AllyTypes> allyTypes, Func<AllyTask, bool> action)
        {
            foreach (var at in allyTypes)
            {
                if (!AllyForEachClosest(null, at, action))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Same bucketing as the injured walk, but over the NextAlly chain, with allies grouped
        /// only while consecutive allies have exactly the same DistanceYd.
        /// </summary>
        public bool AllyForEachClosest(HashSet<AllyTypes> allyTypes, AllyTypes allyType, Func<AllyTask, bool> action)
        {
            var success = true;
            var tempAllies = GetTempAllyList();
            var lastDistYd = -1.0;
            for (var ally = _firstAlly; ally != null; ally = ally.NextAlly)
            {
                if ((allyTypes == null && allyType == AllyTypes.None) || (allyType == ally.Type || allyTypes != null && allyTypes.Contains(ally.Type)))
                {
                    if (ally.DistanceYd != lastDistYd)
                    {
                        if (!Rng.ShuffleForEach(tempAllies, action))
                        {
                            success = false;
                            break;
                        }
                        tempAllies.Clear();
                        lastDistYd = ally.DistanceYd;
                    }
                    tempAllies.Add(ally);
                }
            }
            if (success)
            {
                success = Rng.ShuffleForEach(tempAllies, action);
            }
            DisposeTempAllyList(tempAllies);
            return success;
        }

        /// <summary>
        /// Nothing is sorted here. Allies are offered in the caller's order, and only adjacent
        /// allies at exactly the same distance from center are shuffled together.
        /// </summary>
        public bool ClosestHealForEach(IEnumerable<AllyTask> allies, AllyTask center, Func<AllyTask, bool> action)
        {
            var success = true;
            var tempAllies = GetTempAllyList();
            var lastDist = -1.0;
            foreach (var ally in allies)
            {
                // An ally of the center's own type uses its GroupingDistanceYd; any other ally
                // uses the gap between its DistanceYd and the center's. For example, 12 and 5 give
                // 7.
                var dist = ally.Type == center.Type ? ally.GroupingDistanceYd : Math.Abs(ally.DistanceYd - center.DistanceYd);
                if (dist != lastDist)
                {
                    if (!Rng.ShuffleForEach(tempAllies, action))
                    {
                        success = false;
                        break;
                    }
                    tempAllies.Clear();
                    lastDist = dist;
                }
                tempAllies.Add(ally);
            }
            if (success)
            {
                success = Rng.ShuffleForEach(tempAllies, action);
            }
            DisposeTempAllyList(tempAllies);
            return success;
        }
        /// <summary>
        /// Collects the allies within radiusYd of center in NextByHp order, then offers groups of
        /// adjacent allies with exactly equal HealthPercent, each group shuffled.
        /// </summary>
        public bool MostInjuredHealForEach(double radiusYd, AllyTask center, Func<AllyTask, bool> action)
        {
            var success = true;
            var tempAllies = GetTempAllyList();
            var tempHpPercents = GetTempAllyHpList();
            for (var ally = FirstAllyHp; ally != null; ally = ally.NextByHp)
            {
                var dist = ally.Type == center.Type ? ally.GroupingDistanceYd : Math.Abs(ally.DistanceYd - center.DistanceYd);
                if (dist <= radiusYd)
                {
                    tempAllies.Add(ally);
                    // HP is recorded before any action runs, so heals applied by the action do not
                    // change how the later groups are formed.
                    tempHpPercents.Add(ally.HealthPercent());
                }
            }
            var finalAllies = GetTempAllyList();
            var lastHp = -1.0;
            for (var i = 0; i < tempAllies.Count; i++)
            {
                var ally = tempAllies[i];
                var hp = tempHpPercents[i];
                if (hp != lastHp)
                {
                    if (!Rng.ShuffleForEach(finalAllies, action))
                    {
                        success = false;
                        break;
                    }
                    finalAllies.Clear();
                    lastHp = hp;
                }
                finalAllies.Add(ally);
            }
            if (success)
            {
                success = Rng.ShuffleForEach(finalAllies, action);
            }
            DisposeTempAllyList(tempAllies);
            DisposeTempAllyList(finalAllies);
            DisposeTempAllyHpList(tempHpPercents);
            return success;
        }

        /// <summary>
        /// Uses the caller's order without sorting, shuffling runs of equal HP. The sequence is
        /// enumerated twice, once to record HP and once to offer allies, so it must yield the same
        /// allies in the same order both times.
        /// </summary>
        bool MostInjuredHealForEach(IEnumerable<AllyTask> allies, Func<AllyTask, bool> action)
        {
            var success = true;
            var tempHpPercents = GetTempAllyHpList();
            foreach (var ally in allies)
            {
                tempHpPercents.Add(ally.HealthPercent());
            }
            var finalAllies = GetTempAllyList();
            var lastHp = -1.0;
            {
                var i = 0;
                foreach (var ally in allies)
                {
                    var hp = tempHpPercents[i++];
                    if (hp != lastHp)
                    {
                        if (!Rng.ShuffleForEach(finalAllies, action))
                        {
                            success = false;
                            break;
                        }
                        finalAllies.Clear();
                        lastHp = hp;
                    }
                    finalAllies.Add(ally);
                }
            }
            if (success)
            {
                success = Rng.ShuffleForEach(finalAllies, action);
            }
            DisposeTempAllyList(finalAllies);
            DisposeTempAllyHpList(tempHpPercents);
            return success;
        }

        /// <summary>
        /// Offers injured allies first, then uninjured ones only when allowUninjured is true.
        /// Within each set, adjacent allies with the same DistanceYd are shuffled together. The
        /// distance here is the ally's own DistanceYd, not a distance from a center.
        /// </summary>
        public bool SmartHealForEach(IEnumerable<AllyTask> allies, bool allowUninjured, Func<AllyTask, bool> action)
        {
            var success = true;
            var lastDist = -1.0;
            var injAllies = GetTempAllyList();
            var uninjAllies = GetTempAllyList();
            foreach (var ally in allies)
            {
                // InjuredAllies is indexed by the ally's Id.
                if (InjuredAllies[ally.Id])
                {
                    injAllies.Add(ally);
                }
                else if (allowUninjured)
                {
                    uninjAllies.Add(ally);
                }
            }
            var tempAllies = GetTempAllyList();
            foreach (var ally in injAllies)
            {
                var dist = ally.DistanceYd;
                if (dist != lastDist)
                {
                    if (!Rng.ShuffleForEach(tempAllies, action))
                    {
                        success = false;
                        break;
                    }
                    tempAllies.Clear();
                    lastDist = dist;
                }
                tempAllies.Add(ally);
            }
            if (success)
            {
                success = Rng.ShuffleForEach(tempAllies, action);
            }
            // Uninjured allies are offered only if every injured group succeeded; lastDist is
            // reset so the first uninjured ally starts a fresh group.
            if (success && uninjAllies.Count > 0)
            {
                tempAllies.Clear();
                lastDist = -1;
                foreach (var ally in uninjAllies)
                {
                    var dist = ally.DistanceYd;
                    if (dist != lastDist)
                    {
                        if (!Rng.ShuffleForEach(tempAllies, action))
                        {
                            success = false;
                            break;
                        }
                        tempAllies.Clear();
                        lastDist = dist;
                    }
                    tempAllies.Add(ally);
                }
                if (success)
                {
                    success = Rng.ShuffleForEach(tempAllies, action);
                }
            }
            DisposeTempAllyList(injAllies);
            DisposeTempAllyList(uninjAllies);
            DisposeTempAllyList(tempAllies);
            return success;
        }

        /// <summary>
        /// Splits allies within radiusYd of center into those missing any listed buff or HoT, which
        /// go first, and fully covered allies, which come after. Fully covered allies are ordered
        /// by their soonest-expiring buff or HoT. A null mostInjured uses closest grouping, true
        /// uses HP grouping, and false uses smart grouping with uninjured allies allowed.
        /// </summary>
        public bool BuffThenSmartHealForEach(List<string> buffs, List<string> hots, double radiusYd, AllyTask center, bool? mostInjured, Func<AllyTask, bool> action)
        {
            var success = true;
            var injAllies = GetTempAllyList();
            var buffedAllies = GetTempAllyList();
            var tempBuffs = buffs?.Count ?? 0;
            var totalBuffs = tempBuffs + (hots?.Count ?? 0);
            // When mostInjured is true, the walk follows the HP chain so the partition keeps HP
            // order; otherwise it follows the linked ally order.
            for (var ally = mostInjured == true ? FirstAllyHp : FirstAlly; ally != null; ally = mostInjured == true ? ally.NextByHp : ally.NextAlly)
            {
                var dist = ally.Type == center.Type ? ally.GroupingDistanceYd : Math.Abs(ally.DistanceYd - center.DistanceYd);
                if (dist <= radiusYd)
                {
                    var buffCount = 0;
                    if (buffs != null)
                    {
                        foreach (var bname in buffs)
                        {
                            List<BuffEffect> buffs2;
                            if (_buffEffects.TryGetValue(bname, out buffs2))
                            {
                                // A buff name counts once if any effect registered under it is
                                // active on the ally, hence the break after the first hit.
                                foreach (var buff in buffs2)
                                {
                                    if (buff.GetAllyActiveBuff(ally) != null)
                                    {
                                        buffCount++;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (hots != null)
                    {
                        foreach (var hot in hots)
                        {
                            if (ally.HasHot(hot))
                            {
                                ++buffCount;
                            }
                        }
                    }
                    // An ally counts as covered only if every listed buff name and HoT is present.
                    // With no buffs and no HoTs the total is 0, so every ally in range counts as
                    // covered.
                    if (buffCount == totalBuffs)
                    {
                        buffedAllies.Add(ally);
                    }
                    else
                    {
                        injAllies.Add(ally);
                    }
                }
            }
            if (!mostInjured.HasValue)
            {
                success = ClosestHealForEach(injAllies, center, action);
            }
            else if (mostInjured.Value == true)
            {
                success = MostInjuredHealForEach(injAllies, action);
            }
            else
            {
                success = SmartHealForEach(injAllies, true, action);
            }
            if (success)
            {
                // CustomValue is written on the shared ally object and holds the shortest
                // remaining time across this call's buffs and HoTs; it stays double.MaxValue if
                // none can be found.
                foreach (var ally in buffedAllies)
                {
                    ally.CustomValue = double.MaxValue;
                    if (buffs != null)
                    {
                        foreach (var bname in buffs)
                        {
                            List<BuffEffect> buffs2;
                            if (_buffEffects.TryGetValue(bname, out buffs2))
                            {
                                foreach (var buff in buffs2)
                                {
                                    var aba = buff.GetAllyActiveBuff(ally);
                                    if (aba != null)
                                    {
                                        ally.CustomValue = Math.Min(ally.CustomValue, aba.GetTimeRemainingSec());
                                    }
                                }
                            }
                        }
                    }
                    if (hots != null)
                    {
                        foreach (var hname in hots)
                        {
                            // HoT timers come only from the current source task, or from the
                            // player when there is none, while coverage above was checked by HoT
                            // name alone.
                            var aba = ally.GetHot(CurrentSourceTask?.Id ?? Player.Id, hname);
                            if (aba != null)
                            {
                                ally.CustomValue = Math.Min(ally.CustomValue, aba.GetTimeRemainingSec());
                            }
                        }
                    }
                }
                // Ties in remaining time go to the lower HealthPercent when mostInjured is true,
                // and otherwise to the smaller distance from center.
                buffedAllies.Sort((a, b) =>
                {
                    var compare = a.CustomValue.CompareTo(b.CustomValue);
                    if (compare == 0)
                    {
                        if (mostInjured == true)
                        {
                            compare = a.HealthPercent().CompareTo(b.HealthPercent());
                        }
                        else
                        {
                            var adist = a.Type == center.Type ? a.GroupingDistanceYd : Math.Abs(a.DistanceYd - center.DistanceYd);
                            var bdist = b.Type == center.Type ? b.GroupingDistanceYd : Math.Abs(b.DistanceYd - center.DistanceYd);
                            compare = adist.CompareTo(bdist);
                        }
                    }
                    return compare;
                });
                // injAllies is reused as the group buffer. Allies with the same CustomValue are
                // handed together to the chosen strategy; for example, times 4, 4 and 7 give the
                // groups {4, 4} and {7}. The first ally flushes the empty buffer.
                injAllies.Clear();
                var lastValue = -1.0;
                foreach (var ally in buffedAllies)
                {
                    if (ally.CustomValue != lastValue)
                    {
                        if (!mostInjured.HasValue)
                        {
                            if (!ClosestHealForEach(injAllies, center, action))
                            {
                                success = false;
                                break;
                            }
                        }
                        else if (mostInjured.Value == true)
                        {
                            if (!MostInjuredHealForEach(injAllies, action))
                            {
                                success = false;
                                break;
                            }
                        }
                        else if (!SmartHealForEach(injAllies, true, action))
                        {
                            success = false;
                            break;
                        }
                        injAllies.Clear();
                        lastValue = ally.CustomValue;
                    }
                    injAllies.Add(ally);
                }
                if (success)
                {
                    if (!mostInjured.HasValue)
                    {
                        success = ClosestHealForEach(injAllies, center, action);
                    }
                    else if (mostInjured.Value == true)
                    {
                        success = MostInjuredHealForEach(injAllies, action);
                    }
                    else
                    {
                        success = SmartHealForEach(injAllies, true, action);
                    }
                }
            }
            DisposeTempAllyList(injAllies);
            DisposeTempAllyList(buffedAllies);
            return success;
        }
        internal NpcTask FirstNpc
        {
            get
            {
                return _firstNpc;
            }
        }
        internal AllyTask FirstAlly
        {
            get
            {
                return _firstAlly;
            }
        }

        /// <summary>
        /// The public check keys are set to 1 while the stored private keys and cached target and
        /// ally lists are zeroed or emptied, so the keys start out different and the caches start
        /// empty for the new run.
        /// </summary>
        void ResetTargeting()
        {
            RangeCheckKey = 1;
            AllyRangeCheckKey = 1;
            _rangeCheckKey = 0;
            _radiusCheckKey = 0;
            _availableCheckKey = 0;
            _allyRadiusCheckKey = 0;
            _targetsInRange = null;
            _availableTargets = null;
            _targetsInRadius = new Dictionary<int, List<NpcTask>>();
            _alliesInRadius = new Dictionary<int, List<AllyTask>>();
        }

        /// <summary>
        /// Returns 0 when a target is already set or a present NPC was just chosen, taking the
        /// first present NPC in array order. Otherwise it returns the milliseconds until the
        /// soonest NPC interval, or -1 when no NPC has one scheduled. For example, at 5000 with
        /// intervals at 8000 and 12000 it returns 3000.
        /// </summary>
        public int ChooseTarget()
        {
            if (CurrentNpcTask != null)
            {
                return 0;
            }
            var nextTarget = int.MaxValue;
            for (var i = 0; i < _npcTasks.Length; i++)
            {
                var npc = _npcTasks[i];
                if (npc.IsPresent)
                {
                    SetTarget(npc);
                    return 0;
                }
                else if (npc.NextIntervalMs != -1)
                {
                    nextTarget = Math.Min(nextTarget, npc.NextIntervalMs);
                }
            }
            if (nextTarget == int.MaxValue)
            {
                return -1;
            }
            return nextTarget - CurrentTimeMs;
        }

        /// <summary>
        /// AllyRangeCheckKey is bumped only when the ally actually changes, so setting the same
        /// ally again leaves the key alone.
        /// </summary>
        public void SetAlly(AllyTask ally)
        {
            if (ally == CurrentAllyTask)
            {
                return;
            }
            CurrentAllyTask = ally;
            ++AllyRangeCheckKey;
        }
        public void ClearAlly()
        {
            if (CurrentAllyTask == null)
            {
                return;
            }
            CurrentAllyTask = null;
            ++AllyRangeCheckKey;
        }
        /// <summary>
        /// RangeCheckKey is bumped on every real change. Change-target procs fire only when moving
        /// from one NPC to another; the first target after a ClearTarget does not fire them,
        /// because ClearTarget leaves CurrentNpcTask null and that null becomes the previous
        /// target.
        /// </summary>
        public void SetTarget(NpcTask npc)
        {
            if (npc == CurrentNpcTask)
            {
                return;
            }
            _previousNpcTask = CurrentNpcTask;
            CurrentNpcTask = npc;
            ++RangeCheckKey;
            if (CurrentNpcTask != null && _previousNpcTask != null && CurrentNpcTask != _previousNpcTask && _changeTargetProcs != null)
            {
                for (var i = 0; i < _changeTargetProcs.Length; i++)
                {
                    _changeTargetProcs[i].TryEffects();
                }
            }
        }
        /// <summary>
        /// Only RangeCheckKey is bumped. _previousNpcTask is left as it was, and no procs fire.
        /// </summary>
        public void ClearTarget()
        {
            if (CurrentNpcTask == null)
            {
                return;
            }
            CurrentNpcTask = null;
            ++RangeCheckKey;
        }
    }
}
