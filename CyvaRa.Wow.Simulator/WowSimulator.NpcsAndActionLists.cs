/*
 * Builds the simulator's NPC, ally identifier and action-list tasks from the boss and class
 * definitions, then puts per-iteration state back to its starting values before each run.
 * InitializeNpcs creates NPC tasks in kill-priority order, adds one task per spawn effect, and
 * links NPCs that share a pack. InitializeActionLists creates tasks for auto action lists and one
 * template per pet. OnReset clears logging, casting, trigger and result state and rebuilds
 * gear-dependent caches when gear keys change. It then resets NPC tasks before action lists, and
 * schedules allies relative to the earliest action-list start that ResetActionListTasks returns.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;

namespace CyvaRa.Wow.Simulator
{
    internal partial class WowSimulator : SimulatorBase
    {
        /// <summary>
        /// Fills NpcTasks, keyed by NPC name, and _npcTasks, a flat array of every NPC task it
        /// creates. Throws ChillFormatException on duplicate names, unknown kill-priority entries,
        /// out-of-range health modifiers, or an item-level-dependent execute range when dynamic
        /// item level is on.
        /// </summary>
        private void InitializeNpcs(BossJson json, ClassJson classJson, List<SpellAction> uniqueSpells,
            WowSimulatorParameters parameters)
        {
            var tasks = new List<NpcTask>();
            NpcTasks = new Dictionary<string, List<NpcTask>>();

            // Zero means the class sets no execute range. A class-level range later applies to
            // every NPC and takes priority over each NPC's own ExecuteRange.
            var executeRange = 0d;
            if (classJson.ExecuteRange != null)
            {
                // The formula is evaluated only once, here, so a value that depends on item level
                // could not follow later item-level changes. Such a formula is rejected when item
                // level may change.
                if (AllowItemLevelChanges && classJson.ExecuteRange.ContainsItemLevelVariable())
                {
                    throw new ChillFormatException(
                        "Dynamic ilvl is on, but the class definition has a non-dynamic property dependent on ItemScaleCoefficient.");
                }

                executeRange = Parser
                    .ParseDoubleFormulaNoCache(null, nameof(classJson.ExecuteRange), classJson.ExecuteRange)
                    .Invoke(this);
            }

            // Stays null when the boss defines no modifiers. When it is built, this one dictionary
            // instance is shared by every NPC that has no modifiers of its own.
            Dictionary<double, double> healthModifiers = null;
            if (json.HealthModifiers != null && json.HealthModifiers.Count > 0)
            {
                healthModifiers = new Dictionary<double, double>();

                foreach (var kvp in json.HealthModifiers)
                {
                    var doubleKey = 0d;
                    // Both key and value are parsed with the invariant culture and must lie
                    // strictly between 0 and 1. For example "0.35" -> "0.5" is accepted, while
                    // "1", "0" or "35" throws.
                    if (!double.TryParse(kvp.Key, NumberStyles.Number, CultureInfo.InvariantCulture, out doubleKey) ||
                        doubleKey <= 0 || doubleKey >= 1)
                    {
                        throw new ChillFormatException("NPC Health Modifier keys and values must be between 0 and 1 (exclusive).");
                    }

                    var doubleValue = 0d;
                    if (!double.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture,
                            out doubleValue) || doubleValue <= 0 || doubleValue >= 1)
                    {
                        throw new ChillFormatException("NPC Health Modifier keys and values must be between 0 and 1 (exclusive).");
                    }

                    // Keys that parse to the same number, such as "0.5" and "0.50", collapse into
                    // one entry, and the later value wins.
                    healthModifiers[doubleKey] = doubleValue;
                }
            }

            // Kill-priority order decides creation order, unit ids, and which NPC becomes
            // PreFightNpcTask. NPCs not listed here get no task from this loop.
            foreach (var name in json.KillPriority)
            {
                // NpcTasks is filled in this same loop, and every name adds at least one task, so
                // a repeated name is caught on its second occurrence.
                if (NpcTasks.ContainsKey(name))
                {
                    throw new ChillFormatException(
                        "Two NPCs cannot have the same name.  Try numbering them or adding a Count if multiple instances of the same npc spawn.");
                }

                var npcJson = json.Npcs.FirstOrDefault(x => x.Name == name);
                if (npcJson == null)
                {
                    throw new ChillFormatException("Kill priority references an undefined npc: " + name);
                }

                BossPackJson packJson = null;
                if (json.Packs != null)
                {
                    // The first pack whose Npcs set contains this name is used.
                    packJson = json.Packs.FirstOrDefault(x => x.Npcs.Contains(name));
                }

                // An NPC with Count above 1 that is in no pack gets its own pack with a unique
                // Guid name. This lets its copies be linked to each other as pack mates at the end
                // of the method. Its start distance comes from the NPC's first interval.
                if (packJson == null && npcJson.Count > 1)
                {
                    packJson = new BossPackJson
                    {
                        Name = Guid.NewGuid().ToString(), Npcs = new HashSet<string> {npcJson.Name},
                        StartDistanceYd = npcJson.Intervals.First().StartDistanceYd,
                        GroupingDistanceYd = npcJson.GroupingDistanceYd
                    };
                }

                // Per-NPC modifiers replace the boss-wide set entirely; the two are not merged.
                var tempHealthModifiers = healthModifiers;
                if (npcJson.HealthModifiers != null && npcJson.HealthModifiers.Count > 0)
                {
                    tempHealthModifiers = new Dictionary<double, double>();

                    foreach (var kvp in npcJson.HealthModifiers)
                    {
                        var doubleKey = 0d;
                        if (!double.TryParse(kvp.Key, NumberStyles.Number, CultureInfo.InvariantCulture,
                                out doubleKey) || doubleKey <= 0 || doubleKey >= 1)
                        {
                            throw new ChillFormatException(
                                $"NPC Health Modifier keys and values must be between 0 and 1 (exclusive): {npcJson.Name}");
                        }

                        var doubleValue = 0d;
                        if (!double.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture,
                                out doubleValue) || doubleValue <= 0 || doubleValue >= 1)
                        {
                            throw new ChillFormatException(
                                $"NPC Health Modifier keys and values must be between 0 and 1 (exclusive): {npcJson.Name}");
                        }

                        tempHealthModifiers[doubleKey] = doubleValue;
                    }
                }

                // The NPC's own ExecuteRange is used only when the class gave zero.
                var tempExecuteRange = executeRange;
                if (tempExecuteRange == 0)
                {
                    tempExecuteRange = npcJson.ExecuteRange;
                }

                // A Count of zero or less still creates one instance. With Teeming active, the
                // count rises to TeemingCount if that is larger. For example, Count 3 with
                // TeemingCount 5 gives 5 instances, and Count 3 with TeemingCount 2 stays at 3.
                var npcCount = Math.Max(npcJson.Count, 1);
                if (npcJson.TeemingCount > 0 && parameters.HasMythicPlusAffix(MythicPlusAffixes.Teeming))
                {
                    npcCount = Math.Max(npcCount, npcJson.TeemingCount);
                }
                
                for (var i = 0; i < npcCount; i++)
                {
                    var unitId = CreateNpcIdentifier(npcJson);
                    var npcTask = new NpcTask(this, unitId, json, npcJson, packJson, parameters);
                    tasks.Add(npcTask);

                    // Only the first instance, in kill-priority order, that is a pre-cast target
                    // or the main boss is kept; later matches are ignored.
                    if (PreFightNpcTask == null)
                    {
                        if (npcJson.IsPreCastTarget || npcJson.IsMainBoss)
                        {
                            PreFightNpcTask = npcTask;
                        }
                    }

                    NpcTasks.GetOrAdd(name).Add(npcTask);
                    // Every instance of this NPC gets the same dictionary reference, not a copy.
                    npcTask.HealthModifiers = tempHealthModifiers;
                    // A zero or negative range leaves ExecuteRangePercent as the NpcTask already
                    // has it.
                    if (tempExecuteRange > 0)
                    {
                        npcTask.ExecuteRangePercent = tempExecuteRange;
                    }
                }
            }

            // Each SpawnNpcEffect gets its own on-demand NPC task with no pack. The task is stored
            // on the effect, and the name is not checked against kill-priority names, so the task
            // can join an existing NpcTasks list.
            foreach (var spell in uniqueSpells)
            {
                if (spell.Effects != null)
                {
                    foreach (var spawnEffect in spell.Effects.OfType<SpawnNpcEffect>())
                    {
                        var npcJson = new BossNpcJson()
                        {
                            Name = spawnEffect.NpcName, Title = spawnEffect.NpcTitle, Icon = spawnEffect.NpcIcon,
                            School = spawnEffect.NpcSchool, OnDemand = true
                        };
                        var otherUnitId = CreateNpcIdentifier(npcJson);
                        spawnEffect.Npc = new NpcTask(this, otherUnitId, json, npcJson, null, parameters);
                        tasks.Add(spawnEffect.Npc);

                        NpcTasks.GetOrAdd(spawnEffect.NpcName).Add(spawnEffect.Npc);
                    }
                }
            }

            // Pack links below are computed over this array, so both kill-priority and spawned
            // tasks are included, though only packed tasks take part.
            _npcTasks = tasks.ToArray();

            // Each packed task receives every other task with the same pack name. For example, an
            // unpacked NPC with Count 3 gives each of its three tasks the other two.
            foreach (var task in _npcTasks.Where(x => x.PackJson != null))
            {
                task.SetPackNpcs(_npcTasks.Where(x => x != task && x.PackJson != null &&
                                                      x.PackJson.Name == task.PackJson.Name));
            }
        }

        /// <summary>
        /// Registers a new unit in Units and returns its id. Only the first unit created for a
        /// given NpcId is recorded in NpcToFirstUnitId and gets a UnitTracker entry; later
        /// instances of the same NpcId get neither.
        /// </summary>
        private int CreateNpcIdentifier(BossNpcJson npcJson)
        {
            var unitId = GetNextUnitId();
            var identifier = new UnitIdentifier()
            {
                Id = unitId,
                Guid = new WowGuid() {Type = WowGuidTypes.Npc, NpcId = npcJson.Id, UniqueId = $"Npc-{unitId}"},
                Identifier = npcJson.Title,
                Icon = npcJson.Icon,
                School = (int) npcJson.School
            };

            Units[identifier.Id] = identifier;
            if (!NpcToFirstUnitId.ContainsKey(npcJson.Id))
            {
                NpcToFirstUnitId[npcJson.Id] = identifier.Id;
                UnitTracker[identifier.Id] = new UnitInfo();
            }

            return identifier.Id;
        }

        /// <summary>
        /// Ally names are numbered from 1, so ally "Healer" at index 0 becomes "Healer1".
        /// Identifier also appends the realm with spaces removed. Tank maps to WarriorProtection,
        /// Melee to WarriorArms, and every other type to MageFrost.
        /// </summary>
        private int CreateAllyIdentifier(BossAllyJson allyJson, int index)
        {
            var unitId = GetNextUnitId();
            var identifier = new UnitIdentifier()
            {
                Id = unitId,
                Guid = new WowGuid() {Type = WowGuidTypes.Player, UniqueId = $"Player-{unitId}"},
                Region = Character.Region,
                Realm = Character.Realm,
                PlayerName = $"{allyJson.Name}{index + 1}",
                SubSpec = allyJson.Type == AllyTypes.Tank
                    ? SubSpecs.WarriorProtection
                    : allyJson.Type == AllyTypes.Melee
                        ? SubSpecs.WarriorArms
                        : SubSpecs.MageFrost,
                Identifier = $"{allyJson.Name}{index + 1}-{Character.Realm.Replace(" ", "")}"
            };

            Units[identifier.Id] = identifier;
            return identifier.Id;
        }

        /// <summary>
        /// Only Auto lists become running tasks here. Pets get one template task per pet name, and
        /// that template also becomes the first entry of the pet's pool.
        /// </summary>
        private void InitializeActionLists(WowSimulatorParameters parameters, List<SpellAction> spells)
        {
            _actionListTasks = new List<ActionListTask>();
            _petActionListTaskTemplates = new Dictionary<string, ActionListTask>();
            _petActionListTaskPools = new Dictionary<string, List<ActionListTask>>();

            // Iterates over a copy of the list. OnDemand lists get no task, and any other list
            // type throws NotImplementedException.
            foreach (var actionList in _mainRotation.ActionLists.ToList())
            {
                switch (actionList.Type)
                {
                    case RotationActionListTypes.Auto:
                        // The main list is identified by reference equality with _mainActionList.
                        var isMain = actionList == _mainActionList;
                        _actionListTasks.Add(new ActionListTask(this, isMain, actionList, _mainRotation, _boss,
                            parameters));
                        break;
                    case RotationActionListTypes.OnDemand:
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            foreach (var spell in spells)
            {
                foreach (var effect in spell.Effects)
                {
                    if (effect is SummonPetEffect pl)
                    {
                        // The first SummonPetEffect seen for a pet name decides the PetActionList
                        // its template uses; later effects with the same name are skipped.
                        if (!_petActionListTaskTemplates.ContainsKey(pl.PetName))
                        {
                            var petActionListTaskTemplate =
                                _petActionListTaskTemplates[pl.PetName] = new ActionListTask(this, false,
                                    pl.Json.PetActionList, _mainRotation, _boss, parameters);
                            _petActionListTaskPools.GetOrAdd(pl.PetName).Add(petActionListTaskTemplate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs before every iteration. Proc lists are sorted only on the first reset; everything
        /// else below is reset each time.
        /// </summary>
        protected override void OnReset()
        {
            base.OnReset();

            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_allyDamageTakenProcs);
                Proc.SortProcs(_allyBeforeDamageTakenProcs);
                Proc.SortProcs(_allyBeforeDeathProcs);
                Proc.SortProcs(_changeTargetProcs);
                Proc.SortProcs(_moveStartProcs);
                Proc.SortProcs(_moveStopProcs);
            }

            Log = new List<BaseEvent>();
            LogInfo = new Dictionary<int, string>();
            TaskCount = 0;

            FormulaEffect = null;

            Gcd.Reset();
            LastGcdSpellName = null;
            LastSpellName = null;
            LastLastGcdSpellName = null;
            LastLastSpellName = null;
            ThirdLastGcdSpellName = null;
            ThirdLastSpellName = null;

            IsInCast = false;
            IsInChannel = false;
            IsOutOfCombat = true;

            CurrentCastingSpellName = null;
            CurrentCastingTarget = null;
            CurrentCastingAlly = null;

            CurrentChannelingSpellName = null;
            CurrentChannelingTarget = null;
            CurrentChannelingAlly = null;

            ChainCountValue = 0;
            _buffKey = 0;
            _snapshotBuffKey = 0;
            SnapshotCutoffMs = 0;
            SnapshotCastMs = 0;
            SnapshotRealMs = 0;
            UseSnapshots = false;
            InUnpredictableEvent = false;

            // The buff recalculation counter restarts at 1, not 0.
            BuffRecalcCounter = 1;

            _suspendedRepeaters.Clear();
            _suspendedPets.Clear();

            Repeaters.Clear();

            Switches.Clear();

            TriggerLabelStack.Clear();
            TriggerStackCount = 0;
            InDuplicate = false;
            TriggerEffect = null;
            TriggerSpellAction = null;
            TriggerSpellIsDirectCast = false;
            TriggerTypeValue = ProcTriggerTypes.None;
            TriggerBaseDamageValue = 0;
            TriggerEffHealValue = 0;
            TriggerDamageValue = 0;
            TriggerHealValue = 0;
            TriggerIsAvoidableValue = false;
            TriggerIsMeleeValue = false;
            TriggerIsPhysicalValue = false;
            TriggerPowerValue = 0;
            TriggerSpellValue = null;

            _petGenerationCounters.Clear();
            Damage = 0;
            Healing = 0;
            Nps = 0;
            Deaths = 0;
            TankRawHit = 0;
            TankRawHitCount = 0;
            Tmi = 0;
            // One bin per started TMI_BIN_SIZE_MS of the fight, using integer division. For
            // example, with a 10000 ms fight and 3000 ms bins: (9999 / 3000) + 1 = 4 bins. With
            // 9000 ms: (8999 / 3000) + 1 = 3 bins.
            _tmiBins = new double[((DurationMs - 1) / TMI_BIN_SIZE_MS) + 1];
            TankHealingReceived = 0;
            TankDirectHealingReceived = 0;
            TankDirectOverhealReceived = 0;
            TankHealerCasts = 0;
            TankDirectHeals = 0;
            AllyDeaths = 0;
            BloodlustEarly = false;
            BloodlustLate = false;

            // Gear and player stats carry over from the previous iteration's Data; every other
            // field starts fresh.
            var gearStats = Data?.GearStats;
            var playerStats = Data?.PlayerStats;
            Data = new SimulationData
            {
                GearStats = gearStats, PlayerStats = playerStats, FightLength = DurationMs, Iterations = 1,
                PlayerId = Player.Id
            };

            SpellUseCounts.Clear();
            SpellExecuteTime.Clear();
            ResetLearners();
            ResetTargeting();
            SavedValueEffects.Clear();
            IgnoreDamageEffects.Clear();
            MissilesInFlight.Clear();
            _moveTask.Reset();

            Player.Reset();

            // The key lists "slot=budget" for each special, non-artifact gear slot, ordered by
            // slot, so any change in those budgets between iterations changes the key.
            var prevGearItemLevelKey = _gearItemLevelKey;
            _gearItemLevelKey = null;
            if (AllowItemLevelChanges)
            {
                var itemLevels = new Dictionary<Slots, double>();
                foreach (var slot in GearConstants.SlotsOrdered)
                {
                    var gear = Player.Gear(slot);
                    if (gear.Quality != ItemQualities.Artifact && gear.IsSpecial())
                    {
                        itemLevels[slot] = Player.ItemBudget(slot);
                    }
                }

                _gearItemLevelKey = string.Join(",", itemLevels.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value));
            }

            var prevGearOverrideKey = _gearOverrideKey;
            _gearOverrideKey = null;
            if (GearStatOverrides != null)
            {
                Player.OverrideGearStats(GearStatOverrides, ItemLevelOverride, WeightedItemLevelOverride);
                _gearOverrideKey =
                    string.Join(",", GearStatOverrides.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value));
            }

            // Cached bool, int and double functions are rebuilt only when the item-level key or
            // the override key differs from the previous iteration.
            if (prevGearOverrideKey != _gearOverrideKey || prevGearItemLevelKey != _gearItemLevelKey)
            {
                UpdateFunctionCache(_boolFuncs);
                UpdateFunctionCache(_intFuncs);
                UpdateFunctionCache(_doubleFuncs);
            }

            // Gear stats are recomputed when missing or when the override key changed, but not
            // when only the item-level key changed. Stamina is added for non-tank specs on top of
            // the spec's weight stats.
            if (Data.GearStats == null || Data.GearStats.Count == 0 || prevGearOverrideKey != _gearOverrideKey)
            {
                Data.GearStats = new Dictionary<WowStats, double>();
                foreach (var key in StatConstants.WeightStatsBySpec(Player.SubSpec()))
                {
                    Data.GearStats[key] = Player.GetGear(key);
                }

                if (!Player.SubSpec().IsTank())
                {
                    Data.GearStats[WowStats.Stamina] = Player.GetGear(WowStats.Stamina);
                }
            }

            foreach (var spellAction in SpellActions.Values)
            {
                spellAction.Reset();
            }

            foreach (var proc in _procs)
            {
                proc.Reset();
            }

            foreach (var tracker in UnitTracker.Values)
            {
                tracker.StartMs = null;
                tracker.Count = 0;
            }

            CurrentNpcTask = null;
            _previousNpcTask = null;
            BossNpcTask = null;
            ResetNpcsTasks();

            CurrentAllyTask = null;
            ExecuteDebuff.Reset();

            PetTasks.Clear();
            PetsByName.Clear();

            CurrentSourceTask = null;

            // ActionListTask needs to use NpcTasks, so it must be reset after
            var startMs = ResetActionListTasks();
            // Allies are scheduled relative to the earliest action-list start, so they must be
            // reset after ResetActionListTasks.
            ResetAllyTasks(startMs);
            ResetTankStuff();
            ResetAiHealers();

            ResetKillas();
            ScheduleMovementProcs();


            if (IsLoggingEnabled)
            {
                if (Character.SubSpec.IsTank())
                {
                    LogInfoEvent("stat", $"{Player.WeightedAverageItemLevel()} weighed avg ilvl");
                    LogInfoEvent("stat", $"{Player.ExpectedStaminaBudget()} weighted ilvl stam budget");
                    LogInfoEvent("stat", $"{Player.ExpectedMaxHealth()} expected max health");
                }
            }
        }

        /// <summary>
        /// Resets every action-list task and pet pool task, schedules lists that have no start
        /// condition, and runs persistent spells and the pre-potion. Returns the earliest start
        /// time, which is never above 0.
        /// </summary>
        private int ResetActionListTasks()
        {
            foreach (var actionListTask in _actionListTasks)
            {
                actionListTask.Reset();
            }

            foreach (var pool in _petActionListTaskPools.Values)
            {
                foreach (var actionListTask in pool)
                {
                    actionListTask.Reset();
                }
            }

            // startMs starts at 0 and only takes the minimum. Lists starting at 2000 ms leave it
            // at 0, while one starting at -1500 makes it -1500.
            var startMs = 0;
            WaitingActionListTasks = new HashSet<ActionListTask>();
            foreach (var actionListTask in _actionListTasks)
            {
                if (actionListTask.IsMain)
                {
                    MainActionListTask = actionListTask;
                }

                // A StartConditionFunc of -1 means no start condition, so the list is scheduled at
                // its start time. Lists with a condition wait in WaitingActionListTasks.
                if (actionListTask.StartConditionFunc == -1)
                {
                    var actionListStartMs = actionListTask.StartTimeMs(this);
                    startMs = System.Math.Min(startMs, actionListStartMs);
                    ScheduleTask(actionListTask, actionListStartMs);
                }
                else
                {
                    WaitingActionListTasks.Add(actionListTask);
                }
            }

            if (_persistentSpells.Length > 0)
            {
                // Persistent spells run with the clock 1000 ms before the earliest start, so they
                // are in place before any action list begins.
                CurrentTimeMs = startMs - 1000;
                for (var spellActionIndex = 0; spellActionIndex < _persistentSpells.Length; spellActionIndex++)
                {
                    var spellAction = _persistentSpells[spellActionIndex];
                    if (spellAction.CanExecute(null))
                    {
                        spellAction.Execute();
                    }
                }
            }

            // Player stats are captured once, after persistent spells have applied, and kept
            // across iterations through the Data carry-over in OnReset.
            if (Data.PlayerStats == null || Data.PlayerStats.Count == 0)
            {
                Data.PlayerStats = DebugAction.GetStats(this);
            }

            // The pre-potion needs both a UsePotion alias and a spell under that aliased name. Its
            // task is created once, targets PreFightNpcTask, and is always scheduled at -1000 ms
            // regardless of startMs.
            if (_usePrePotion && SpellAliases.TryGetValue("UsePotion", out var potionName) &&
                SpellActions.TryGetValue(potionName, out var potionSpell))
            {
                if (_prePotionTask == null)
                {
                    _prePotionTask = new ScheduleSpellTask(this, potionSpell) {Source = null, Target = PreFightNpcTask};
                }

                ScheduleTask(_prePotionTask, -1000);
            }

            return startMs;
        }

        /// <summary>
        /// Empties the ally list, clears the iteration pools, resets allies, rebuilds the
        /// HP-ordered list, and schedules every ally.
        /// </summary>
        private void ResetAllyTasks(int startMs)
        {
            // Walks the linked list and unlinks each node in both directions, so no stale NextAlly
            // or PreviousAlly survives into the next iteration.
            while (_firstAlly != null)
            {
                _firstAlly.InAllyList = false;
                var nextAlly = _firstAlly.NextAlly;
                _firstAlly.NextAlly = null;
                if (nextAlly != null)
                {
                    nextAlly.PreviousAlly = null;
                }

                _firstAlly = nextAlly;
            }

            _lastAlly = null;

            // The shuffle sets the starting order of the HP list built below, so ties in HP order
            // start randomly each iteration.
            Rng.Shuffle(AlliesRandom);

            foreach (var iteratePool in _allyIteratePool)
            {
                iteratePool.Clear();
            }

            foreach (var iterateHp in _allyIterateHpPool)
            {
                iterateHp.Clear();
            }

            foreach (var allyTask in _allyTasks)
            {
                allyTask.Reset();
            }

            FirstAllyHp = null;
            LastAllyHp = null;
            AllyTask previous = null;
            // Builds a doubly linked list in shuffled order, with FirstAllyHp at the head and
            // LastAllyHp at the tail.
            foreach (var task in AlliesRandom)
            {
                task.PreviousByHp = previous;
                task.NextByHp = null;

                if (previous == null)
                {
                    FirstAllyHp = task;
                }
                else
                {
                    previous.NextByHp = task;
                }

                previous = task;
                LastAllyHp = task;
            }

            // isRanged is true when the healer position is Melee; it then selects
            // MeleeHealerDistanceYd.
            var isRanged = _healerPosition == SimHealerPositions.Melee;
            foreach (var allyTask in _allyTasks)
            {
                var d = isRanged ? allyTask.Json.MeleeHealerDistanceYd : allyTask.Json.RangedHealerDistanceYd;
                // Fallbacks when no healer distance is set depend on isRanged. Melee allies get
                // GroupingDistanceYd if it is true, otherwise 25. Tank and OffTank get 10 or 35,
                // and Self gets 0. Other types get 25 if it is true, otherwise GroupingDistanceYd.
                if (d == 0)
                {
                    d = allyTask.Json.GroupingDistanceYd;
                    if (allyTask.Json.Type == AllyTypes.Melee)
                    {
                        d = isRanged ? allyTask.Json.GroupingDistanceYd : 25;
                    }
                    else if (allyTask.Json.Type == AllyTypes.Tank || allyTask.Json.Type == AllyTypes.OffTank)
                    {
                        d = isRanged ? 10 : 35;
                    }
                    else if (allyTask.Json.Type == AllyTypes.Self)
                    {
                        d = 0;
                    }
                    else if (isRanged)
                    {
                        d = 25;
                    }
                }

                allyTask.SetDistance(d);
                // Each ally starts one TMI bin before the earliest action-list start.
                ScheduleTask(allyTask, startMs - TMI_BIN_SIZE_MS);
                // Keeps the nearest ally of each type. On equal distances the earlier ally in
                // _allyTasks stays.
                if (!ClosestAlly.TryGetValue(allyTask.Type, out var closestAlly) || closestAlly.DistanceYd > allyTask.DistanceYd)
                {
                    ClosestAlly[allyTask.Type] = allyTask;
                }
            }

            // Expects a Self ally to be present in ClosestAlly.
            CurrentAllyTask = ClosestAlly[AllyTypes.Self];
            // The injured flags array is reused, and only its values are cleared.
            if (InjuredAllies != null)
            {
                for (var i = 0; i < InjuredAllies.Length; i++)
                {
                    InjuredAllies[i] = false;
                }
            }
        }
    }
}
