/*
 * Models a buff or debuff that is applied, stacked, extended, ramped and removed during a
 * simulated fight, and pushes its stat amounts onto units, onto chosen spells or onto single spell
 * effects. The master instance built from JSON does not apply itself in Execute: it clones itself
 * once per NPC, ally, pet or player and actor, registers each clone on that unit and in
 * _childInstances, then runs the clone, whose OnExecute calls Apply. Apply, Extend, the stack
 * methods and RemoveInternal first take a snapshot, then change stacks and finish time, move stats
 * through AddStats, RemoveStats and IncrementStats, and report to the owning unit through
 * UpdateState. RemoveBuffTask and RampTask switch the simulator's current source and target to the
 * buff's unit before calling back into removal or ramping, and restore them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using static CyvaRa.TrExtensions;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;
using static CyvaRa.Wow.Simulator.WowSimulator;

namespace CyvaRa.Wow.Simulator.Effects
{
    /// <summary>
    /// One instance per definition acts as master and fans out; every other instance is a per-unit
    /// clone holding its own stacks, finish time, tasks and stat amounts.
    /// </summary>
    class BuffEffect : MultiUnitEffectBase
    {
        /// <summary>
        /// When set, Apply sets the finish time to the fight's DurationMs and schedules no removal
        /// task.
        /// </summary>
        private bool _alwaysOn;
        /// <summary>
        /// True when the JSON names no affected spells; OnReset then builds no spell lists and
        /// stats go to the whole unit.
        /// </summary>
        private bool _buffsAll;
        /// <summary>
        /// Refresh rules used only in Apply's stacking branch: append adds the time left to a new
        /// duration, replace adds it with a 130% cap, and fixed keeps the current finish time.
        /// </summary>
        private bool _appendDuration;
        private bool _replaceDuration;
        private bool _fixedDuration;
        /// <summary>
        /// Guards the setup done on the first reset. MemberwiseClone copies this flag and the spell
        /// arrays, so a clone made after the master's first reset reuses them.
        /// </summary>
        private bool _init;
        /// <summary>
        /// OnReset sets at most one of these two arrays; IncrementStats checks the included list
        /// first and touches the excluded list only on the unit-wide path.
        /// </summary>
        private SpellAction[] _includedSpells;
        private SpellAction[] _excludedSpells;
        /// <summary>
        /// Null when the JSON has no stats; every stat method returns early on null.
        /// </summary>
        private SpellBuffStat[] _stats;
        /// <summary>
        /// Records whether this instance's stats are currently added, so Apply and RecalculateStats
        /// can lift them and put them back.
        /// </summary>
        private bool _statsOn;
        /// <summary>
        /// Both limits are evaluated once in OnInitialize, so they stay fixed for the whole run;
        /// min is at least 0 and max at least 1.
        /// </summary>
        private int _minStacks;
        private int _maxStacks;
        /// <summary>
        /// When set, each stat amount counts once per stack; otherwise the amount counts once,
        /// whatever the stack count.
        /// </summary>
        private bool _scalesWithStacks;

        /// <summary>
        /// Ramp settings are filled only when the JSON marks the buff as ramping; otherwise the
        /// ramp task stays null and Ramp is never scheduled.
        /// </summary>
        private bool _isRamping;
        private RampPatterns _rampPattern;
        private bool _refreshOnRamp;
        private RampTask _rampTask;
        /// <summary>
        /// Current direction for the two-way patterns; Apply starts it upward for Up and
        /// UpThenDown, and Ramp flips it at the limits.
        /// </summary>
        private bool _rampingUp;

        /// <summary>
        /// Time of the last fresh apply, refresh or ramp refresh; the report adds the time elapsed
        /// since then to Total.
        /// </summary>
        private int _appliedMs;
        /// <summary>
        /// Absolute finish time, or -1 while the buff is inactive.
        /// </summary>
        private int _finishMs;

        /// <summary>
        /// Formula ids from the parser; -1 means the JSON gave no formula, and each use checks for
        /// that value or is only reached when the formula exists.
        /// </summary>
        private int _funcDurationMs = -1;
        private int _funcStartStack = -1;
        private int _funcStacksPerApplication = -1;
        private int _funcRampIntervalMs = -1;
        private int _funcRampDelayMs = -1;
        
        /// <summary>
        /// Scheduled at the finish time; it calls RemoveInternal with fromExecute set to true.
        /// </summary>
        private RemoveBuffTask _durationTask;
        /// <summary>
        /// Proc lists for the three buff triggers, filled through AddProc and sorted once on the
        /// first reset.
        /// </summary>
        private Proc[] _appliedProcs;
        private Proc[] _removedProcs;
        private Proc[] _beforeRemovedProcs;
        /// <summary>
        /// Role flags are read once at initialization and used when choosing the unique scores in
        /// the unit multiplier methods.
        /// </summary>
        private bool _isTank;
        private bool _isHealer;
        /// <summary>
        /// True only on the instance built from JSON; Clone clears it, which sends a clone's
        /// Execute down the base path.
        /// </summary>
        private bool _isMaster;

        /// <summary>
        /// Permanent buffs are counted in PermanentBuffs instead of the normal report row, and they
        /// are left out of the time totals.
        /// </summary>
        public bool IsPermanent; // buffs that really never wear off such as abilities
        public bool IsDebuff;
        public bool IsAllyBuff;
        public bool DisableCaching;
        public int CacheBitWidth;
        public ulong CacheBitMask;
        public int CacheBit = -1;
        /// <summary>
        /// When set, power or alternate power regen is read before a change and updated after it.
        /// </summary>
        public bool AffectsPowerRegen;
        public bool AffectsAltPowerRegen;
        public WowStats[] AffectedStats;
        /// <summary>
        /// When set and any stat has Recalculate, each new clone is registered in
        /// StatDependentBuffs under each of these stats.
        /// </summary>
        public HashSet<WowStats> StatsDependOnTheseStats;
        /// <summary>
        /// Id of the last recalculation pass this instance took part in; RecalculateStats skips a
        /// repeat of the same id.
        /// </summary>
        private int _recalcId;

        /// <summary>
        /// When set, each application opens a damage-per-second window for the source, and the
        /// removal or the next application closes it.
        /// </summary>
        public List<LearnedValue> DpsLearners;

        /// <summary>
        /// Filled only on the master: per unit id, every clone created for that unit, one for each
        /// actor that has applied it.
        /// </summary>
        private Dictionary<int, List<BuffEffect>> _childInstances = new Dictionary<int, List<BuffEffect>>();

        /// <summary>
        /// Both are cleared on reset; _row is looked up lazily by ReportRow.
        /// </summary>
        private BuffSnapshot _snapshot;
        private FightReportRow _row;

        /// <summary>
        /// Parsed once; it is passed to AffectedSpells.Passes when OnReset picks the spells.
        /// </summary>
        public Func<WowSimulator, bool> AffectedSpellsCondition { get; private set; }
        public int DurationMsFunc { get { return _funcDurationMs; } }
        public int Stack { get; private set; }
        /// <summary>
        /// Apply sets this to 0, and each Extend call counts it up, even a call that ends the buff.
        /// </summary>
        public int ExtendCount { get; private set; }
        public bool IsAlwaysOn { get { return _alwaysOn; } }
        public int MaxStacks { get { return _maxStacks; } }

        public BuffEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        // The purpose of this method is to create an instance specific to an npc.
        // Only the initial values are copied in, as none of the runtime state
        // matter. A new removal task is created, as it's a smallish object and
        // is pretty tightly linked to the instance.
        // Only called off of the master object
        private BuffEffect Clone()
        {
            // The shallow copy shares the formula ids and arrays; the tasks and stats are rebuilt
            // so that each unit keeps its own runtime state.
            var clone = (BuffEffect)MemberwiseClone();
            CloneBase(clone);

            clone._isMaster = false;
            // MemberwiseClone would leave the clone pointing at the master's task, which removes
            // the master; a new task bound to the clone schedules and removes each unit's instance
            // on its own.
            clone._durationTask = new RemoveBuffTask(clone._sim, clone);

            if (clone._isRamping)
            {
                // The ramp task is rebuilt for the same reason, so each clone ramps on its own
                // schedule.
                clone._rampTask = new RampTask(clone._sim, clone);
            }

            // clone into new instances, in case the modifications vary by npc
            clone._stats = _stats?.Select(x => x.Clone()).ToArray();

            // Reset clears the runtime state copied from the master, so the clone starts inactive
            // with zero stacks.
            clone.Reset();
            return clone;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Role flags are sampled here, once, from the simulated player.
            _isTank = _sim.Player.IsTank();
            _isHealer = _sim.Player.IsHealer();

            // A buff and a debuff are mutually exclusive; the identifier is marked as one or the
            // other.
            Identifier.IsBuff = !Json.IsDebuff;
            Identifier.IsDebuff = Json.IsDebuff;

            _isMaster = true;
            _durationTask = new RemoveBuffTask(_sim, this);

            _alwaysOn = Json.AlwaysOn;
            // An AffectedSpells object that is present but empty counts the same as no filter at
            // all.
            _buffsAll = Json.AffectedSpells == null || !Json.AffectedSpells.IsNotEmpty();
            _appendDuration = Json.AppendDuration;
            _replaceDuration = Json.ReplaceDuration;
            _fixedDuration = Json.FixedDuration;
            DisableCaching = Json.DisableCaching;
            IsDebuff = Json.IsDebuff;
            IsAllyBuff = Json.IsAllyBuff;
            _scalesWithStacks = Json.ScalesWithStacks;

            // The formula is parsed and invoked at once, so the minimum reflects the simulator
            // state at initialization and is never recalculated.
            _minStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, nameof(Json.MinStacks), Json.MinStacks).Invoke(_sim);
            // Clamped so that minStacks is never negative and maxStacks is at least one.
            _minStacks = Math.Max(_minStacks, 0);

            _maxStacks = _sim.Parser.ParseIntFormulaNoCache(Spell?.Json.Name, nameof(Json.MaxStacks), Json.MaxStacks).Invoke(_sim);
            _maxStacks = Math.Max(_maxStacks, 1);

            // Without a start-stack formula, a fresh application starts at the per-application
            // amount.
            if (Json.StartStacks != null)
            {
                _funcStartStack = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.StartStacks), Json.StartStacks);
            }

            if (Json.StacksPerApplication != null)
            {
                _funcStacksPerApplication = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.StacksPerApplication), Json.StacksPerApplication);
            }

            // Each JSON stat becomes a SpellBuffStat whose amount is a formula id; the amount is
            // evaluated later, in Apply and RecalculateStats.
            if (Json.Stats != null && Json.Stats.Count > 0)
            {
                var list = new List<SpellBuffStat>();
                foreach (var buffStat in Json.Stats)
                {
                    var stat = new SpellBuffStat()
                    {
                        Stat = buffStat.Type,
                        CombineType = buffStat.CombineType,
                        AmountFunc = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(BuffStatJson.Amount), buffStat.Amount, statBuff: this),
                        Recalculate = buffStat.Recalculate
                    };

                    list.Add(stat);
                }

                _stats = list.ToArray();

                if (Json.AffectedSpells?.IsNotEmpty() == true)
                {
                    if (_stats.Any(x => x.CombineType == WowStatCombineTypes.Rating))
                    {
                        // Ratings apply only to the player as a whole, so they cannot be limited
                        // to specific spells.
                        throw new ChillFormatException("A stat that buffs only particular spells cannot be a Rating type stat: " + Name);
                    }
                }
            }

            // The duration is converted to milliseconds; without a DurationSec entry, the id stays
            // -1.
            if (Json.DurationSec != null)
            {
                _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(Json.DurationSec), Json.DurationSec);
            }

            // Interval and delay are both parsed whenever ramping is on; the first step waits
            // interval plus delay, and later steps wait the interval plus any delay added at a
            // turn.
            if (Json.IsRamping)
            {
                _isRamping = true;
                _rampPattern = Json.RampPattern;
                _refreshOnRamp = Json.RefreshOnRamp;
                _funcRampIntervalMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(Json.RampIntervalSec), Json.RampIntervalSec);
                _funcRampDelayMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(Json.RampDelaySec), Json.RampDelaySec);
                _rampTask = new RampTask(_sim, this);
            }

            // Parsed even when AffectedSpells is null, in which case a null condition string goes
            // to the parser with required set.
            AffectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, nameof(Json.AffectedSpells.Condition), Json.AffectedSpells?.Condition, required: true);

            // A buff counts as permanent only when it is always on, has no triggers, and is either
            // non-persistent or applied before the fight.
            IsPermanent = Spell != null && _alwaysOn
                && (Json.TriggersFrom?.Count ?? 0) == 0
                && (!Spell.IsPersistent || _sim.SpellsAppliedPreFight.Contains(Spell.Name));
        }

        protected override void OnReset()
        {
            // Runtime state goes back to inactive with zero stacks; _finishMs -1 marks no finish
            // time.
            IsActive = false;
            _appliedMs = 0;
            _finishMs = -1;
            Stack = 0;
            ExtendCount = 0;
            _durationTask.Reset();
            _rampingUp = false;
            _snapshot = null;
            _row = null;

            _statsOn = false;
            _recalcId = 0;

            if (!_init)
            {
                _init = true;

                // Procs are sorted once, here, since AddProc may have been called in any order
                // before the first reset.
                Proc.SortProcs(_appliedProcs);
                Proc.SortProcs(_beforeRemovedProcs);
                Proc.SortProcs(_removedProcs);

                // if this buff only affects particular spells, build the two modifier arrays if they'll be populated
                // to prevent the need for per-spell dictionaries which have a high overhead and slow things down
                if (!_buffsAll)
                {
                    // This work needs the full spell list, which is why it runs on the first
                    // reset, not during initialization.
                    if (Json.AffectedSpells?.IsNotEmpty() == true)
                    {
                        // Only canonical spells are kept, where the alias maps to itself, so an
                        // aliased spell is never modified twice.
                        var allSpells = _sim.SpellActions.Where(x => _sim.SpellAliases[x.Key] == x.Key).Select(x => x.Value).ToArray();
                        // Spells are picked with the unit's sub-spec and the affected-spells
                        // condition.
                        var spellList = allSpells.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, AffectedSpellsCondition, _sim)).ToArray();

                        // The excluded list is used only when more spells pass than fail and no
                        // spell modifiers are present; otherwise the included list is used.
                        // Example: 30 of 40 spells passing gives an excluded list of 10.
                        if (!_stats.If().Any(x => x.Stat.IsSpellModifier()) && spellList.Length > allSpells.Length - spellList.Length)
                        {
                            // Sorting by name keeps the order of the per-spell adjustments the
                            // same from run to run.
                            _excludedSpells = allSpells.Where(x => !spellList.Contains(x)).OrderBy(x => x.Name).ToArray();
                        }
                        else
                        {
                            _includedSpells = spellList.OrderBy(x => x.Name).ToArray();
                        }

                        // Effect modifiers go to single effects of the chosen spells, not to whole
                        // spells.
                        if (_stats != null)
                        {
                            foreach (var stat in _stats)
                            {
                                if (stat.Stat.IsEffectModifier())
                                {
                                    var effects = new List<BuffableEffectBase>();

                                    // Each spell's effects are filtered again by the same
                                    // affected-spells rule, without the condition.
                                    foreach (var spell in spellList.OrderBy(x => x.Name))
                                    {
                                        var spellEffects = spell.Effects
                                            .Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec));

                                        foreach (var effect in spellEffects)
                                        {
                                            BuffableEffectBase target = null;

                                            // A damage modifier reaches direct damage effects and
                                            // the tick effect of a DoT; a heal modifier reaches
                                            // heals and a HoT's tick effect; a shield modifier
                                            // reaches shields. Any other pair adds nothing.
                                            if (effect is DamageEffect && stat.Stat.IsDamageEffectModifier())
                                            {
                                                target = effect as BuffableEffectBase;
                                            }
                                            else if (effect is DotEffect && stat.Stat.IsDamageEffectModifier())
                                            {
                                                target = ((DotEffect)effect).TickEffect;
                                            }
                                            else if (effect is ShieldEffect && stat.Stat.IsShieldEffectModifier())
                                            {
                                                target = effect as BuffableEffectBase;
                                            }
                                            else if (effect is HealEffect && stat.Stat.IsHealEffectModifier())
                                            {
                                                target = effect as BuffableEffectBase;
                                            }
                                            else if (effect is HotEffect && stat.Stat.IsHealEffectModifier())
                                            {
                                                target = ((HotEffect)effect).TickEffect;
                                            }

                                            if (target != null)
                                            {
                                                effects.Add(target);
                                            }
                                        }
                                    }

                                    // Once set, IncrementStats sends this stat only to these
                                    // effects and skips the unit and spell paths.
                                    stat.ModifiedEffects = effects.ToArray();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Routes a proc to one of the three buff trigger lists; any other trigger type raises a
        /// format error.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.BuffApplied:
                    AddProc(proc, ref _appliedProcs);
                    break;
                case ProcTriggerTypes.BuffRemoved:
                    AddProc(proc, ref _removedProcs);
                    break;
                case ProcTriggerTypes.BuffBeforeRemoved:
                    AddProc(proc, ref _beforeRemovedProcs);
                    break;
                default:
                    throw new ChillFormatException("The specified proc trigger type is not implemented for spell buff effects: " + type);
            }
        }

        public override void Execute()
        {
            // The master only fans out; per-unit clones take the base path, which leads to
            // OnExecute and Apply.
            if (_isMaster)
            {
                if (IsDebuff)
                {
                    // debuffs that affect all npcs are duplicated and attached to each npc
                    foreach (var npc in _targetInfo.GetNpcs(_sim.CurrentNpcTask))
                    {
                        // Absent NPCs are skipped, except the pre-fight NPC before time zero.
                        if (npc.IsPresent || (_sim.CurrentTimeMs < 0 && npc == _sim.PreFightNpcTask))
                        {
                            // A clone is keyed by the current actor's id and this buff's UniqueId,
                            // so each actor keeps its own copy on each NPC.
                            var uniqueId = CurrentActorUniqueId();
                            var debuff = npc.GetDebuff(uniqueId, UniqueId);

                            if (debuff == null)
                            {
                                debuff = Clone();
                                // The clone remembers the source that created it, and
                                // RemoveBuffTask and RampTask restore that source later.
                                debuff.Source = _sim.CurrentSourceTask;
                                debuff.Target = npc;

                                // add it to the list of debuffs on the NPC
                                npc.AddDebuff(debuff);

                                // and add it to list of debuff instances on the master object
                                _childInstances.GetOrAdd(npc.Id).Add(debuff);

                                // Dependent-stat registration is done once per clone, at creation,
                                // and only when a stat asks to be recalculated.
                                if (StatsDependOnTheseStats != null)
                                {
                                    // if the stat adjustment depends on other stats, add tolists for easy lookup if/when those stats change
                                    if (_stats.Any(x => x.Recalculate))
                                    {
                                        foreach (var stat in StatsDependOnTheseStats)
                                        {
                                            _sim.StatDependentBuffs.GetOrAdd(stat).Add(debuff);
                                        }
                                    }
                                }
                            }

                            // Running the clone applies or refreshes the debuff on this NPC.
                            debuff.Execute();
                        }
                    }
                }
                else if (IsAllyBuff)
                {
                    // Allies follow the same create-once, then execute, pattern as NPCs, keyed by
                    // ally id.
                    _targetInfo.ForEachAlly(_sim.CurrentAllyTask, ally =>
                    {
                        var uniqueId = CurrentActorUniqueId();
                        var buff = ally.GetBuff(uniqueId, UniqueId);

                        if (buff == null)
                        {
                            buff = Clone();
                            buff.Source = _sim.CurrentSourceTask;
                            buff.AllyTarget = ally;

                            ally.AddBuff(buff);
                            _childInstances.GetOrAdd(ally.Id).Add(buff);

                            if (StatsDependOnTheseStats != null)
                            {
                                if (_stats.Any(x => x.Recalculate))
                                {
                                    foreach (var stat in StatsDependOnTheseStats)
                                    {
                                        _sim.StatDependentBuffs.GetOrAdd(stat).Add(buff);
                                    }
                                }
                            }
                        }

                        buff.Execute();
                    });
                }
                else
                {
                    // store these for later
                    var originalSource = _sim.CurrentSourceTask;
                    var originalNpc = _sim.CurrentNpcTask;

                    // A null entry in the returned units stands for the player, so the player's
                    // own buff is handled in the same loop.
                    var pets = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);

                    var uniqueId = CurrentActorUniqueId();

                    // pet/player buffs are duplicated per pet or player
                    foreach (var pet in pets)
                    {
                        // A null pet means the lookup and storage use the player's buff list.
                        var buff = pet == null ? _sim.Player.GetBuff(uniqueId, UniqueId) : pet.GetBuff(uniqueId, UniqueId);

                        if (buff == null)
                        {
                            buff = Clone();
                            buff.Source = _sim.CurrentSourceTask;
                            buff.Pet = pet;

                            if (pet == null)
                            {
                                _sim.Player.AddBuff(buff);
                            }
                            else
                            {
                                pet.AddBuff(buff);
                            }

                            // Player clones are filed under the player's id, so
                            // GetBestMatchingActive finds them by actor or player id.
                            _childInstances.GetOrAdd(pet != null ? pet.Id : _sim.Player.Id).Add(buff);

                            if (StatsDependOnTheseStats != null)
                            {
                                if (_stats.Any(x => x.Recalculate))
                                {
                                    foreach (var stat in StatsDependOnTheseStats)
                                    {
                                        _sim.StatDependentBuffs.GetOrAdd(stat).Add(buff);
                                    }
                                }
                            }
                        }

                        // The pet is made the current source, so the clone's stats apply; the
                        // source and target are restored afterwards.
                        _sim.SetSource(pet, true);
                        buff.Execute();
                        _sim.SetSource(originalSource, false);
                        // The restore is done after every unit, so the next pet starts from the
                        // original context.
                        _sim.SetTarget(originalNpc);
                    }
                }
            }
            else
            {
                base.Execute();
            }
        }

        /// <summary>
        /// Each clone's execution is one application: fresh, stacking or refresh, as Apply decides.
        /// </summary>
        protected override void OnExecute()
        {
            Apply();
        }

        /// <summary>
        /// Counts active clones across every unit and actor; GetIsActive means a frozen snapshot
        /// state counts in place of live state.
        /// </summary>
        public int GetActiveCount()
        {
            int count = 0;

            foreach (var kvp in _childInstances)
            {
                foreach (var credit in kvp.Value)
                {
                    if (credit.GetIsActive())
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Looks among this NPC's clones, preferring the current source or, without one, the
        /// player.
        /// </summary>
        public BuffEffect GetNpcActiveDebuff(NpcTask npc)
        {
            if (IsDebuff && npc != null && _childInstances.TryGetValue(npc.Id, out List<BuffEffect> list))
            {
                return GetBestMatchingActive(list, _sim.CurrentSourceTask?.Id ?? _sim.Player.Id);
            }

            return null;
        }

        /// <summary>
        /// Same lookup for ally buffs, keyed by the ally's id.
        /// </summary>
        public BuffEffect GetAllyActiveBuff(AllyTask ally)
        {
            if (IsAllyBuff && ally != null && _childInstances.TryGetValue(ally.Id, out List<BuffEffect> list))
            {
                return GetBestMatchingActive(list, _sim.CurrentSourceTask?.Id ?? _sim.Player.Id);
            }

            return null;
        }

        // this method will find and return the most appropriate buff that's currently active, if any exist
        // it takes into account that debuffs are duplicated per npc, buffs are duplicated per pet or player
        public BuffEffect GetBestMatchingActive(bool actor, bool player, bool target, bool ally)
        {
            // Without a current source, the player is the actor.
            var actorId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;

            // Order of search: the actor's own unit, then the player, then the current NPC for
            // debuffs, then the current ally for ally buffs; the first match wins.
            if (actor && !IsDebuff && !IsAllyBuff && _childInstances.TryGetValue(actorId, out List<BuffEffect> list))
            {
                var check = GetBestMatchingActive(list, actorId);

                if (check != null)
                {
                    return check;
                }
            }

            // The player's list is searched separately only when the actor is a pet, since for the
            // player it was already searched above.
            if (player && !IsDebuff && !IsAllyBuff && actorId != _sim.Player.Id && _childInstances.TryGetValue(_sim.Player.Id, out list))
            {
                var check = GetBestMatchingActive(list, actorId);

                if (check != null)
                {
                    return check;
                }
            }

            if (target && IsDebuff && _sim.CurrentNpcTask != null && _childInstances.TryGetValue(_sim.CurrentNpcTask.Id, out list))
            {
                var check = GetBestMatchingActive(list, actorId);

                if (check != null)
                {
                    return check;
                }
            }

            if (ally && IsAllyBuff && _sim.CurrentAllyTask != null && _childInstances.TryGetValue(_sim.CurrentAllyTask.Id, out list))
            {
                var check = GetBestMatchingActive(list, actorId);

                if (check != null)
                {
                    return check;
                }
            }

            return null;
        }

        /// <summary>
        /// An instance from the given actor is preferred; otherwise the first active instance is
        /// returned.
        /// </summary>
        private BuffEffect GetBestMatchingActive(List<BuffEffect> list, int actorId)
        {
            // Example: instances from actors 5 and 7, both active, with actorId 7, return the one
            // from 7; with actorId 9, return the first in the list.
            if (list == null)
            {
                return null;
            }

            BuffEffect result = null;

            foreach (var debuff in list)
            {
                if (debuff.GetIsActive())
                {
                    if (debuff.SourceId == actorId)
                    {
                        return debuff;
                    }
                    else if (result == null)
                    {
                        result = debuff;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A current snapshot wins over live state, so readers past the cutoff see the frozen
        /// value.
        /// </summary>
        public bool GetIsActive()
        {
            var snapshot = GetSnapshot();

            if (snapshot != null)
            {
                return snapshot.IsActive;
            }

            return IsActive;
        }

        public int GetStacks()
        {
            var snapshot = GetSnapshot();

            if (snapshot != null)
            {
                return snapshot.Stack;
            }

            return Stack;
        }

        /// <summary>
        /// Live time left is the finish time minus now; for an always-on buff the finish is the
        /// fight's end.
        /// </summary>
        public double GetTimeRemainingSec()
        {
            var snapshot = GetSnapshot();

            if (snapshot != null)
            {
                return snapshot.TimeRemainingMs / 1000.0;
            }

            if (!IsActive)
            {
                return 0.0;
            }

            return (_finishMs - _sim.CurrentTimeMs) / 1000.0;
        }

        /// <summary>
        /// Runs before each state change, so the regen values and the snapshot reflect the state
        /// from before the change.
        /// </summary>
        private void TakeSnapshot()
        {
            if (AffectsPowerRegen)
            {
                _sim.Player.Power();

                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent(_sim.Player.PowerRegen().ToString("F2"), "current power regen");
                }
            }

            if (AffectsAltPowerRegen)
            {
                _sim.Player.AlternatePower();

                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent(_sim.Player.AlternatePowerRegen().ToString("F2"), "current alt power regen");
                }
            }

            // A snapshot taken for an earlier cutoff is discarded, so a new one is captured for
            // the current cutoff.
            if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                _snapshot = null;
            }

            // Before the cutoff, or when it is zero, no snapshot is taken, so reads fall back to
            // live state.
            if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
            {
                return;
            }

            // The first change at or after the cutoff freezes the pre-change state; later changes
            // in the same cutoff keep the first copy.
            if (_snapshot == null)
            {
                // TimeMs ties the snapshot to this cutoff; GetSnapshot ignores it once the cutoff
                // moves.
                _snapshot = new BuffSnapshot();
                _snapshot.TimeMs = _sim.SnapshotCutoffMs;
                _snapshot.IsActive = IsActive;
                _snapshot.Stack = Stack;
                // Time left is measured from the cutoff, not from now. Example: a finish at 12000
                // ms with a cutoff at 10000 ms stores 2000 ms.
                _snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;

                if (_stats != null)
                {
                    // Stats are copied with their current amounts. Recalculate keeps its default,
                    // and the ModifiedEffects array is shared with the live stat.
                    _snapshot.Stats = new SpellBuffStat[_stats.Length];

                    for (int i = 0; i < _stats.Length; i++)
                    {
                        var stat = _stats[i];

                        _snapshot.Stats[i] = new SpellBuffStat()
                        {
                            Stat = stat.Stat,
                            CombineType = stat.CombineType,
                            CurrentAmount = stat.CurrentAmount,
                            AmountFunc = stat.AmountFunc,
                            ModifiedEffects = stat.ModifiedEffects
                        };
                    }
                }
            }
        }

        private BuffSnapshot GetSnapshot()
        {
            // The snapshot is used only when snapshots are enabled and it belongs to the current
            // cutoff.
            if (!_sim.UseSnapshots || _snapshot == null || _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                return null;
            }

            return _snapshot;
        }

        /// <summary>
        /// True only while snapshots are in use and one was taken for the current cutoff.
        /// </summary>
        public bool HasSnapshot()
        {
            return GetSnapshot() != null;
        }

        private void UpdateState(bool updateDependents)
        {
            // Predictable changes update the snapshot; changes during unpredictable events leave
            // it frozen.
            if (_snapshot != null && !_sim.InUnpredictableEvent)
            {
                _snapshot.IsActive = IsActive;
                _snapshot.Stack = Stack;
                _snapshot.TimeRemainingMs = IsActive ? _finishMs - _sim.SnapshotCutoffMs : 0;
            }

            // Each kind of instance reports to the unit that carries it; only the player's own
            // buffs also update dependents and regen.
            if (IsDebuff)
            {
                Target.UpdateDebuff(this);
            }
            else if (IsAllyBuff)
            {
                AllyTarget.UpdateBuff(this);
            }
            else if (Pet != null)
            {
                Pet.UpdateBuff(this);
            }
            else
            {
                _sim.UpdateBuff(this, updateDependents);

                if (updateDependents)
                {
                    UpdateDependentState(true);
                }
            }
        }

        /// <summary>
        /// With onlyRegen false, a new recalculation pass id is handed out, so dependent buffs
        /// recalculate once each in that pass.
        /// </summary>
        private void UpdateDependentState(bool onlyRegen)
        {
            if (!onlyRegen)
            {
                // Example: with the counter at 7, the pass uses 7 and the counter becomes 8.
                _sim.UpdateDependentBuffState(this, _sim.BuffRecalcCounter++);
            }

            if (AffectsPowerRegen)
            {
                _sim.Player.UpdatePowerRegen();

                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent(_sim.Player.PowerRegen().ToString("F2"), "current power regen");
                }
            }

            if (AffectsAltPowerRegen)
            {
                _sim.Player.UpdateAltPowerRegen();

                if (_sim.IsLoggingEnabled)
                {
                    LogInfoEvent(_sim.Player.AlternatePowerRegen().ToString("F2"), "current alt power regen");
                }
            }
        }

        /// <summary>
        /// Only an active buff can be extended; a negative amount may end it.
        /// </summary>
        public void Extend(int ms)
        {
            if (!IsActive)
            {
                return;
            }

            ExtendCount++;

            // the buff may be removed if the amount is negative
            var finishMs = _finishMs + ms;

            // Example: at 15000 ms with a finish at 20000 ms, -6000 ms gives 14000 ms and removes
            // the buff, while +3000 ms moves the finish and the removal task to 23000 ms.
            if (finishMs <= _sim.CurrentTimeMs)
            {
                RemoveInternal(fromExecute: false);
            }
            else
            {
                TakeSnapshot();

                _finishMs = finishMs;
                UpdateState(updateDependents: true);
                _sim.RescheduleTask(_durationTask, _finishMs);
            }

            if (_sim.IsLoggingEnabled)
            {
                LogAura(SpellAuraEventType.Extend, ExtendCount);
            }
        }

        /// <summary>
        /// Without a formula, each application adds one stack.
        /// </summary>
        private int GetStacksPerApplication()
        {
            int stacks = 1;

            if (_funcStacksPerApplication != -1)
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // number, so 2.5 becomes 2 and 0.4 becomes 0.
                stacks = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStacksPerApplication));

                // A formula that rounds to zero still counts as one stack.
                if (stacks == 0)
                {
                    stacks = 1;
                }
            }

            return stacks;
        }

        public void Apply()
        {
            // A debuff is never applied to a dead NPC.
            if (IsDebuff && Target.IsDead)
            {
                return;
            }

            // The snapshot is taken before anything changes, so it holds the pre-application
            // state.
            TakeSnapshot();
            ExtendCount = 0;

            // A ramping buff that is reapplied is removed silently without procs and then applied
            // from scratch, which restarts the ramp pattern and its task.
            if (_isRamping && IsActive)
            {
                RemoveInternal(false, true);
                Apply();
                return;
            }

            var wasActive = IsActive;
            // Stats are lifted before the stack count changes and re-added afterwards at the new
            // count, so the old and new amounts never add together.
            var wasOn = IsActive && _stats != null && _statsOn;

            if (wasOn)
            {
                RemoveStats();
            }

            int amount;

            // A fresh application sets the stack count to the start amount, or the per-application
            // amount, raised to at least minStacks. Example: a start formula of 0 with minStacks 2
            // gives 2.
            if (!IsActive)
            {
                if (_funcStartStack != -1)
                {
                    amount = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcStartStack));
                }
                else
                {
                    amount = GetStacksPerApplication();
                }

                amount = Math.Max(_minStacks, amount);
                Stack = amount;
            }
            else
            {
                amount = GetStacksPerApplication();
                // Stacking adds the per-application amount and caps it at max. Example: 4 stacks
                // plus 2 with a max of 5 gives 5.
                Stack = Math.Min(Stack + amount, _maxStacks);
            }

            bool addStats = false;

            // apply these new stats if we applied it from scratch or stacked
            if (!wasActive)
            {
                if (_stats != null)
                {
                    // Fresh stats are added only when the currently selected unit owns this
                    // instance; otherwise the unit applies them when it becomes active.
                    if (IsDebuff || _sim.CurrentSourceTask == Pet)
                    {
                        addStats = true;
                    }
                }

                if (!_alwaysOn)
                {
                    // The removal task is scheduled at the new finish time, and its run calls
                    // RemoveInternal.
                    _finishMs = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcDurationMs);
                    _sim.ScheduleTask(_durationTask, _finishMs);
                }
                else
                {
                    _finishMs = _sim.DurationMs;
                }

                if (_isRamping)
                {
                    // Up patterns start climbing; Down and DownThenUp start descending. The first
                    // step waits interval plus delay.
                    _rampingUp = _rampPattern == RampPatterns.UpThenDown || _rampPattern == RampPatterns.Up;
                    _sim.ScheduleTask(_rampTask, _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcRampIntervalMs) + _sim.ExecuteIntFormula(_funcRampDelayMs));
                }

                IsActive = true;
                _appliedMs = _sim.CurrentTimeMs;

                // NormalTotal counts fresh applications and CritTotal counts refreshes of
                // non-permanent buffs.
                if (IsReportEnabled && !IsPermanent)
                {
                    ReportRow.NormalTotal++;
                }

                if (_sim.IsLoggingEnabled)
                {
                    LogAura(SpellAuraEventType.Applied);
                }
            }
            // else when we stack add to the total time the duration calc'd when it was applied
            else
            {
                if (IsReportEnabled && !IsPermanent)
                {
                    // The time since the last application is added before _appliedMs moves to now,
                    // so each span is counted once.
                    ReportRow.Total += _sim.CurrentTimeMs - _appliedMs;
                }

                if (!_alwaysOn)
                {
                    var durationMs = _sim.ExecuteIntFormula(_funcDurationMs);

                    // The sentinel compared here marks a duration task with no scheduled time;
                    // only a real scheduled time is folded into the new duration. Example: 4000 ms
                    // left plus a 10000 ms formula gives 14000 ms.
                    if (_appendDuration && _durationTask.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED)
                    {
                        durationMs += (_durationTask.ScheduledTimeMs - _sim.CurrentTimeMs);
                    }

                    if (_replaceDuration)
                    {
                        // Replace-duration keeps the remaining time but caps the total at 130% of
                        // one duration from now. Example: at 0 ms with 6000 ms left and a 10000 ms
                        // duration, min(16000, 13000) gives 13000.
                        _finishMs = Math.Min(_finishMs + durationMs, Convert.ToInt32(_sim.CurrentTimeMs + 1.3 * durationMs));
                    }
                    else if (!_fixedDuration)
                    {
                        // The default refresh restarts the full duration from now. Fixed-duration
                        // buffs keep their finish time but are still rescheduled to it.
                        _finishMs = _sim.CurrentTimeMs + durationMs;
                    }

                    _sim.RescheduleTask(_durationTask, _finishMs);
                }
                else
                {
                    _finishMs = _sim.DurationMs;
                }

                _appliedMs = _sim.CurrentTimeMs;

                // Stats lifted before the stack change are put back at the new count.
                if (wasOn)
                {
                    addStats = true;
                }

                if (IsReportEnabled && !IsPermanent)
                {
                    ReportRow.CritTotal++;
                }

                if (_sim.IsLoggingEnabled)
                {
                    LogAura(SpellAuraEventType.Refresh, 0);
                }
            }

            if (IsReportEnabled)
            {
                if (IsPermanent)
                {
                    // Permanent buffs are counted by identifier, apart from the per-unit report
                    // rows.
                    _sim.Data.PermanentBuffs.IncrementItem(Identifier.Id);
                }
                else
                {
                    ReportRow.Hit++;
                }
            }

            // update this first, so that dependent stats can find this buff and recalculate if needed
            UpdateState(updateDependents: false);

            if (_stats != null)
            {
                foreach (var stat in _stats)
                {
                    // Amounts are evaluated on every application before stats are added, so new
                    // stacks use the formula's current value; the log shows the amount times the
                    // stacks.
                    stat.CurrentAmount = _sim.ExecuteDoubleFormula(stat.AmountFunc);

                    if (_sim.IsLoggingEnabled)
                    {
                        _sim.LogInfoEvent(stat.Stat.ToString(), (stat.CurrentAmount * Stack) + " " + stat.Stat);
                    }
                }
            }

            if (addStats)
            {
                AddStats();
            }

            // Runs after the stats are added, so dependent buffs recalculate against the new
            // values.
            UpdateDependentState(onlyRegen: false);

            if (DpsLearners != null)
            {
                StartLearningDps();
            }

            // Applied procs fire last, once stacks, stats and timers are in place.
            TryProcs(_appliedProcs);
        }

        public void Remove(bool noProcs = false)
        {
            RemoveInternal(fromExecute: false, noProcs: noProcs);
        }

        /// <summary>
        /// fromExecute is true when the removal task itself calls, so the running task is not
        /// cancelled; noProcs skips both proc lists.
        /// </summary>
        private void RemoveInternal(bool fromExecute, bool noProcs = false)
        {
            if (!IsActive)
            {
                return;
            }

            TakeSnapshot();

            if (!noProcs)
            {
                // Before-removed procs run while the buff is still active with its stats in place.
                TryProcs(_beforeRemovedProcs);
            }

            if (!fromExecute)
            {
                _sim.CancelTask(_durationTask);
            }

            if (_isRamping)
            {
                _sim.CancelTask(_rampTask);
            }

            // before changing this state, remove the stats if necessary
            // for non-global effects, remove if on the currently active unit task
            if (IsDebuff)
            {
                // Stats for instances on non-selected units are only removed when that unit is
                // current, since they are applied only then.
                if (_sim.CurrentNpcTask == Target)
                {
                    RemoveStats();
                }
            }
            else if (IsAllyBuff)
            {
                if (_sim.CurrentAllyTask == AllyTarget)
                {
                    RemoveStats();
                }
            }
            else if (Pet != null)
            {
                if (_sim.CurrentSourceTask == Pet)
                {
                    RemoveStats();
                }
            }
            else
            {
                // Player-level buffs always have their stats applied, so they are always removed.
                RemoveStats();
            }

            IsActive = false;
            Stack = 0;
            _finishMs = -1;
            _statsOn = false;

            if (IsReportEnabled && !IsPermanent)
            {
                // Closes the current span of active time in the report row.
                ReportRow.Total += _sim.CurrentTimeMs - _appliedMs;
            }

            // Dependents are updated with the buff already inactive, so they see it as gone.
            UpdateState(updateDependents: true);
            

            if (_sim.IsLoggingEnabled)
            {
                LogAura(SpellAuraEventType.Removed);
            }

            if (DpsLearners != null)
            {
                // Closes each open DPS window at the moment of removal.
                RecordLearnedDps();
            }

            if (!noProcs)
            {
                // Removed procs run after the buff is fully gone.
                TryProcs(_removedProcs);
            }
        }

        /// <summary>
        /// fromRefresh skips the snapshot and the dose log.
        /// </summary>
        public void AddStacks(int stacks, bool fromRefresh = false)
        {
            if (!IsActive)
            {
                return;
            }

            if (!fromRefresh)
            {
                TakeSnapshot();
            }

            var origStacks = Stack;
            // The stack count is capped at max, and only the stacks actually added change the
            // stats.
            Stack = Math.Min(Stack + stacks, _maxStacks);

            if (_scalesWithStacks)
            {
                // Example: 3 stacks plus 4 with a max of 5 gives a diff of 2, so IncrementStats
                // runs with a diff of 2 from 3 stacks; a buff that does not scale with stacks
                // changes only its count.
                var diff = Stack - origStacks;

                if (diff > 0)
                {
                    if (IsDebuff)
                    {
                        if (_sim.CurrentNpcTask == Target)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else if (IsAllyBuff)
                    {
                        if (_sim.CurrentAllyTask == AllyTarget)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else if (Pet != null)
                    {
                        if (_sim.CurrentSourceTask == Pet)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else
                    {
                        IncrementStats(_stats, diff, origStacks);
                    }
                }
            }

            UpdateState(updateDependents: true);

            if (_sim.IsLoggingEnabled && !fromRefresh)
            {
                LogAura(SpellAuraEventType.AppliedDose, 0);
            }
        }

        public void RemoveStacks(int stacks)
        {
            if (!IsActive)
            {
                return;
            }

            // The new count never falls below minStacks. Example: 3 stacks minus 5 with a minimum
            // of 1 gives 1.
            var newStacks = Math.Max(Stack - stacks, _minStacks);

            // Falling to zero stacks removes the buff entirely, with procs. When minStacks is
            // above zero, this is never reached.
            if (newStacks == 0)
            {
                RemoveInternal(fromExecute: false, noProcs: false);
                return;
            }

            TakeSnapshot();

            var origStacks = Stack;
            Stack = newStacks;

            if (_scalesWithStacks)
            {
                // The diff is negative here, so IncrementStats subtracts the amount for the stacks
                // removed.
                var diff = Stack - origStacks;

                if (diff < 0)
                {
                    if (IsDebuff)
                    {
                        if (_sim.CurrentNpcTask == Target)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else if (IsAllyBuff)
                    {
                        if (_sim.CurrentAllyTask == AllyTarget)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else if (Pet != null)
                    {
                        if (_sim.CurrentSourceTask == Pet)
                        {
                            IncrementStats(_stats, diff, origStacks);
                        }
                    }
                    else
                    {
                        IncrementStats(_stats, diff, origStacks);
                    }
                }
            }

            UpdateState(updateDependents: true);

            if (_sim.IsLoggingEnabled)
            {
                LogAura(SpellAuraEventType.RemovedDose, 0);
            }
        }

        private void StartLearningDps()
        {
            // Windows are kept per source, so several actors can measure the same buff at once.
            int sourceId = Source?.Id ?? _sim.Player.Id;

            foreach (var dpsLearner in DpsLearners)
            {
                // An open measurement for this source is closed first, so each application starts
                // one new window.
                if (dpsLearner.StartValue.ContainsKey(sourceId))
                {
                    RecordLearnedDps(dpsLearner);
                }

                // A condition id of -1 means always measure; otherwise the window opens only if
                // the condition holds now.
                if (dpsLearner.ConditionFunc == -1 || _sim.ExecuteBoolFormula(dpsLearner.ConditionFunc))
                {
                    // StartValue holds the damage total and StartValue2 holds the time at which
                    // the window opened.
                    dpsLearner.StartValue[sourceId] = _sim.Damage;
                    dpsLearner.StartValue2[sourceId] = _sim.CurrentTimeMs;
                }
            }
        }

        private void RecordLearnedDps()
        {
            foreach (var dpsLearner in DpsLearners)
            {
                RecordLearnedDps(dpsLearner);
            }
        }

        /// <summary>
        /// Records only when this source has an open window, then removes both keys so it cannot be
        /// recorded twice.
        /// </summary>
        private void RecordLearnedDps(LearnedValue learner)
        {
            int sourceId = Source?.Id ?? _sim.Player.Id;

            if (learner.StartValue.TryGetValue(sourceId, out double startValue)
                && learner.StartValue2.TryGetValue(sourceId, out double startValue2))
            {
                // Dividing by the elapsed time is done in integer seconds, so the fractional part
                // is truncated. Example: 2500 ms becomes 2, and any span under 1000 ms divides by
                // zero.
                var dps = (_sim.Damage - startValue) / ((_sim.CurrentTimeMs - startValue2) / 1000);

                // The tracker receives one sample per closed window.
                learner.Tracker.AddValue(dps);

                learner.StartValue.Remove(sourceId);
                learner.StartValue2.Remove(sourceId);
            }
        }

        public void RecalculateStats(int recalcId)
        {
            // The recalculation id stops a buff from being recalculated twice in one pass, which
            // prevents cycles among dependent buffs.
            if (_stats == null || !IsActive || _recalcId == recalcId)
            {
                return;
            }

            // Stats are lifted at the old amounts and put back at the new ones, so the unit totals
            // move by the difference only.
            var wasOn = _statsOn;

            if (wasOn)
            {
                RemoveStats();
            }

            foreach (var stat in _stats)
            {
                // Only stats marked Recalculate get a new amount; the others keep the value from
                // Apply.
                if (stat.Recalculate)
                {
                    stat.CurrentAmount = _sim.ExecuteDoubleFormula(stat.AmountFunc);
                }
            }

            if (wasOn)
            {
                AddStats();
            }

            // The id is marked before the cascade, so a buff reached again through dependents in
            // the same pass returns early.
            _recalcId = recalcId;
            _sim.UpdateDependentBuffState(this, recalcId);
        }

        public void AddSnapshotStats()
        {
            if (_stats == null)
            {
                return;
            }

            // With a current snapshot, the frozen stats and stack count are applied instead of the
            // live ones.
            var snapshot = GetSnapshot();

            if (snapshot == null)
            {
                AddStats();
            }
            else
            {
                // The frozen stats are applied from zero stacks up to the snapshot count.
                IncrementStats(snapshot.Stats, snapshot.Stack, 0);
            }
        }

        public void RemoveSnapshotStats()
        {
            if (_stats == null)
            {
                return;
            }

            var snapshot = GetSnapshot();

            if (snapshot == null)
            {
                RemoveStats();
            }
            else
            {
                // Mirrors AddSnapshotStats by going from the snapshot count back to zero; unlike
                // RemoveStats, this path leaves _statsOn as it is.
                IncrementStats(snapshot.Stats, -snapshot.Stack, snapshot.Stack);
            }
        }

        public void AddStats()
        {
            if (_stats == null)
            {
                return;
            }

            // Example: 3 stacks call IncrementStats with a diff of 3 from 0. With zero stacks
            // nothing is applied, but the flag is still set.
            if (Stack != 0)
            {
                IncrementStats(_stats, Stack, 0);
            }

            _statsOn = true;
        }

        public void RemoveStats()
        {
            if (_stats == null)
            {
                return;
            }

            if (Stack != 0)
            {
                // Removes the full current amount: a diff of minus Stack, starting from Stack.
                IncrementStats(_stats, -Stack, Stack);
            }

            _statsOn = false;
        }

        /// <summary>
        /// Reads the first stat of this type. It returns 0 when the buff is inactive or has no such
        /// stat; for example, 2% over 3 stacks returns 6%.
        /// </summary>
        public double GetStat(WowStats statType)
        {
            if (_stats == null)
            {
                return 0.0;
            }

            foreach (var stat in _stats)
            {
                if (stat.Stat == statType)
                {
                    if (!IsActive)
                    {
                        return 0.0;
                    }

                    double value = stat.CurrentAmount;

                    if (_scalesWithStacks)
                    {
                        value *= Stack;
                    }

                    return value;
                }
            }

            return 0.0;
        }

        // diff is the difference in stacks from the last time we adjusted, OR the full value we're adding
        // keeping track of currentStacks independently from other mechanisms as it ended up looking weird,
        // there's too many ways the game calcs these things
        private void IncrementStats(SpellBuffStat[] statz, int diff, int currentStacks)
        {
            if (statz == null)
            {
                return;
            }

            // Self-type allies use the negated id, so their per-unit modifier entries stay apart
            // from an ally with the same positive id.
            int unitId = IsDebuff ? Target.Id : (IsAllyBuff ? (AllyTarget.Type == AllyTypes.Self ? -AllyTarget.Id : AllyTarget.Id) : (Pet?.Id ?? _sim.Player.Id));

            foreach (var stat in statz)
            {
                // The value carries the sign of the change. Example: an amount of 50 that scales
                // with stacks and a diff of -2 gives -100; without scaling, any negative diff
                // gives -50.
                var value = stat.CurrentAmount;

                if (_scalesWithStacks)
                {
                    value *= diff;
                }
                else if (diff < 0)
                {
                    value = -value;
                }

                if (stat.ModifiedEffects != null)
                {
                    for (int i = 0; i < stat.ModifiedEffects.Length; i++)
                    {
                        if (stat.CombineType == WowStatCombineTypes.Add)
                        {
                            // Additive effect modifiers move by the signed value for this unit.
                            stat.ModifiedEffects[i].IncrementExtra(stat.Stat, value, unitId);
                        }
                        else if (stat.CombineType == WowStatCombineTypes.Multiply)
                        {
                            if (_scalesWithStacks)
                            {
                                // For stacking multipliers the whole old product is removed and
                                // the whole new product added, because multipliers do not combine
                                // additively per stack. Example: 5% at 2 stacks going to 3 removes
                                // 10% and adds 15%.
                                stat.ModifiedEffects[i].RemoveMult(stat.Stat, stat.CurrentAmount * currentStacks, unitId);

                                // When the stack count drops to zero, nothing is re-added, so the
                                // multiplier is fully cleared.
                                if (currentStacks + diff > 0)
                                {
                                    stat.ModifiedEffects[i].AddMult(stat.Stat, stat.CurrentAmount * (currentStacks + diff), unitId);
                                }
                            }
                            else
                            {
                                // Without stack scaling, a removal passes the positive amount to
                                // RemoveMult.
                                if (diff < 0)
                                {
                                    stat.ModifiedEffects[i].RemoveMult(stat.Stat, -value, unitId);
                                }
                                else
                                {
                                    stat.ModifiedEffects[i].AddMult(stat.Stat, value, unitId);
                                }
                            }
                        }
                    }

                    // Effect-modifier stats never reach the unit or the spell lists.
                    continue;
                }

                // Without an included list the stat goes to the whole unit, and the excluded list,
                // if there is one, is then cancelled out spell by spell.
                if (_includedSpells == null)
                {
                    if (stat.CombineType == WowStatCombineTypes.Add)
                    {
                        if (IsDebuff)
                        {
                            // Tank stats carry the buff's id as a unique score, so the same buff
                            // does not stack from several sources.
                            var uniqueScore = _sim.Player.IsTank() && _sim.Player.TankStats.Contains(stat.Stat) ? UniqueId : 0;
                            Target.IncrementExtra(stat.Stat, value, uniqueScore);
                        }
                        else if (IsAllyBuff)
                        {
                            // Ally and pet additive stats carry no unique score.
                            AllyTarget.IncrementExtra(stat.Stat, value);
                        }
                        else if (Pet != null)
                        {
                            Pet.IncrementExtra(stat.Stat, value);
                        }
                        else
                        {
                            var uniqueScore = _sim.Player.IsTank() && _sim.Player.TankStats.Contains(stat.Stat) ? UniqueId : 0;
                            _sim.Player.IncrementExtra(stat.Stat, value, uniqueScore);
                        }
                    }
                    else if (stat.CombineType == WowStatCombineTypes.Rating)
                    {
                        var uniqueScore = _sim.Player.IsTank() && _sim.Player.TankStats.Contains(stat.Stat) ? UniqueId : 0;
                        _sim.Player.IncrementExtraRating(stat.Stat, value, uniqueScore);
                    }
                    else if (stat.CombineType == WowStatCombineTypes.Multiply)
                    {
                        if (_scalesWithStacks)
                        {
                            // Same whole-product swap as for effect modifiers, applied to the
                            // carrying unit.
                            RemoveUnitMult(stat.Stat, stat.CurrentAmount * currentStacks);

                            if (currentStacks + diff > 0)
                            {
                                AddUnitMult(stat.Stat, stat.CurrentAmount * (currentStacks + diff));
                            }
                        }
                        else
                        {
                            if (diff < 0)
                            {
                                RemoveUnitMult(stat.Stat, -value);
                            }
                            else
                            {
                                AddUnitMult(stat.Stat, value);
                            }
                        }
                    }

                    if (_excludedSpells != null)
                    {
                        for (int i = 0; i < _excludedSpells.Length; i++)
                        {
                            if (stat.CombineType == WowStatCombineTypes.Add)
                            {
                                // Excluded spells receive the opposite adjustment, so the
                                // unit-wide change is cancelled for them and only the remaining
                                // spells end up modified.
                                _excludedSpells[i].IncrementExtra(stat.Stat, -value, unitId);
                            }
                            else if (stat.CombineType == WowStatCombineTypes.Multiply)
                            {
                                if (_scalesWithStacks)
                                {
                                    // This mirrors the unit multiplier with add and remove
                                    // swapped, which undoes it for excluded spells.
                                    _excludedSpells[i].AddMult(stat.Stat, stat.CurrentAmount * currentStacks, unitId);

                                    if (currentStacks + diff > 0)
                                    {
                                        _excludedSpells[i].RemoveMult(stat.Stat, stat.CurrentAmount * (currentStacks + diff), unitId);
                                    }
                                }
                                else
                                {
                                    if (diff < 0)
                                    {
                                        _excludedSpells[i].AddMult(stat.Stat, -value, unitId);
                                    }
                                    else
                                    {
                                        _excludedSpells[i].RemoveMult(stat.Stat, value, unitId);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With an included list only those spells change; the unit itself is left
                    // alone.
                    for (int i = 0; i < _includedSpells.Length; i++)
                    {
                        if (stat.CombineType == WowStatCombineTypes.Add)
                        {
                            _includedSpells[i].IncrementExtra(stat.Stat, value, unitId);
                        }
                        else if (stat.CombineType == WowStatCombineTypes.Multiply)
                        {
                            if (_scalesWithStacks)
                            {
                                _includedSpells[i].RemoveMult(stat.Stat, stat.CurrentAmount * currentStacks, unitId);

                                if (currentStacks + diff > 0)
                                {
                                    _includedSpells[i].AddMult(stat.Stat, stat.CurrentAmount * (currentStacks + diff), unitId);
                                }
                            }
                            else
                            {
                                if (diff < 0)
                                {
                                    _includedSpells[i].RemoveMult(stat.Stat, -value, unitId);
                                }
                                else
                                {
                                    _includedSpells[i].AddMult(stat.Stat, value, unitId);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The unique score keys the multiplier to this buff for tank stats and for a healer's
        /// damage-taken multiplier; other stats use score 0.
        /// </summary>
        private void AddUnitMult(WowStats stat, double amt)
        {
            int uniqueScore;

            if (IsDebuff)
            {
                uniqueScore = _isTank && _sim.Player.TankStats.Contains(stat) ? UniqueId : 0;
                Target.AddMult(stat, amt, uniqueScore);
            }
            else if (IsAllyBuff)
            {
                // For healers, healing percent is tracked per buff object.
                AllyTarget.AddMult(stat, amt, _isHealer && stat == WowStats.DamageTakenMultiplier ? this : null);
            }
            else if (Pet != null)
            {
                Pet.AddMult(stat, amt);
            }
            else
            {
                // For the player, both the healer and the tank cases key the multiplier by
                // UniqueId.
                uniqueScore = (_isHealer && stat == WowStats.DamageTakenMultiplier) || (_isTank && _sim.Player.TankStats.Contains(stat)) ? UniqueId : 0;
                _sim.Player.AddMult(stat, amt, uniqueScore);
            }
        }

        /// <summary>
        /// Uses the same keys as AddUnitMult, so each removal matches the multiplier it added.
        /// </summary>
        private void RemoveUnitMult(WowStats stat, double amt)
        {
            int uniqueScore;

            if (IsDebuff)
            {
                uniqueScore = _isTank && _sim.Player.TankStats.Contains(stat) ? UniqueId : 0;
                Target.RemoveMult(stat, amt, uniqueScore);
            }
            else if (IsAllyBuff)
            {
                AllyTarget.RemoveMult(stat, amt, _isHealer && stat == WowStats.DamageTakenMultiplier ? this : null);
            }
            else if (Pet != null)
            {
                Pet.RemoveMult(stat, amt);
            }
            else
            {
                uniqueScore = (_isHealer && stat == WowStats.DamageTakenMultiplier) || (_sim.Player.IsTank() && _sim.Player.TankStats.Contains(stat)) ? UniqueId : 0;
                _sim.Player.RemoveMult(stat, amt, uniqueScore);
            }
        }

        private string GetUnitName()
        {
            // Returns "self" unless the buff has an NPC target, an ally target or a pet, checked
            // in that order.
            var name = "self";

            if (Target != null)
            {
                name = Target.ToString();
            }
            else if (AllyTarget != null)
            {
                name = AllyTarget.Name;
            }
            else if (Pet != null)
            {
                name = Pet.Name;
            }

            return name;
        }

        private void Ramp()
        {
            if (!IsActive)
            {
                return;
            }

            TakeSnapshot();

            var extraDelay = 0;
            // One ramp step moves by the per-application amount.
            var stacks = GetStacksPerApplication();

            switch (_rampPattern)
            {
                case RampPatterns.Up:
                    // An Up ramp at max returns without rescheduling, which ends the ramp.
                    if (Stack >= _maxStacks)
                    {
                        return;
                    }

                    AddStacks(stacks);
                    break;
                case RampPatterns.Down:
                    // A Down ramp goes through RemoveStacks, which removes the buff once the count
                    // reaches zero.
                    RemoveStacks(stacks);
                    break;
                case RampPatterns.UpThenDown:
                case RampPatterns.DownThenUp:
                    if (_rampingUp)
                    {
                        // Reaching max flips the direction, and the ramp delay is applied before
                        // the next step.
                        if (Stack + stacks >= _maxStacks)
                        {
                            // Example: 4 stacks, a step of 1 and a max of 5 flip the direction and
                            // add the last stack; the next step waits the interval plus the delay.
                            _rampingUp = false;
                            extraDelay = _sim.ExecuteIntFormula(_funcRampDelayMs);
                        }

                        AddStacks(stacks);
                    }
                    else
                    {
                        var adjustAmount = stacks;

                        // At the floor, the pattern reverses direction and the step is trimmed, so
                        // the stack count stops exactly at minStacks. A ramp delay is also added.
                        if (Stack - adjustAmount <= _minStacks)
                        {
                            _rampingUp = true;
                            // Example: 3 stacks, a step of 2 and a minimum of 2 give a step
                            // trimmed to 1, leaving 2 stacks, and the pattern turns upward.
                            adjustAmount = Stack - _minStacks;
                            extraDelay = _sim.ExecuteIntFormula(_funcRampDelayMs);
                        }

                        RemoveStacks(adjustAmount);
                    }

                    break;
                default:
                    throw new NotImplementedException();
            }

            // if ramping ended, do nothing
            if (!IsActive
                || (_rampPattern == RampPatterns.Up && Stack >= _maxStacks) // (redundant check if going up and hit max or
                || (_rampPattern == RampPatterns.Down && Stack <= _minStacks)) // down and hit min)
            {
                return;
            }

            // With refresh-on-ramp, every step restarts the full duration and closes the current
            // report span.
            if (_refreshOnRamp)
            {
                if (IsReportEnabled && !IsPermanent)
                {
                    ReportRow.Total += _sim.CurrentTimeMs - _appliedMs;
                }

                _appliedMs = _sim.CurrentTimeMs;

                _finishMs = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcDurationMs);
                _sim.RescheduleTask(_durationTask, _finishMs);

                UpdateState(updateDependents: true);

                if (_sim.IsLoggingEnabled)
                {
                    LogAura(SpellAuraEventType.Refresh);
                }
            }

            // The next step is scheduled after the interval plus any turning delay from this step.
            _sim.ScheduleTask(_rampTask, _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcRampIntervalMs) + extraDelay);
        }

        /// <summary>
        /// Logs an aura event on the unit carrying this buff, with the time it has left.
        /// </summary>
        private void LogAura(SpellAuraEventType type, int amount = 0)
        {
            // The event is logged against the unit that carries the buff: the NPC, the ally, the
            // pet or the player.
            int targetId = IsDebuff ? Target.Id : (IsAllyBuff ? AllyTarget.Id : (Pet?.Id ?? _sim.Player.Id));
            LogEvent(new SpellAuraEvent
            {
                AuraEventType = type,
                IsDebuff = IsDebuff,
                Stacks = Stack,
                Amount = amount
            }, -1, targetId, SpellTypes.Spell, GetTimeRemainingSec().ToString("F1") + "s left");
        }

        /// <summary>
        /// The row is looked up on first use and cached until the next reset.
        /// </summary>
        private FightReportRow ReportRow
        {
            get
            {
                if (_row == null)
                {
                    if (IsDebuff)
                    {
                        // The report row is keyed by the first unit of this NPC type or pet name,
                        // so duplicates of it share one row.
                        _row = _sim.Data.GetDebuffRow(_sim.NpcToFirstUnitId[Target.NpcId], Identifier.Id);
                    }
                    else if (IsAllyBuff)
                    {
                        // Ally and player rows are keyed by their own id.
                        _row = _sim.Data.GetBuffRow(AllyTarget.Id, Identifier.Id);
                    }
                    else if (Pet != null)
                    {
                        _row = _sim.Data.GetBuffRow(_sim.PetToFirstUnitId[Pet.Name], Identifier.Id);
                    }
                    else
                    {
                        _row = _sim.Data.GetBuffRow(_sim.Player.Id, Identifier.Id);
                    }
                }

                return _row;
            }
        }

        /// <summary>
        /// A frozen copy of the state at the snapshot cutoff; it is read in place of live state
        /// while that cutoff holds.
        /// </summary>
        private class BuffSnapshot
        {
            public int TimeMs;
            public bool IsActive;
            public int Stack;
            public int TimeRemainingMs;
            public SpellBuffStat[] Stats;
        }

        private class SpellBuffStat
        {
            public WowStats Stat;
            public WowStatCombineTypes CombineType;
            public int AmountFunc; // formula
            public double CurrentAmount; // last computed
            public bool Recalculate; // whether to refresh the amount every time the buff is updated
            /// <summary>
            /// Set only for effect-modifier stats when specific spells are chosen; otherwise null.
            /// </summary>
            public BuffableEffectBase[] ModifiedEffects;

            /// <summary>
            /// A shallow copy, so each unit keeps its own amount while sharing the ModifiedEffects
            /// array.
            /// </summary>
            public SpellBuffStat Clone()
            {
                return (SpellBuffStat)MemberwiseClone();
            }
        }

        private class RemoveBuffTask : WowSimulatorTask
        {
            private BuffEffect _effect;

            public RemoveBuffTask(WowSimulator sim, BuffEffect effect)
                : base(sim)
            {
                _effect = effect;
                _unpredictable = true;
            }

            public override void OnExecute()
            {
                // The current source, NPC, ally and spell slot are saved so the scheduler's
                // context is unchanged after this task.
                var source = _sim.CurrentSourceTask;
                var npc = _sim.CurrentNpcTask;
                var ally = _sim.CurrentAllyTask;
                var slot = _sim.SpellSlotValue;

                // The scheduler's context is swapped to the buff's unit and restored after the
                // removal, so the removal runs against the right unit.
                _sim.SpellSlotValue = _effect._slot;

                if (_effect.IsDebuff)
                {
                    // Debuffs run with their creating source and their NPC as target; ally buffs
                    // run with their source and ally; other buffs run with their pet, or with null
                    // for the player.
                    _sim.SetSource(_effect.Source);
                    _sim.SetTarget(_effect.Target);
                }
                else if (_effect.IsAllyBuff)
                {
                    _sim.SetSource(_effect.Source, true);
                    _sim.SetAlly(_effect.AllyTarget);
                }
                else
                {
                    _sim.SetSource(_effect.Pet, true);
                }

                // fromExecute is true, since this task is the one running and has nothing to
                // cancel.
                _effect.RemoveInternal(true, false);

                _sim.SetSource(source);
                _sim.SetTarget(npc);
                _sim.SetAlly(ally);
                _sim.SpellSlotValue = slot;
            }

            public override void Reset()
            {
            }
        }

        private class RampTask : WowSimulatorTask
        {
            private BuffEffect _effect;

            public RampTask(WowSimulator sim, BuffEffect effect)
                : base(sim)
            {
                _effect = effect;
                _unpredictable = true;
            }

            public override void OnExecute()
            {
                // Same context swap and restore as the removal task, around a single ramp step.
                var source = _sim.CurrentSourceTask;
                var npc = _sim.CurrentNpcTask;
                var ally = _sim.CurrentAllyTask;
                var slot = _sim.SpellSlotValue;

                _sim.SpellSlotValue = _effect._slot;

                if (_effect.IsDebuff)
                {
                    _sim.SetSource(_effect.Source);
                    _sim.SetTarget(_effect.Target);
                }
                else if (_effect.IsAllyBuff)
                {
                    _sim.SetSource(_effect.Source, true);
                    _sim.SetAlly(_effect.AllyTarget);
                }
                else
                {
                    _sim.SetSource(_effect.Pet, true);
                }

                // Ramp schedules the next step itself when the ramp continues.
                _effect.Ramp();

                _sim.SetSource(source);
                _sim.SetTarget(npc);
                _sim.SetAlly(ally);
                _sim.SpellSlotValue = slot;
            }

            public override void Reset()
            {
            }
        }
    }
}
