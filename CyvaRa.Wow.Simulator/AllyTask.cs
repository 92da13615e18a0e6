/*
 * Models one friendly unit in the healing simulation, holding its health, max health, heal absorb,
 * shields, buffs, HoTs, debuffs and damage-taken multipliers. Hurt takes raw damage through
 * reductions, credits the prevented part as healing to the sources that caused it, fires damage
 * procs, drains shields and handles death with a resurrection scheduled 3000 ms later. Heal spends
 * any heal absorb first, then caps health at max and returns the overhealing. Every health change
 * ends in UpdateInjuredState, which keeps the simulator's injured flags current and keeps this
 * ally in place in a list sorted by health percent. Buff and HoT updates pack stack counts into
 * BuffKey, and a separate copy is kept as it stood at the snapshot cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Effects;

namespace CyvaRa.Wow.Simulator
{
    partial class AllyTask : WowSimulatorTask
    {
        public int Id;
        public string Name;
        public Input.AllyTypes Type;
        /// <summary>
        /// Set only through SetDistance, which also tells the simulator to reposition the ally.
        /// </summary>
        public double DistanceYd { get; private set; }
        public double GroupingDistanceYd { get; private set; }

        /// <summary>
        /// Average healing per second over the whole fight, for example 1,200,000 healing in a 300
        /// second fight gives 4000.
        /// </summary>
        public double Hps { 
            get
            {
                return Healing / _sim.FightDurationSec();
            }
        }

        /// <summary>
        /// Flat additions per stat; a stat with no entry reads as 0 through StatExtra.
        /// </summary>
        private Dictionary<WowStats, double> _additional = new Dictionary<WowStats, double>();
        /// <summary>
        /// Running product of (1 + val) factors per stat; a stat with no entry reads as 1 through
        /// StatMultiplier.
        /// </summary>
        private Dictionary<WowStats, double> _multipliers = new Dictionary<WowStats, double>();
        /// <summary>
        /// Raw reduction value of each buff that changed a multiplier, keyed the same way as
        /// _buffs, so Hurt can split prevented damage among those buffs.
        /// </summary>
        private Dictionary<ulong, double> _drMultipliers = new Dictionary<ulong, double>();
        /// <summary>
        /// Keyed "spellId_sourceId"; Hurt splits the key on '_' to recover both numbers, so the
        /// format must stay in step with that parsing.
        /// </summary>
        private Dictionary<string, double> _healerTaskDrMultipliers = new Dictionary<string, double>();

        public HashSet<SpellAction> ChannelingSpells;

        /// <summary>
        /// The same packing (UniqueId in the low bits, SourceId shifted left by 30) is built in
        /// AddMult, RemoveMult, AddBuff and GetBuff, so keys match across all four.
        /// </summary>
        private readonly Dictionary<ulong, BuffEffect> _buffs = new Dictionary<ulong, BuffEffect>(); // key is 30bits of source id and 30bits of unique id
        private readonly Dictionary<string, Dictionary<int, HotEffect>> _hots = new Dictionary<string, Dictionary<int, HotEffect>>(); // first key is effect name, second is source ID
        /// <summary>
        /// Holds names only, so adding a debuff twice and removing it once clears it.
        /// </summary>
        private readonly HashSet<string> _allyDebuffs = new HashSet<string>();
        public readonly HashSet<IShield> Shields = new HashSet<IShield>();
        /// <summary>
        /// Subset of Shields that are removed at the end of every TryShields call.
        /// </summary>
        private readonly HashSet<IShield> _singleUseShields = new HashSet<IShield>();

        public ulong BuffKey; // Unique key representing the 16 tracked buff stack amounts (4 bits each)
        /// <summary>
        /// Copy of BuffKey frozen at the snapshot cutoff; _snapshotMs records which cutoff it
        /// belongs to, and int.MinValue means none has been recorded yet.
        /// </summary>
        private ulong _snapshotBuffKey;
        private int _snapshotMs;

        internal AllyTask PreviousAlly;
        internal AllyTask NextAlly;
        internal bool InAllyList;

        /// <summary>
        /// Links in the simulator's list ordered by ascending health percent, with FirstAllyHp the
        /// lowest and LastAllyHp the highest; UpdateInjuredState and RemoveFromHpList maintain
        /// them.
        /// </summary>
        internal AllyTask PreviousByHp;
        internal AllyTask NextByHp;

        private double _health;
        private double _maxHealth;
        /// <summary>
        /// Healing that must be used up by Heal before any of it restores health.
        /// </summary>
        private double _healAbsorb;
        public bool IsDead;

        public double Healing;
        public double CustomValue;
        public Input.BossAllyJson Json;


        /// <summary>
        /// Created on first death and reused for every later death.
        /// </summary>
        private ScheduleActionTask _rezTask;

        public AllyTask(WowSimulator sim, int id, Input.BossAllyJson json, WowSimulatorParameters parameters) : base(sim)
        {
            Id = id;
            Name = json.Name;
            Type = json.Type;
            Json = json;
            GroupingDistanceYd = json.GroupingDistanceYd;

            var ilvl = parameters.AllyItemLevel;
            // A non-positive item level is rejected because max health is derived from it.
            if (ilvl <= 0)
                throw new ChillFormatException("No ally item level was specified.");
            // Tanks and off tanks get the 1.6x health factor in CalculateMaxHealth.
            _maxHealth = CalculateMaxHealth(ilvl, Type == Input.AllyTypes.Tank || Type == Input.AllyTypes.OffTank, sim);
        }

        /// <summary>
        /// Clamps the item level, takes stamina from the standard stat allocation for the simulated
        /// character's sub spec, adds 1017 and multiplies by 20. For example, 10,000 stamina gives
        /// (10,000 + 1017) * 20 = 220,340, and a tank gets 220,340 * 1.6 = 352,544.
        /// </summary>
        public static double CalculateMaxHealth(int ilvl, bool isTank, WowSimulator sim)
        {
            ilvl = Math.Min(ilvl, 1285); // Our formula only goes up to 1285
            var alloc = StatConstants.GetStandardAlloc(sim.Character.SubSpec, ilvl, false, sim.DataProvider);
            double result = (alloc[WowStats.Stamina] + 1017.0) * 20.0;
            if (isTank)
                result *= 1.6;
            return result;
        }

        /// <summary>
        /// Restores per-run state. The buff and HoT dictionaries are kept and their effects reset
        /// instead of being cleared, so effect objects registered earlier stay attached across
        /// runs.
        /// </summary>
        public override void Reset()
        {
            Healing = 0;
            Shields.Clear();
            _singleUseShields.Clear();
            if (Type == Input.AllyTypes.Self)
                _maxHealth = _sim.Player.MaxHealth(); // The player might be increasing or decreasing their max hp
            _health = _maxHealth;
            _healAbsorb = 0;
            IsDead = false;
            if (_rezTask != null)
                _rezTask.Reset();

            ChannelingSpells = new HashSet<SpellAction>();

            _additional.Clear();
            _multipliers.Clear();
            _drMultipliers.Clear();
            _healerTaskDrMultipliers.Clear();

            foreach (var buff in _buffs.Values)
                buff.Reset();

            foreach( var dict in _hots.Values )
                foreach( var hot in dict.Values )
                    hot.Reset();

            BuffKey = 0;
            _snapshotBuffKey = 0;
            // int.MinValue matches no cutoff, so GetSnapshotBuffKey returns the live BuffKey until
            // UpdateBuff or UpdateHot records a snapshot.
            _snapshotMs = int.MinValue;

            _allyDebuffs.Clear();

            // Only this ally's own hp-list links are cleared; its neighbours and the simulator's
            // FirstAllyHp and LastAllyHp are not touched here.
            PreviousByHp = null;
            NextByHp = null;
        }

        public override void OnExecute()
        {
            if (_sim.IsLoggingEnabled)
            {
                _sim.LogInfoEvent("+Ally", $"{Json.Title} {Id}, {DistanceYd}yd away");
            }
            if (_sim.IsReportEnabled)
                _sim.Data.UnitDurationMs.IncrementItem(Id, _sim.DurationMs);
        }

        public void SetDistance(double yd)
        {
            // The distance is stored before MoveAlly runs so the simulator reads the new value.
            DistanceYd = yd;
            _sim.MoveAlly(this);
        }

        public override string ToString()
        {
            return Json.Title + " " + Id;
        }

        public double StatExtra(WowStats stat)
        {
            _additional.TryGetValue(stat, out var val);
            return val;
        }

        /// <summary>
        /// A stored value of 0 is treated as missing, so the neutral multiplier 1 is returned.
        /// </summary>
        public double StatMultiplier(WowStats stat)
        {
            _multipliers.TryGetValue(stat, out var val);
            if( val != 0 )
                return val;
            return 1;
        }

        public void IncrementExtra(WowStats stat, double val)
        {
            _additional.IncrementItem(stat, val);
        }

        /// <summary>
        /// Multiplies the current factor by (1 + val). For example, DamageTakenMultiplier with val
        /// -0.2 and then -0.1 becomes 0.8 * 0.9 = 0.72. RemoveMult divides by the same factor, so
        /// the add and the remove must pass the same val to return to the previous value.
        /// </summary>
        public void AddMult(WowStats stat, double val, BuffEffect effect = null)
        {
            _multipliers[stat] = StatMultiplier(stat) * ( 1.0 + val );
            if( effect != null ) // Used for showing the dr values
            {
                ulong buffId = (ulong)(uint)effect.UniqueId | ((ulong)(uint)effect.SourceId << 30);
                _drMultipliers[buffId] = val;
            }
        }

        public void RemoveMult(WowStats stat, double val, BuffEffect effect = null)
        {
            _multipliers[stat] = StatMultiplier(stat) / (1.0 + val);
            if (effect != null) // Used for showing the dr values
            {
                ulong buffId = (ulong)(uint)effect.UniqueId | ((ulong)(uint)effect.SourceId << 30);
                _drMultipliers.Remove(buffId);
            }
        }

        /// <summary>
        /// Only records the value used to attribute prevented damage in Hurt's report; it does not
        /// change _multipliers.
        /// </summary>
        public void AddHealerTaskDrMult(int spellId, int sourceId, double val)
        {
            string key = spellId + "_" + sourceId;
            _healerTaskDrMultipliers[key] = val;
        }
        public void RemoveHealerTaskDrMult(int spellId, int sourceId)
        {
            string key = spellId + "_" + sourceId;
            _healerTaskDrMultipliers.Remove(key);
        }

        /// <summary>
        /// Registers the effect, replacing any effect with the same source and unique id. BuffKey
        /// is not changed here; UpdateBuff does that.
        /// </summary>
        public void AddBuff(BuffEffect effect)
        {
            ulong id = (ulong)(uint)effect.UniqueId | ((ulong)(uint)effect.SourceId << 30);
            _buffs[id] = effect;
        }

        /// <summary>
        /// Only effects with a CacheBit take part. Each effect owns a bit field: the field is
        /// cleared with CacheBitMask and then the stack count is shifted into it, so with CacheBit
        /// 8 and 3 stacks the field holds 3 &lt;&lt; 8 = 0x300. When a cutoff is active, the first
        /// update after a new cutoff copies BuffKey into the snapshot before changing it. The
        /// snapshot field is read through GetIsActive and GetStacks with UseSnapshots forced on,
        /// and the flag is restored afterwards so the caller's mode is kept.
        /// </summary>
        public void UpdateBuff(BuffEffect effect)
        {
            if (effect.CacheBit != -1)
            {
                // Update snapshot buff key which will be used by damage calcs
                if (_sim.SnapshotCutoffMs > 0)
                {
                    if (_snapshotMs != _sim.SnapshotCutoffMs)
                    {
                        _snapshotBuffKey = BuffKey;
                        _snapshotMs = _sim.SnapshotCutoffMs;
                    }
                    bool isSnapshot = _sim.UseSnapshots;
                    _sim.UseSnapshots = true; // This is a brand new event, so it's not from the past

                    _snapshotBuffKey &= ~effect.CacheBitMask;
                    if (effect.GetIsActive())
                        _snapshotBuffKey |= ((ulong)effect.GetStacks()) << effect.CacheBit;

                    _sim.UseSnapshots = isSnapshot;
                }
                // Update the current buff key
                BuffKey &= ~effect.CacheBitMask;
                if (effect.IsActive)
                    BuffKey |= ((ulong)effect.Stack) << effect.CacheBit;
                // If no snapshot just immediately update it
                if (_sim.SnapshotCutoffMs <= 0)
                    _snapshotBuffKey = BuffKey;
            }
        }

        // Get the buffs for this unit as they were before the cutoff used in preprocessing
        public ulong GetSnapshotBuffKey()
        {
            // With no cutoff, or with no snapshot taken for the current cutoff, the live BuffKey
            // is the answer.
            return _sim.SnapshotCutoffMs <= 0 || _snapshotMs != _sim.SnapshotCutoffMs ? BuffKey : _snapshotBuffKey;
        }

        public BuffEffect GetBuff(int sourceId, int uniqueId)
        {
            ulong id = (ulong)(uint)uniqueId | ((ulong)(uint)sourceId << 30);
            // Returns null when no buff is registered under that source and unique id.
            _buffs.TryGetValue(id, out var val);
            return val;
        }

        public IEnumerable<BuffEffect> GetBuffs()
        {
            return _buffs.Values;
        }

        public void AddHot(int sourceId, HotEffect effect)
        {
            // GetOrAdd creates the per-name dictionary on first use; a HoT from the same source
            // under the same name replaces the old one.
            _hots.GetOrAdd(effect.Name)[sourceId] = effect;
        }

        /// <summary>
        /// Packs HoT stacks into the same BuffKey and snapshot as UpdateBuff, so a HoT and a buff
        /// given the same CacheBit would overwrite each other's field.
        /// </summary>
        public void UpdateHot(HotEffect effect)
        {
            if (effect.CacheBit != -1)
            {
                // Update snapshot buff key which will be used by damage calcs
                if (_sim.SnapshotCutoffMs > 0)
                {
                    if (_snapshotMs != _sim.SnapshotCutoffMs)
                    {
                        _snapshotBuffKey = BuffKey;
                        _snapshotMs = _sim.SnapshotCutoffMs;
                    }
                    bool isSnapshot = _sim.UseSnapshots;
                    _sim.UseSnapshots = true; // This is a brand new event, so it's not from the past

                    _snapshotBuffKey &= ~effect.CacheBitMask;
                    if (effect.GetIsActive())
                        _snapshotBuffKey |= ((ulong)effect.GetStacks()) << effect.CacheBit;

                    _sim.UseSnapshots = isSnapshot;
                }
                // Update the current buff key
                BuffKey &= ~effect.CacheBitMask;
                if (effect.IsActive)
                    BuffKey |= ((ulong)effect.Stack) << effect.CacheBit;
                // If no snapshot just immediately update it
                if (_sim.SnapshotCutoffMs <= 0)
                    _snapshotBuffKey = BuffKey;
            }
        }

        /// <summary>
        /// Any active copy from any source counts here, while HotStack, HotRemainingSec and
        /// CanRefreshHot look only at the current source's copy, whether it is active or not.
        /// </summary>
        public bool HasHot(string name)
        {
            return GetBestMatchingHot(name) != null;
        }
        public int HotStack(string name)
        {
            var hot = GetHot(name);
            return hot == null ? 0 : hot.GetStacks();
        }
        public double HotRemainingSec(string name)
        {
            var hot = GetHot(name);
            return hot == null ? 0 : hot.GetTimeRemainingSec();
        }

        public bool CanRefreshHot(string name)
        {
            var hot = GetHot(name);
            // With no copy from the current source there is nothing blocking a new application, so
            // this returns true.
            return hot == null || hot.CanRefresh();
        }

        public HotEffect GetHot(int sourceId, string name)
        {
            if (_hots.TryGetValue(name, out var item))
            {
                item.TryGetValue(sourceId, out var val);
                return val;
            }
            return null;
        }

        private HotEffect GetHot(string name)
        {
            // Uses the task currently acting as source, or the player when none is set.
            int sourceId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
            return GetHot(sourceId, name);
        }

        public IEnumerable<HotEffect> GetHots()
        {
            foreach (var effectPerSource in _hots.Values)
                foreach (var effect in effectPerSource.Values)
                    yield return effect;
        }

        /// <summary>
        /// Prefers the current source's active copy; otherwise returns the first active copy in
        /// dictionary enumeration order, or null.
        /// </summary>
        private HotEffect GetBestMatchingHot(string name)
        {
            if (_hots.TryGetValue(name, out var item))
            {
                int sourceId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
                if (item.TryGetValue(sourceId, out var val) && val.GetIsActive())
                    return val;
                foreach (var hot in item.Values)
                    if (hot.GetIsActive())
                        return hot;
            }
            return null;
        }

        public void AddAllyDebuff(string name)
        {
            _allyDebuffs.Add(name);
        }

        public void RemoveAllyDebuff(string name)
        {
            _allyDebuffs.Remove(name);
        }

        public bool HasAllyDebuff(string name)
        {
            return _allyDebuffs.Contains(name);
        }

        public double HealthPercent()
        {
            // Fraction from 0 to 1 that orders the hp list; it is not multiplied by 100.
            return _health / _maxHealth;
        }

        public double Health()
        {
            return _health;
        }

        public double MaxHealth()
        {
            return _maxHealth;
        }

        /// <summary>
        /// Copies the player's health and max health into this ally, then re-sorts it in the hp
        /// list.
        /// </summary>
        public void SyncWithPlayer()
        {
            _health = _sim.Player.Health();
            _maxHealth = _sim.Player.MaxHealth();
            UpdateInjuredState();
        }

        /// <summary>
        /// Returns overhealing, not healing done. With 5000 absorb left, a 3000 heal leaves 2000
        /// absorb, restores nothing and returns 0. An 8000 heal clears the absorb and applies 3000.
        /// A heal exactly equal to the remaining absorb takes the else branch, clears the absorb
        /// and applies 0.
        /// </summary>
        public double Heal(double hp)
        {
            if( _healAbsorb > 0)
            {
                if (hp < _healAbsorb) // Heals up to and including the threshold amount are all absorbed
                {
                    _healAbsorb -= hp; // Reduce heal absorb remaining
                    if (_sim.IsLoggingEnabled)
                        LogInfoEvent("HAbs", $"{hp:F0} heal absorbed, {_healAbsorb:F0} remaining");
                    return 0.0; // The overhealing amount is now 0, as all the healing was aborbed
                }
                else // Above the threshold heal, the absorb will wear off and everything will be normal
                {
                    if (_sim.IsLoggingEnabled)
                        LogInfoEvent("-HAbs", $"{_healAbsorb:F0} heal absorbed, removed");
                    hp -= _healAbsorb; // Reduce the excess amount of the effective healing (accounting for absorb)
                    _healAbsorb = 0; // Remove all remaining threshold
                }
            }

            // At 90,000 of 100,000 health, a 15,000 heal gives overhealing 5000 and health
            // 100,000; only the overhealing is rounded.
            double overhealing = Math.Round(Math.Max(0, _health + hp - _maxHealth));
            _health = Math.Min(_health + hp, _maxHealth);
            UpdateInjuredState();
            return overhealing;
        }

        /// <summary>
        /// Absorbs stack additively with any amount already remaining.
        /// </summary>
        public void AddHealAbsorb(double amount)
        {
            _healAbsorb += amount;
            if (_sim.IsLoggingEnabled)
                LogInfoEvent("+HAbs", $"{amount:F0} heal absorption added, {_healAbsorb:F0} remaining");
        }

        /// <summary>
        /// Logs damage a reduction prevented as healing from its source to this ally.
        /// </summary>
        private void LogHealFromReduction(int amount, int sourceId, int spellId)
        {
            // Logs the prevented damage as a heal from the reducing source to this ally.
            _sim.Log.Add(new SpellHealEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = sourceId,
                TargetId = Id,
                SpellId = spellId,
                Type = SpellTypes.Spell,
                Amount = amount
            });
            // LogInfo is keyed by the index of the last log entry, so this must run right after
            // the Add above.
            _sim.LogInfo[_sim.Log.Count - 1] = "damage prevented";
        }

        private void LogInfoEvent(string result, string info)
        {
            // This adds a dummy event with a hacky custom info
            var e = new BaseEvent()
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                TargetId = Id
            };
            _sim.Log.Add(e);
            // The result tag and the text are joined by "__" in the info string.
            _sim.LogInfo[_sim.Log.Count - 1] = result + "__" + info;
        }

        /// <summary>
        /// Returns the damage actually taken after reductions, shields and death prevention; a dead
        /// ally takes 0. The original amount is kept so the prevented part can be credited as
        /// healing.
        /// </summary>
        public double Hurt( double amount, bool skipReductions, string label = null )
        {
            if (IsDead)
                return 0;

            double orig = amount;

            // Used for vens only
            double versMult = 1.0;
            // With skipReductions nothing is scaled, so no healing is credited. For the self ally
            // the player's own multiplier and the versatility formula also apply: 100,000 * 0.9 *
            // 0.95 * 0.8 = 68,400 taken, so 31,600 is prevented.
            if( !skipReductions )
            {
                if (Type == Input.AllyTypes.Self)
                {
                    amount *= _sim.Player.StatMultiplier(WowStats.DamageTakenMultiplier);
                    versMult = _sim.ExecuteDoubleFormula(_sim.VersFunc);
                }
                amount *= versMult * StatMultiplier(WowStats.DamageTakenMultiplier); // use multiplier from buffs
            }
            
            // Calculate healing from vers reduction
            if ( amount < orig )
            {
                double vheal = orig - amount;
                _sim.Healing += vheal;
                Healing += vheal;

                if (_sim.IsReportEnabled)
                {
                    var sources = new List<BuffEffect>();
                    var sourceAbilities = new List<string>();
                    var sourceVals = new List<double>();
                    double totalVal = 0;

                    // Each source gets a weight equal to its reduction fraction (1 - versMult for
                    // versatility, -val for buffs and healer tasks), and the prevented amount is
                    // split in proportion to those weights. For example, weights 0.05, 0.2 and 0.1
                    // sum to 0.35, so versatility gets 31,600 * 0.05 / 0.35, about 4514.
                    if (versMult != 1)
                    {
                        sources.Add(null);
                        sourceAbilities.Add(null);
                        sourceVals.Add(1.0 - versMult);
                        totalVal = 1.0 - versMult;
                    }
                    foreach (var effect in _drMultipliers)
                    {
                        // Buffs that are no longer registered in _buffs are left out of the split.
                        if (_buffs.TryGetValue(effect.Key, out var val))
                        {
                            sources.Add(val);
                            sourceAbilities.Add(null);
                            sourceVals.Add(-effect.Value);
                            totalVal += -effect.Value;
                        }
                    }
                    if (Type == Input.AllyTypes.Self)
                    {
                        foreach (var effect in _sim.Player.GetTankMultBuff(WowStats.DamageTakenMultiplier))
                        {
                            var source = _sim.Player.GetBuff(_sim.Player.Id, effect.Key);
                            sources.Add(source);
                            sourceAbilities.Add(null);
                            sourceVals.Add(-effect.Value);
                            totalVal += -effect.Value;
                        }
                    }
                    foreach (var effect in _healerTaskDrMultipliers)
                    {
                        sources.Add(null);
                        sourceAbilities.Add(effect.Key);
                        sourceVals.Add(-effect.Value);
                        totalVal += -effect.Value;
                    }

                    for ( int i = 0; i < sources.Count; i++)
                    {
                        double mult = sourceVals[i] / totalVal;
                        if( mult != 0 )
                        {
                            // Each share is rounded on its own by Convert.ToInt32, so the shares
                            // can differ slightly in sum from vheal.
                            int totalHeal = Convert.ToInt32(vheal * mult);
                            var source = sources[i];
                            if (source == null)
                            {
                                if (sourceAbilities[i] != null) // Healer task
                                {
                                    var arr = sourceAbilities[i].Split('_');
                                    int spellId = int.Parse(arr[0]);
                                    int healer = int.Parse(arr[1]);
                                    var report = _sim.Data.GetHealingRow(healer, Id, spellId);
                                    report.Total += totalHeal;
                                    report.Hit++;
                                    if (_sim.IsLoggingEnabled)
                                        LogHealFromReduction(totalHeal, healer, spellId);
                                }
                                else
                                {
                                    // Player's versatility
                                    var report = _sim.Data.GetHealingRow(_sim.Player.Id, Id, _sim.VersSpell.Id);
                                    report.Total += totalHeal;
                                    report.Hit++;
                                    if (_sim.IsLoggingEnabled)
                                        LogHealFromReduction(totalHeal, _sim.Player.Id, _sim.VersSpell.Id);
                                }
                            }
                            else
                            {
                                if (source.IsReportEnabled)
                                {
                                    // A buff with no Source is credited to the player; otherwise
                                    // the report uses the first unit id for the pet's name, while
                                    // the log below uses the source's own Id.
                                    int id = source.Source == null ? _sim.Player.Id : _sim.PetToFirstUnitId[source.Source.Name];
                                    var report = _sim.Data.GetHealingRow(id, Id, source.Identifier.Id);
                                    report.Total += totalHeal;
                                    report.Hit++;
                                }
                                if (_sim.IsLoggingEnabled)
                                    LogHealFromReduction(totalHeal, source.Source == null ? _sim.Player.Id : source.Source.Id, source.Identifier.Id);
                            }
                        }
                    }
                }
            }

            // Before-damage procs see the reduced amount and the original amount before shields
            // absorb anything.
            if (amount > 0)
                _sim.TryAllyDamageTakenProcs(ProcTriggerTypes.BeforeDamageTaken, amount, orig, label);
            // Absorb shields
            amount -= TryShields(amount, false, _sim);

            // Go down to 1 hp if everything is dead, for delayed deaths like drain souls / haunt
            if (amount > 0)
            {
                // The self ally's real health lives on the player, so it is read from there.
                double health = Type == Input.AllyTypes.Self ? _sim.Player.Health() : _health;
                // The lethal-hit handling runs only when before-death procs exist. The ally is
                // first put at 1 hp so those procs can act while it is still alive.
                if (health - amount <= 0 && _sim.HasAllyBeforeDeathProcs())
                {
                    if (Type == Input.AllyTypes.Self)
                    {
                        _sim.Player.AddHealth(1.0 - health);
                        _health = _sim.Player.Health();
                    }
                    else
                        _health = 1.0;
                    UpdateInjuredState();

                    // Trigger procs that occur before death
                    _sim.TryAllyDamageTakenProcs(ProcTriggerTypes.BeforeDeath, health, amount, label);

                    double newHealth = Type == Input.AllyTypes.Self ? _sim.Player.Health() : _health;
                    // Below 2 hp the procs did not save the ally, so the health before the hit is
                    // restored and the hit below is applied in full; otherwise the hit is
                    // cancelled.
                    if (newHealth < 2) // Assume we actually died
                    {
                        if (Type == Input.AllyTypes.Self)
                        {
                            _sim.Player.AddHealth(health - newHealth);
                            _health = _sim.Player.Health();
                        }
                        else
                            _health = health;
                        UpdateInjuredState();
                    }
                    else // We didn't actually die because of deadly effects
                    {
                        amount = 0;
                        if (_sim.IsLoggingEnabled)
                            _sim.LogInfoEvent("Nope", amount.ToString("F2") + " death prevented");
                    }
                }

                if (amount > 0)
                {
                    if (Type == Input.AllyTypes.Self)
                    {
                        // The self ally is capped at 1 hp here and is never marked dead by this
                        // method.
                        amount = Math.Min(amount, health - 1.0);
                        _sim.Player.AddHealth(-amount);
                        _health = _sim.Player.Health();
                    }
                    else
                    {
                        _health = Math.Max(0, _health - amount);
                        if( _health == 0 )
                        {
                            _sim.AllyDeaths++;
                            IsDead = true;

                            // The ally comes back 3000 ms after death through the reused task.
                            if (_rezTask == null)
                                _rezTask = new ScheduleActionTask(() => Rez(), _sim);
                            _sim.ScheduleTask(_rezTask, _sim.CurrentTimeMs + 3000);

                            if (_sim.IsReportEnabled)
                                _sim.Data.AllyDeaths.IncrementItem($"{Name} {Id}");
                            if (_sim.IsLoggingEnabled)
                                _sim.LogInfoEvent("+Dead", $"{Name} {Id} died");
                        }
                    }
                    UpdateInjuredState();
                    // If we went down to 1 hp due to ally damage taken, reduce mitigated amount to reflect only the true damage
                    amount = Math.Min(amount, health - _health);
                }
            }
            return amount;
        }

        private void Rez()
        {
            // Revives at 60% of max health, for example 60,000 of 100,000.
            _health = _maxHealth * 0.6;
            IsDead = false;
            UpdateInjuredState();
            if (_sim.IsLoggingEnabled)
                _sim.LogInfoEvent("+Rez", $"{Name} {Id} resurrected");
        }

        /// <summary>
        /// Updates the simulator's injured flag and moves only this ally within the hp list, on the
        /// basis that the rest of the list is already sorted in ascending order. If its percent
        /// rose above its next neighbour's, it walks forward to the first ally at or above it and
        /// is inserted before that ally, or becomes the tail. A drop is handled the same way
        /// walking backward. Ties do not move, and an ally whose links are both null is left where
        /// it is.
        /// </summary>
        private void UpdateInjuredState()
        {
            _sim.InjuredAllies[Id] = _health < _maxHealth;

            // This is our health percent
            double percent = HealthPercent();

            // Put this ally in the proper location on the 'hp linked list'
            if (NextByHp != null && NextByHp.HealthPercent() < percent)
            {
                // The walk starts two steps ahead, since the next ally is already known to be
                // lower.
                AllyTask task = NextByHp.NextByHp;
                while (task != null)
                {
                    if (task.HealthPercent() >= percent)
                    {
                        // Unlinking fixes the neighbours and the head or tail and clears this
                        // ally's links, so the new links must be set after it.
                        RemoveFromHpList();

                        PreviousByHp = task.PreviousByHp;
                        NextByHp = task;

                        task.PreviousByHp = this;

                        if (PreviousByHp == null)
                        {
                            _sim.FirstAllyHp = this;
                            break;
                        }
                        else
                        {
                            PreviousByHp.NextByHp = this;
                            break;
                        }
                    }
                    task = task.NextByHp;
                }

                // No ally ahead is at or above this percent, so this ally becomes the tail.
                if (task == null)
                {
                    RemoveFromHpList();

                    PreviousByHp = _sim.LastAllyHp;
                    if (_sim.LastAllyHp != null)
                        _sim.LastAllyHp.NextByHp = this;
                    else
                        _sim.FirstAllyHp = this;

                    _sim.LastAllyHp = this;
                    return;
                }
            }
            else if (PreviousByHp != null && PreviousByHp.HealthPercent() > percent)
            {
                // Mirror of the forward walk, looking for the nearest earlier ally at or below
                // this percent.
                AllyTask task = PreviousByHp.PreviousByHp;
                while ( task != null )
                {
                    if( task.HealthPercent() <= percent)
                    {
                        RemoveFromHpList();

                        PreviousByHp = task;
                        NextByHp = task.NextByHp;

                        task.NextByHp = this;

                        if (NextByHp == null)
                        {
                            _sim.LastAllyHp = this;
                            break;
                        }
                        else
                        {
                            NextByHp.PreviousByHp = this;
                            break;
                        }
                    }
                    task = task.PreviousByHp;
                }

                // No earlier ally is at or below this percent, so this ally becomes the head.
                if( task == null)
                {
                    RemoveFromHpList();

                    NextByHp = _sim.FirstAllyHp;
                    if (_sim.FirstAllyHp != null)
                        _sim.FirstAllyHp.PreviousByHp = this;
                    else
                        _sim.LastAllyHp = this;

                    _sim.FirstAllyHp = this;
                }
            }
        }

        /// <summary>
        /// Joins the neighbours to each other and moves the simulator's head or tail when this ally
        /// was at an end.
        /// </summary>
        private void RemoveFromHpList()
        {
            if (PreviousByHp != null)
                PreviousByHp.NextByHp = NextByHp;
            else
                _sim.FirstAllyHp = NextByHp;

            if (NextByHp != null)
                NextByHp.PreviousByHp = PreviousByHp;
            else
                _sim.LastAllyHp = PreviousByHp;

            PreviousByHp = null;
            NextByHp = null;
        }

        public void AddShield(IShield shield)
        {
            // The set ignores the same shield instance being added twice.
            Shields.Add(shield);
            if (shield.IsSingleUse)
                _singleUseShields.Add(shield);
        }

        public void RemoveShield(IShield shield)
        {
            Shields.Remove(shield);
            _singleUseShields.Remove(shield);
        }

        /// <summary>
        /// Each pass picks one shield. A guard or stagger shield wins outright, and if there are
        /// several the last one enumerated is used. Otherwise the smallest shield matching the
        /// damage type is picked, and failing that the smallest All shield. Passes continue until
        /// the damage is covered, no shield qualifies, or 1000 passes have been made. Returns the
        /// total absorbed.
        /// </summary>
        public double TryShields(double dmg, bool isPhysical, WowSimulator sim)
        {
            double absorbed = 0;
            int maxShields = 1000;
            while (Shields.Count > 0)
            {
                // First check for guard/stagger, then based on physical/magical damage if needed, then check the rest
                IShield shield = null;
                IShield defaultShield = null;

                foreach (var item in Shields)
                {
                    if (item.IsGuard)
                    {
                        defaultShield = item;
                        shield = item;
                    }
                    else if (item.IsStagger)
                    {
                        defaultShield = item;
                        shield = item;
                    }
                    else if (item.ShieldType == Input.ShieldTypes.All)
                    {
                        if (defaultShield == null || item.AmountRemaining < defaultShield.AmountRemaining)
                            defaultShield = item;
                    }
                    else if (isPhysical && item.ShieldType == Input.ShieldTypes.Physical ||
                        !isPhysical && item.ShieldType == Input.ShieldTypes.Magic)
                    {
                        // A typed shield replaces the current pick only when none is set or the
                        // current one is a smaller-priority typed shield with more remaining.
                        if (shield == null || !shield.IsGuard && !shield.IsStagger && item.AmountRemaining < shield.AmountRemaining)
                            shield = item;
                    }
                }

                shield = shield ?? defaultShield;
                if (shield == null)
                    break;

                // Do absorbs
                double absorbedByShield = shield.AbsorbDamage(dmg);
                absorbed += absorbedByShield;
                dmg = Math.Max(0, dmg - absorbedByShield);
                if (dmg <= 0) // All damage covered
                    break;

                // The pass limit bounds the loop when a drained shield stays in the set and keeps
                // being picked.
                maxShields--;
                if (maxShields <= 0)
                    break;
            }

            // Clean up single use shields
            if (_singleUseShields.Count > 0)
                foreach (var shield in _singleUseShields.ToList())
                    shield.Remove();

            return absorbed;
        }
    }
}
