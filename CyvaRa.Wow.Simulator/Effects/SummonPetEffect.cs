/*
 * Summons one or more pet instances for a spell effect, reusing pooled PetInstanceTask objects and
 * their unit identifiers across summons and simulation runs. OnInitialize reserves a block of unit
 * ids and builds the base identifier. Summon takes an instance from the pool or creates one,
 * registers it with the simulator, schedules its expiry and fires summon procs. Dismiss fires
 * dismiss procs, strips buffs and timers, records uptime and pools the instance.
 * Concurrent-instance counts live in a UnitTracker entry shared by every effect summoning the same
 * pet name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class SummonPetEffect : SpellEffectBase
    {
        public string PetName;
        public string PetTitle;
        /// <summary>
        /// Formula handles from the parser, evaluated on each summon with ExecuteIntFormula; they
        /// are not the duration or count values themselves.
        /// </summary>
        int _funcDurationMs;
        int _funcCount;
        /// <summary>
        /// Identifier of the first instance ever created; each later new instance gets a clone of
        /// it with an id from _unitIdCounter.
        /// </summary>
        UnitIdentifier _baseIdentifier;
        Proc[] _summonProcs;
        Proc[] _petSummonProcs;
        Proc[] _dismissProcs;
        Proc[] _petDismissProcs;
        /// <summary>
        /// Each created instance is either here or in _instancePool, which is why Summon hands out
        /// the base identifier only once.
        /// </summary>
        readonly HashSet<PetInstanceTask> _instances = new HashSet<PetInstanceTask>();
        Queue<PetInstanceTask> _instancePool = new Queue<PetInstanceTask>();
        bool _init;
        FightReportRow _row;
        FightReportRow _uptimeRow;

        public SummonPetEffect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {            
            PetName = Json.PetName;
            PetTitle = Json.PetTitle;
            _funcCount = _sim.Parser.ParseIntFormula(Spell?.Json.Name, nameof(EffectJson.SummonCount), Json.SummonCount);
            _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(EffectJson.DurationSec), Json.DurationSec);

            // Reserves MAX_CONCURRENT (101) consecutive ids: the first goes to the base identifier
            // and the next 100 go to clones, e.g. with id 500 the clones take 501 to 600.
            int id = _sim.GetNextUnitIdRange(MAX_CONCURRENT);
            _unitIdCounter = id + 1;

            _baseIdentifier = new UnitIdentifier()
            {
                Id = id,
                Guid = new WowGuid()
                {
                    Type = WowGuidTypes.Pet,
                    UniqueId = $"Pet-{id}"
                },
                Identifier = Json.PetTitle,                
                MasterId = _sim.Player.Id,
                SummonSpellId = Identifier.Id,
            };
            _sim.Units[_baseIdentifier.Id] = _baseIdentifier;

            // Only the first effect registered for a pet name creates the tracker entry, so every
            // effect summoning that name shares one concurrency count and one uptime window.
            if (!_sim.PetToFirstUnitId.ContainsKey(Json.PetName))
            {
                _sim.PetToFirstUnitId[Json.PetName] = id;
                _sim.UnitTracker[id] = new WowSimulator.UnitInfo();
            }

            // Without PetHasPower the four power formula fields keep their default of 0.
            if (Json.PetHasPower)
            {
                FuncPowerMin = _sim.Parser.ParseDoubleFormula(null, nameof(EffectJson.PetPowerMin), Json.PetPowerMin);
                FuncPowerStart = _sim.Parser.ParseDoubleFormula(null, nameof(EffectJson.PetPowerStart), Json.PetPowerStart);
                FuncPowerMax = _sim.Parser.ParseDoubleFormula(null, nameof(EffectJson.PetPowerMax), Json.PetPowerMax);
                FuncPowerRegen = _sim.Parser.ParseDoubleFormula(null, nameof(EffectJson.PetPowerRegenPerSec), Json.PetPowerRegenPerSec);
            }

            TargetingMode = Json.PetTargetingMode;
            TargetingExcludePlayer = Json.ExclusiveWithPlayer;
            TargetingExcludePets = Json.ExclusiveWithPets;

            if (Json.PetTargetPriority?.Count > 0)
            {
                TargetPriority = ActionListTask.InitializeTargetPriority(_sim, Json.PetTargetPriority);
            }
        }

        /// <summary>
        /// PetSummoned and PetDismissed procs later run with no source task, while Summoned and
        /// Dismissed procs run with the instance as source; any other trigger type throws.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.PetSummoned:
                    AddProc(proc, ref _petSummonProcs);
                    break;

                case ProcTriggerTypes.Summoned:
                    AddProc(proc, ref _summonProcs);
                    break;

                case ProcTriggerTypes.PetDismissed:
                    AddProc(proc, ref _petDismissProcs);
                    break;

                case ProcTriggerTypes.Dismissed:
                    AddProc(proc, ref _dismissProcs);
                    break;

                default: throw new ChillFormatException("The specified proc trigger type is not implemented for summon pet effects: " + type);
            }
        }

        protected override void OnReset()
        {
            // Live instances from the previous run are reset and pooled, so a new run reuses their
            // identifiers instead of consuming more ids.
            foreach (var i in _instances)
            {
                i.Reset();
                _instancePool.Enqueue(i);
            }

            _instances.Clear();

            // Report rows are fetched again lazily, so each run writes to rows from its current
            // report data.
            _row = null;
            _uptimeRow = null;

            // Procs are sorted once, at the first reset, so they must be added before then for the
            // sort to cover them.
            if (!_init)
            {
                _init = true;

                Proc.SortProcs(_dismissProcs);
                Proc.SortProcs(_summonProcs);
                Proc.SortProcs(_petDismissProcs);
                Proc.SortProcs(_petSummonProcs);
            }
        }

        protected override void OnExecute()
        {
            Summon();
        }

        public void Summon()
        {
            int durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
            int count = _sim.ExecuteIntFormula(_funcCount);

            // A count formula that evaluates to 0 still summons one pet.
            if (count == 0) count = 1;

            // One generation number is shared by all instances from this cast.
            int generation = _sim.GetNextPetGeneration(PetName);

            for (int i = 0; i < count; ++i)
            {
                PetInstanceTask instance;

                if (_instancePool.Count == 0)
                {
                    UnitIdentifier identifier;

                    // Both collections are empty only before any instance exists, so the base
                    // identifier is used exactly once; later new instances get a clone with the
                    // next reserved id.
                    if (_instances.Count == 0)
                    {
                        identifier = _baseIdentifier;
                    }
                    else
                    {
                        identifier = _baseIdentifier.Clone();
                        identifier.Id = _unitIdCounter++;
                        identifier.Guid.UniqueId = $"Pet-{identifier.Id}";
                        _sim.Units[identifier.Id] = identifier;
                    }

                    instance = new PetInstanceTask(_sim, identifier, this);
                }
                else
                {
                    instance = _instancePool.Dequeue();
                }

                instance.Initialize(generation);

                _instances.Add(instance);

                // The instance is added before the check, so the 101st simultaneous instance
                // throws; together with the base id, this is why MAX_CONCURRENT is MAX_INSTANCES +
                // 1.
                if (_instances.Count > MAX_INSTANCES)
                {
                    throw new ChillFormatException($"More than {MAX_INSTANCES} " + Name + " were summoned simultaneously. This almost always indicates an infinite loop in the simulator logic somewhere.");
                }

                _sim.PetTasks.Add(instance);
                _sim.PetsByName.GetOrAdd(instance.Name).Add(instance);

                if (IsReportEnabled)
                {
                    var r = ReportRow;
                    r.Hit++;

                    int firstUnitId = _sim.PetToFirstUnitId[instance.Name];
                    var info = _sim.UnitTracker[firstUnitId];
                    // StartMs marks when the pet name went from zero to one live instance; Dismiss
                    // adds the span once the count falls back to zero. Summons at 1000 and 3000 ms
                    // with dismissals at 5000 and 6000 ms add 5000 ms, not 7000.
                    if (info.Count == 0)
                    {
                        info.StartMs = _sim.CurrentTimeMs;
                    }
                    info.Count++;
                }

                if (_sim.IsLoggingEnabled)
                {
                    LogSummon(instance);
                }

                instance.Start();

                // A duration of zero or less schedules nothing, so the instance stays until
                // Dismiss is called.
                if (durationMs > 0)
                {
                    _sim.ScheduleTask(instance, _sim.CurrentTimeMs + durationMs);
                }

                // The current source and NPC target are saved because proc handling changes them.
                // PetSummoned procs run first with no source, then Summoned procs run with the new
                // pet as source, and both values are restored afterwards.
                var oldPet = _sim.CurrentSourceTask;
                var oldNpc = _sim.CurrentNpcTask;

                if (_petSummonProcs != null)
                {
                    _sim.SetSource(null, false);
                    TryProcs(_petSummonProcs);
                }

                if (_summonProcs != null)
                {
                    _sim.SetSource(instance, true);
                    TryProcs(_summonProcs);
                }

                _sim.SetSource(oldPet, false);
                _sim.SetTarget(oldNpc);
            }
        }

        public void Dismiss(PetInstanceTask instance)
        {
            var oldPet = _sim.CurrentSourceTask;
            var oldNpc = _sim.CurrentNpcTask;

            // Procs fire before buffs, timers and registrations are removed, so they still see the
            // instance as live.
            if (_petDismissProcs != null)
            {
                _sim.SetSource(null, false);
                TryProcs(_petDismissProcs);
            }

            if (_dismissProcs != null)
            {
                _sim.SetSource(instance, true);
                TryProcs(_dismissProcs);
            }

            _sim.SetSource(oldPet, false);
            _sim.SetTarget(oldNpc);

            // ToList copies each collection because Remove changes it during iteration; timers are
            // found through ActiveTimers, which Timer2Effect fills for pet-bound timers.
            foreach (var b in instance.GetBuffs().ToList())
            {
                b.Remove(true);
            }

            foreach (var t in instance.ActiveTimers.ToList())
            {
                t.Remove(true);
            }

            _instances.Remove(instance);
            _sim.PetTasks.Remove(instance);
            _sim.PetsByName.GetOrAdd(instance.Name).Remove(instance);

            if (IsReportEnabled)
            {
                // Uptime is credited to the row of the spell that summoned the first unit of this
                // pet name, so all effects summoning the same pet add to one row.
                UptimeReportRow.Total += _sim.CurrentTimeMs - instance.SummonMs;

                int firstUnitId = _sim.PetToFirstUnitId[instance.Name];
                var info = _sim.UnitTracker[firstUnitId];
                info.Count--;
                if (info.Count == 0)
                {
                    _sim.Data.UnitDurationMs.IncrementItem(firstUnitId, _sim.CurrentTimeMs - info.StartMs.Value);
                    info.StartMs = null;
                }
            }

            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("-Summon", targetId: instance.Identifier.Id);
            }

            instance.Reset();
            _instancePool.Enqueue(instance);

            // Restoring oldPet above may have made this instance the source again; it is cleared
            // because the instance is now pooled.
            if (_sim.CurrentSourceTask == instance)
            {
                _sim.SetSource(null, false);
            }
        }

        FightReportRow ReportRow
        {
            get
            {
                // Created on first use after each reset, keyed by the pet name's first unit id and
                // this spell's id.
                if (_row == null) _row = _sim.Data.GetSummonRow(_sim.PetToFirstUnitId[PetName], Identifier.Id);
                return _row;
            }
        }

        FightReportRow UptimeReportRow
        {
            get
            {
                if (_uptimeRow == null) _uptimeRow = _sim.Data.GetSummonRow(_sim.PetToFirstUnitId[PetName], _sim.Units[_sim.PetToFirstUnitId[PetName]].SummonSpellId);
                return _uptimeRow;
            }
        }

        void LogSummon(PetInstanceTask instance)
        {
            LogEvent(new SpellSummonEvent(), targetId: instance.Identifier.Id);
        }

        /// <summary>
        /// Exposes the parsed duration formula handle, not a time in milliseconds.
        /// </summary>
        public int DurationMsFunc => _funcDurationMs;

        #region Behavior parameters

        /// <summary>
        /// Formula handles parsed in OnInitialize; they are set only when the pet has power.
        /// </summary>
        public int FuncPowerMin;
        public int FuncPowerStart;
        public int FuncPowerMax;
        public int FuncPowerRegen;
        public Input.PetTargetingModes TargetingMode;
        public bool TargetingExcludePlayer;
        public HashSet<string> TargetingExcludePets;
        public ActionListTask.TargetPriorityEntry[] TargetPriority;

        #endregion

        #region Unit Id generation

        /// <summary>
        /// Next id for a cloned identifier; it starts one past the base id and stays inside the
        /// reserved block while the MAX_INSTANCES check holds.
        /// </summary>
        int _unitIdCounter;

        const int MAX_CONCURRENT = MAX_INSTANCES + 1;
        private const int MAX_INSTANCES = 100;

        #endregion
    }
}
