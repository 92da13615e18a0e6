/*
 * Simulates NPC attacks against a tank player during a boss fight. Construction turns each
 * configured boss action into one BossAction clone per linked NPC, wraps it in a BossActionTask
 * and files it in that NPC's one-shot list or cyclic sequence in NpcActionState; StartNpc then
 * schedules those tasks. When a task runs, it deals damage, moves its NPC, flips aggro, or hands
 * off to a shared ExpireTask that handles casts, timed NPC multiplier buffs and periodic damage,
 * all of which feed DoDamage. DoDamage applies raw multipliers, mitigation, parry/dodge/block
 * rolls, procs, shields and death handling, and when reporting is on it splits the mitigated
 * amount across report sources. NextBigHitMs, AggroMs and LoseAggroMs walk the same sequences
 * ahead to estimate the time until a predictable big hit or an aggro change. Reset must run before
 * each iteration to restore multipliers and aggro and to allocate the lookahead sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;

namespace CyvaRa.Wow.Simulator
{
    /// <summary>
    /// Executing this task itself only fills the player's health. The boss work happens in the
    /// nested BossActionTask and ExpireTask instances it creates, which call back into DoDamage and
    /// read and write the shared fields here. Reset must run before any ExpireTask adds to the
    /// lookahead sets, because Reset is what allocates them.
    /// </summary>
    internal class BossTask : WowSimulatorTask
    {
        /// <summary>
        /// DoDamage treats a damage-taken multiplier buff or debuff with exactly this value as
        /// immunity. The comparison is exact equality, and the check only runs inside the report
        /// pass, so it only takes effect while reporting is enabled.
        /// </summary>
        public const double IMMUNITY_AMT = -0.999;
        /// <summary>
        /// Upper bound on the fraction of a physical hit that armor removes, applied inside the
        /// soft-cap formula in DoDamage.
        /// </summary>
        public const double ARMOR_CAP = 0.85;
        /// <summary>
        /// Upper bound on the block fraction. It caps the doubled amount of a critical block in the
        /// roll, and both the normal and critical amounts in the expected-value figure used for the
        /// report.
        /// </summary>
        public const double BLOCK_AMOUNT_CAP = 0.85;

        /// <summary>
        /// Boss configuration. Initialize reads its Actions and StartActionTimeSec, and the
        /// constructor requires one of its Npcs to be flagged IsMainBoss.
        /// </summary>
        public BossJson Json;

        /// <summary>
        /// NPC state trackers
        /// </summary>
        internal class NpcActionState
        {
            /// <summary>
            /// Term added to armor in the soft-cap denominator armor / (armor + ArmorConstant); a
            /// larger value gives less reduction for the same armor.
            /// </summary>
            public double ArmorConstant;
            /// <summary>
            /// Index of the Sequence entry that is currently scheduled. BossActionTask.OnExecute
            /// advances it with wraparound, the lookahead methods start their walk from it, and
            /// Reset sets it back to 0.
            /// </summary>
            public int SeqPos;
            /// <summary>
            /// Set the first time StartNpc validates the sequence. Reset does not clear it, so the
            /// validation runs once per state for the whole simulation.
            /// </summary>
            public bool SeqChecked;
            /// <summary>
            /// Set by StartNpc when the first sequence entry is scheduled, and cleared by Reset.
            /// </summary>
            public bool SeqStarted;
            /// <summary>
            /// Parser handle for the main boss's sequence start time. It stays -1 for other NPCs,
            /// whose sequences start at the moment StartNpc is called.
            /// </summary>
            public int StartMsFunc = -1;
            /// <summary>
            /// Divisor for the melee swing interval. ExpireTask multiplies it on
            /// AttackSpeedIncrease and divides it back out on expiry; Reset restores 1.
            /// </summary>
            public double AttackSpeed = 1;
            /// <summary>
            /// Multiplier on every hit from this NPC, changed by DamageIncrease and
            /// StackingDamageIncrease effects that name no target action.
            /// </summary>
            public double DmgMult = 1;
            /// <summary>
            /// Applied after variance, PhysMult only to physical hits and MagicMult only to
            /// non-physical ones.
            /// </summary>
            public double PhysMult = 1;
            public double MagicMult = 1;
            /// <summary>
            /// One-shot actions. StartNpc schedules each at its own absolute formula time plus its
            /// phase checkpoint offset.
            /// </summary>
            public List<BossActionTask> Once = new List<BossActionTask>();
            /// <summary>
            /// Cyclic actions that run one after another, each executed entry scheduling the next.
            /// Initialize replaces an empty list with null.
            /// </summary>
            public List<BossActionTask> Sequence = new List<BossActionTask>();
        }
        /// <summary>
        /// State of the main boss, assigned in Initialize only when some action is linked to the
        /// main boss. AggroMs reads its Sequence.
        /// </summary>
        private NpcActionState _bossNpcState;
        /// <summary>
        /// Per-NPC action state keyed by NpcTask.Id. NPCs without any linked action have no entry,
        /// and StartNpc does nothing for them.
        /// </summary>
        private Dictionary<int, NpcActionState> _npcActions = new Dictionary<int, NpcActionState>();
        /// <summary>
        /// Maps NPC id to whether that NPC is mid-cast. ExpireTask.Start sets and clears it, and
        /// BossActionTask reads it with GetOrDefault, so an NPC that never cast counts as not
        /// casting.
        /// </summary>
        private Dictionary<int, bool> _isCasting = new Dictionary<int, bool>();
        /// <summary>
        /// True while the player holds aggro. Reset sets it true and Taunt and OffTankTaunt entries
        /// flip it; melee damage and OnlyMainTarget actions require it.
        /// </summary>
        private bool _haveAggro;

        /// <summary>
        /// Report identifiers for stat-based mitigation, one per stat, built in Initialize.
        /// DoDamage compares entries by reference so dodge, parry and block shares go to their
        /// AvoidTracker instead of a plain report row.
        /// </summary>
        private readonly Dictionary<WowStats, SpellIdentifier> _statIdentifiers =
            new Dictionary<WowStats, SpellIdentifier>();

        /// <summary>
        /// Maps NPC id, then action name, to the single ExpireTask shared by every BossActionTask
        /// of that name on that NPC.
        /// </summary>
        private Dictionary<int, Dictionary<string, ExpireTask>> _expireTasks
            = new Dictionary<int, Dictionary<string, ExpireTask>>();

        /// <summary>
        /// Maps NPC id, then action name, to every BossAction clone with that name. ExpireTask uses
        /// it to scale Mult on the actions an effect targets through AffectedName.
        /// </summary>
        private Dictionary<int, Dictionary<string, List<BossAction>>> _actionsByName
            = new Dictionary<int, Dictionary<string, List<BossAction>>>();

        /// <summary>
        /// Parser handles for the stat formulas built in Initialize. They are executed on each hit,
        /// so they return the stats in effect at that moment.
        /// </summary>
        private int _funcVers;
        private int _funcAvoid;
        private int _funcArmor;
        private int _funcDodge;
        private int _funcParry;
        private int _funcCritBlock;
        private int _funcBlockAmount;
        /// <summary>
        /// Avoidance abilities chosen by sub-spec in Initialize. A sub-spec missing from that
        /// switch keeps all three false, so it can only dodge through extra dodge from buffs.
        /// </summary>
        private bool _canDodge;
        private bool _canParry;
        private bool _canBlock;
        // M+ variables:
        private double _mplusMult;
        /// <summary>
        /// Affix flags from the simulation parameters. DoDamage applies Fortified, Raging and
        /// Bolstered to NPCs other than the boss NPC task, and Tyrannical only to the boss NPC
        /// task.
        /// </summary>
        private bool _isFortified;
        private bool _isTyrannical;
        private bool _isRaging;
        private bool _isBolstered;
        // Special spell identifiers
        private SpellIdentifier _overkillIdentifier;
        /// <summary>
        /// Report identifier for hits that TryPreventDeath cancels; the overkill identifier above
        /// collects lethal excess from ReportOverkill.
        /// </summary>
        private SpellIdentifier _preventDeathIdentifier;
        // Procs
        private Proc[] _beforeAttackProcs;
        /// <summary>
        /// Proc lists by trigger. Each stays null until AddProc adds to it, and TryProcs treats
        /// null as no procs. DamageTaken procs go into both the physical and magic lists, and
        /// Avoided procs into both the dodge and parry lists.
        /// </summary>
        private Proc[] _beforeDmgProcs;
        private Proc[] _physDmgProcs;
        private Proc[] _magicDmgProcs;
        private Proc[] _blockProcs;
        private Proc[] _blockCritProcs;
        private Proc[] _dodgeProcs;
        private Proc[] _parryProcs;
        private Proc[] _beforeDeathProcs;
        /// <summary>
        /// Guards the one-time proc sort in Reset. Procs that AddProc adds after the first Reset
        /// are appended unsorted.
        /// </summary>
        private bool _init;

        /// <summary>
        /// DoDamage ignores every hit while the current time is at or before this value. Reset sets
        /// int.MinValue so nothing is ignored, and Freeze moves it forward.
        /// </summary>
        public int DeadUntilMs;
        /// <summary>
        /// Public counter read by NextBigHitMs. Any positive value reports a big hit in progress
        /// unless only magic hits are asked for; Reset sets it to 0.
        /// </summary>
        public int InBigMelee;

        /// <summary>
        /// Periodic ExpireTasks whose stack count has reached their BigThreshold. NextBigHitMs uses
        /// the time of their next tick.
        /// </summary>
        private HashSet<ExpireTask> _tickingPredictables;
        /// <summary>
        /// Buff ExpireTasks whose stack count has reached their BigThreshold. Any member makes
        /// NextBigHitMs report a big hit already in progress, subject to its filters.
        /// </summary>
        private HashSet<ExpireTask> _bigDebuffs;
        /// <summary>
        /// Revive task created once in Initialize. KillTank schedules it and Reset returns it to
        /// its initial state.
        /// </summary>
        private ScheduleActionTask _rezTask;

        /// <summary>
        /// Checks the main boss flag before Initialize, which links every action without LinkToNpc
        /// to the main boss through First and would otherwise fail with a less specific error.
        /// </summary>
        public BossTask(WowSimulator sim, BossJson boss, WowSimulatorParameters parameters)
            : base(sim)
        {
            Json = boss;

            if (Json.Npcs.FirstOrDefault(x => x.IsMainBoss) == null)
            {
                throw new ChillFormatException("An NPC flagged as Main Boss is required for tank simulation.");
            }

            Initialize(parameters);
        }

        private void Initialize(WowSimulatorParameters parameters)
        {
            // The revive action calls Rez; the same task object is reused across deaths and
            // iterations.
            _rezTask = new ScheduleActionTask(() => { Rez(); }, _sim);

            // NpcDamageMultiplier scales every NPC hit in DoDamage, along with the action's own
            // multipliers.
            _mplusMult = parameters.NpcDamageMultiplier;

            _isFortified = parameters.HasMythicPlusAffix(MythicPlusAffixes.Fortified);
            _isTyrannical = parameters.HasMythicPlusAffix(MythicPlusAffixes.Tyrannical);
            _isRaging = parameters.HasMythicPlusAffix(MythicPlusAffixes.Raging);
            _isBolstered = parameters.HasMythicPlusAffix(MythicPlusAffixes.Bolstering);

            // Sub-specs not listed here leave every avoidance flag false.
            switch (_sim.Character.SubSpec)
            {
                case SubSpecs.DeathKnightBlood:
                    _canParry = true;
                    _canDodge = true;
                    break;
                case SubSpecs.MonkBrewmaster:
                    _canDodge = true;
                    _canParry = true;
                    break;
                case SubSpecs.DruidGuardian:
                case SubSpecs.DemonHunterVengeance:
                    _canDodge = true;
                    break;
                case SubSpecs.PaladinProtection:
                case SubSpecs.WarriorProtection:
                    _canDodge = true;
                    _canParry = true;
                    _canBlock = true;
                    break;
            }

            // Builds the per-hit mitigation formulas from stat names. For versatility, a
            // TotalVersatility of 0.1 gives 1 - 0.1 / 2 = 0.95, so damage taken drops by half the
            // versatility value. The avoidance formula gives the AoE multiplier the same way: 0.1
            // avoidance gives 0.9.
            _funcVers = _sim.Parser.ParseDoubleFormula(null, "vers", new FormulaJson() { Formula = "1 - TotalVersatility / 2" });
            _funcAvoid = _sim.Parser.ParseDoubleFormula(null, "avoid", new FormulaJson() { Formula = "1 - TotalAvoidance" });
            _funcArmor = _sim.Parser.ParseDoubleFormula(null, "armor", new FormulaJson { Formula = "TotalArmor" });
            _funcDodge = _sim.Parser.ParseDoubleFormula(null, "dodge", new FormulaJson { Formula = "TotalDodge" });
            _funcParry = _sim.Parser.ParseDoubleFormula(null, "parry", new FormulaJson { Formula = "TotalParry" });
            _funcCritBlock = _sim.Parser.ParseDoubleFormula(null, "critblock", new FormulaJson { Formula = "TotalCriticalBlock" });
            _funcBlockAmount = _sim.Parser.ParseDoubleFormula(null, "blockamt", new FormulaJson { Formula = "TotalBlockAmount" });

            // Starting value for the synthetic negative SpellIds given to identifiers that have no
            // real spell id.
            int nextSpellId = -222222222;
            // CreateIdentifier caches by key, so a key that is already registered returns the
            // existing identifier instead of a new one.
            _overkillIdentifier = CreateIdentifier("st-overkill", 118951, "Overkill", "ability_rogue_bloodyeye");
            _preventDeathIdentifier = CreateIdentifier("st-preventdeath", nextSpellId++, "Prevent Death", "trade_engineering");
            _statIdentifiers[WowStats.Armor]
                = CreateIdentifier("st-armorstat", 76268, "Stat - Armor", "inv_chest_plate04");
            _statIdentifiers[WowStats.Versatility]
                = CreateIdentifier("st-versstat", 23797, "Gear - Versatility", "spell_shadow_burningspirit");
            _statIdentifiers[WowStats.Avoidance]
                = CreateIdentifier("st-avoidstat", 143927, "Gear - Avoidance", "ability_rogue_quickrecovery");
            _statIdentifiers[WowStats.MaxHealth]
                = CreateIdentifier("st-maxhpstat", 182012, "Stat - Max Health", "spell_shadow_lifedrain");
            _statIdentifiers[WowStats.Dodge]
                = CreateIdentifier("st-dodgestat", 25071, "Gear - Dodge", "spell_nature_invisibilty");
            _statIdentifiers[WowStats.Parry]
                = CreateIdentifier("st-parrystat", 82245, "Gear - Parry", "ability_parry");
            // Serves as the block marker in DoDamage's list of sources; its shares go to the block
            // AvoidTracker rather than to a report row of its own.
            _statIdentifiers[WowStats.Block]
                = CreateIdentifier("st-blockstat", -82245, "BlockPlaceholder", "");
            _statIdentifiers[WowStats.Dodge].CustomGroupSpellId = SimConstants.SPELL_ID_BASE_DODGE;
            _statIdentifiers[WowStats.Parry].CustomGroupSpellId = SimConstants.SPELL_ID_BASE_PARRY;

            // Each configured action becomes one BossAction template whose damage category flags
            // come from its Type. The template is then cloned once per linked NPC.
            foreach (var action in Json.Actions.If())
            {
                // Only Melee can be parried or dodged (CanAvoid). Melee, PhysicalStrike and
                // MagicStrike can be blocked, and only the two AoE spell types are reduced by
                // avoidance.
                var ba = new BossAction()
                {
                    Type = action.Type,
                    Name = action.Name,
                    Phase = action.Phase,
                    AffectedName = action.AffectedAction,
                    TimeMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "TimeSec", action.TimeSec),
                    IsPhysical = action.Type == BossActionTypes.Melee
                        || action.Type == BossActionTypes.PhysicalStrike
                        || action.Type == BossActionTypes.PhysicalSpell
                        || action.Type == BossActionTypes.PhysicalAoeSpell,
                    CanAvoid = action.Type == BossActionTypes.Melee,
                    CanBlock = action.Type == BossActionTypes.Melee
                        || action.Type == BossActionTypes.PhysicalStrike
                        || action.Type == BossActionTypes.MagicStrike,
                    IsAoe = action.Type == BossActionTypes.PhysicalAoeSpell
                        || action.Type == BossActionTypes.MagicAoeSpell,
                    IsMelee = action.IsMelee,
                    IsBleed = action.IsBleed,
                    IsPredictable = action.IsPredictable,
                    IsStacking = action.IsStacking,
                    UsableWhileCasting = action.UsableWhileCasting,
                    OnlyMainTarget = action.OnlyMainTarget,
                    OnlyWhileTargetable = action.OnlyWhileTargetable
                };

                // The key depends only on the action name, so actions that share a Name share one
                // SpellIdentifier, and the IsDamage and IsBuff values of the last such action are
                // the ones kept.
                var sigActionPrefix = "sb-" + ba.Name;
                ba.Identifier = CreateIdentifier(sigActionPrefix, nextSpellId--, action.Title, "spell_arcane_arcane01");
                // Marks identifiers whose actions deal direct damage; buff types are marked
                // separately below.
                ba.Identifier.IsDamage = ba.IsPhysical || ba.CanAvoid || ba.CanBlock || ba.IsAoe
                        || action.Type == BossActionTypes.MagicSpell;
                ba.Identifier.IsBuff = action.Type == BossActionTypes.AttackSpeedIncrease
                        || action.Type == BossActionTypes.DamageIncrease
                        || action.Type == BossActionTypes.MagicDamageIncrease
                        || action.Type == BossActionTypes.PhysicalDamageIncrease;

                // Each optional formula is parsed only when present. An absent one keeps its -1
                // default, which the tasks test to decide whether the feature applies.
                if (action.Amount != null)
                {
                    ba.AmountFunc = _sim.Parser.ParseDoubleFormula(null, "Amount", action.Amount);
                }

                if (action.DurationSec != null)
                {
                    ba.DurationMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "DurationSec", action.DurationSec);
                }

                if (action.IntervalSec != null)
                {
                    ba.IntervalMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "IntervalSec", action.IntervalSec);
                }

                if (action.CastTimeSec != null)
                {
                    ba.CastMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "CastTimeSec", action.CastTimeSec);
                }

                // RepeatDurationSec only counts when RepeatSec is also given; without it the
                // action repeats with no time limit.
                if (action.RepeatSec != null)
                {
                    ba.RepeatMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "RepeatSec", action.RepeatSec);

                    if (action.RepeatDurationSec != null)
                    {
                        ba.RepeatDurationMsFunc = _sim.Parser.ParseSecFormulaAsMs(null, "RepeatDurationSec", action.RepeatDurationSec);
                    }
                }

                if (action.BigThreshold != null)
                {
                    ba.BigThresholdFunc = _sim.Parser.ParseDoubleFormula(null, "BigThreshold", action.BigThreshold);
                }

                // NPCs this action runs on: the main boss when LinkToNpc is empty, otherwise every
                // NpcTask under each comma-separated, trimmed name.
                var ntList = new List<NpcTask>();
                if (string.IsNullOrEmpty(action.LinkToNpc))
                {
                    ntList.Add(_sim.AllNpcs.First(x => x.Json.IsMainBoss));
                }
                else
                {
                    foreach (var npcStr in action.LinkToNpc.Split(',').Select(x => x.Trim()))
                    {
                        ntList.AddRange(_sim.NpcTasks[npcStr]);
                    }
                }

                // create a BossActionTask for each NPC that this action should be linked to
                foreach (var nt in ntList)
                {
                    // MemberwiseClone is shallow, so each NPC's copy has its own Npc, Mult and
                    // TimeMs but references the same SpellIdentifier.
                    var boss = ba.Clone();
                    boss.Npc = nt;

                    // Creates the NPC's state on the first action linked to it.
                    var state = _npcActions.GetOrAdd(nt.Id);
                    // Every NPC action state uses the same simulator armor constant in the armor
                    // formula.
                    state.ArmorConstant = _sim.NpcArmorConstant();

                    // The start time formula is parsed again for each main-boss action. The last
                    // assignment wins, and every one of them comes from the same configured value.
                    if (nt.Json.IsMainBoss)
                    {
                        state.StartMsFunc = _sim.Parser.ParseSecFormulaAsMs(
                            null, "StartActionTimeSec", Json.StartActionTimeSec);
                        _bossNpcState = state;
                    }
                    // Once actions are scheduled individually in StartNpc; the rest form the NPC's
                    // cyclic sequence in configuration order.
                    if (action.Once)
                    {
                        state.Once.Add(new BossActionTask(this, state, boss, _sim)
                        );
                    }
                    else
                    {
                        boss.IsSequence = true;
                        state.Sequence.Add(new BossActionTask(this, state, boss, _sim)
                        );
                    }

                    // Registers the clone by name so that effects with a matching AffectedName can
                    // change its Mult.
                    var byNpc = _actionsByName.GetOrAdd(nt.Id);
                    var actionsByName = byNpc.GetOrAdd(boss.Name);
                    actionsByName.Add(boss);
                }
            }

            // NPCs without a sequence get null, which the lookahead and start code check for.
            foreach (var v in _npcActions.Values)
            {
                if (v.Sequence.Count == 0)
                {
                    v.Sequence = null;
                }
            }
        }

        /// <summary>
        /// Looks the key up in UniqueSpells. On a miss it creates an identifier with a fresh
        /// internal Id and registers it in both Spells (by Id) and UniqueSpells (by key), so later
        /// calls with the same key return it.
        /// </summary>
        private SpellIdentifier CreateIdentifier(string key, int spellId, string name, string icon)
        {
            SpellIdentifier ident;
            if (!_sim.UniqueSpells.TryGetValue(key, out ident))
            {
                ident = new SpellIdentifier
                {
                    Id = _sim.GetNextSpellId(),
                    Name = name,
                    SpellId = spellId,
                    Icon = icon
                };
                _sim.Spells[ident.Id] = _sim.UniqueSpells[key] = ident;
            }

            return ident;
        }

        /// <summary>
        /// Prepares a new iteration: aggro goes back to the player, casts are cleared, the death
        /// window is closed, the lookahead sets are fresh, every NPC multiplier is back at 1 and
        /// every action task is reset. Sequence positions return to 0, but SeqChecked is kept.
        /// </summary>
        public override void Reset()
        {
            _rezTask.Reset();
            _haveAggro = true;
            _isCasting.Clear();
            DeadUntilMs = int.MinValue;
            InBigMelee = 0;
            // New sets are created rather than cleared, so entries added in the previous iteration
            // are dropped.
            _tickingPredictables = new HashSet<ExpireTask>();
            _bigDebuffs = new HashSet<ExpireTask>();

            foreach (var action in _npcActions.Values)
            {
                action.AttackSpeed = 1;
                action.DmgMult = 1;
                action.PhysMult = 1;
                action.MagicMult = 1;

                foreach (var v in action.Once)
                {
                    v.Reset();
                }

                if (action.Sequence != null)
                {
                    action.SeqStarted = false;
                    action.SeqPos = 0;
                    foreach (var v in action.Sequence)
                    {
                        v.Reset();
                    }
                }
            }

            // Procs are sorted once, on the first Reset, including all procs added before that
            // point.
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_beforeDeathProcs);
                Proc.SortProcs(_beforeAttackProcs);
                Proc.SortProcs(_beforeDmgProcs);
                Proc.SortProcs(_blockCritProcs);
                Proc.SortProcs(_blockProcs);
                Proc.SortProcs(_dodgeProcs);
                Proc.SortProcs(_magicDmgProcs);
                Proc.SortProcs(_parryProcs);
                Proc.SortProcs(_physDmgProcs);
            }
        }

        /// <summary>
        /// Starts the fight with the player at full health. Every direct health change in this
        /// class is followed by SyncWithPlayer so the self ally mirrors the player.
        /// </summary>
        public override void OnExecute()
        {
            _sim.Player.AddHealth(_sim.Player.MaxHealth());
            _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();
        }

        /// <summary>
        /// Schedules the NPC's actions when it enters the fight; NPCs with no linked actions are
        /// ignored.
        /// </summary>
        public void StartNpc(NpcTask npc)
        {
            NpcActionState state;
            if (!_npcActions.TryGetValue(npc.Id, out state))
            {
                return;
            }

            // queue all the "once" actions to make sure they happen
            for(var i = 0; i < state.Once.Count; i++)
            {
                var actionTask = state.Once[i];

                // Offset to the start time of the named phase checkpoint. It is 0 when the action
                // has no phase or no checkpoint has that name.
                var phaseTime = 0;
                if (actionTask.Phase != null)
                {
                    phaseTime = _sim.PhaseCheckpoints.FirstOrDefault(x => x.Name == actionTask.Phase)?.TimeMs ?? 0;
                }
                // Passing 0 stores the absolute formula time as the offset. Example: an action at
                // 20 s in a phase whose checkpoint is at 60 s, started at time 0, is scheduled at
                // 80000 ms.
                actionTask.SetTimeMs(0);
                _sim.ScheduleTask(actionTask, _sim.CurrentTimeMs + phaseTime + actionTask.GetTimeMs());
            }

            // queue the first action in the sequence to make sure it happens
            if (state.Sequence != null)
            {
                // Converts the whole sequence to gaps before checking it, because the validation
                // below reads these stored gaps.
                int seqTime = 0;
                for (var i = 0; i < state.Sequence.Count; i++)
                {
                    // Chains absolute formula times into per-step gaps; each call returns the
                    // absolute time for the next entry.
                    seqTime = state.Sequence[i].SetTimeMs(seqTime);
                }
                if (!state.SeqChecked)
                {
                    state.SeqChecked = true;
                    // A sequence needs at least one nonzero gap and at least two entries,
                    // otherwise it would reschedule itself at the same time forever.
                    if (state.Sequence.Count == 1 || !state.Sequence.Any(x => x.GetTimeMs() > 0))
                    {
                        throw new ChillFormatException(
                            "Boss action sequence must have at least two entries that are not at the same time.");
                    }
                }

                state.SeqStarted = true;
                // The main boss begins its sequence at the configured start time; other NPCs begin
                // when they start.
                var start = npc.Json.IsMainBoss ? _sim.ExecuteIntFormula(state.StartMsFunc) : _sim.CurrentTimeMs;
                // The first entry's gap equals its absolute formula time, because the chaining
                // began at 0, so it runs that long after the start point.
                var actionTask = state.Sequence[0];
                _sim.ScheduleTask(actionTask, start + actionTask.GetTimeMs());
            }
        }

        /// <summary>
        /// Routes a proc to the trigger arrays that DoDamage and TryPreventDeath fire. The
        /// EnemyMissed type and any type not listed throw instead of being ignored.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.BeforeBossAttack:
                    AddProc(proc, ref _beforeAttackProcs);
                    break;
                case ProcTriggerTypes.BeforeDamageTaken:
                    AddProc(proc, ref _beforeDmgProcs);
                    break;
                case ProcTriggerTypes.DamageTaken:
                    AddProc(proc, ref _physDmgProcs);
                    AddProc(proc, ref _magicDmgProcs);
                    break;
                case ProcTriggerTypes.PhysicalDamageTaken:
                    AddProc(proc, ref _physDmgProcs);
                    break;
                case ProcTriggerTypes.MagicDamageTaken:
                    AddProc(proc, ref _magicDmgProcs);
                    break;
                case ProcTriggerTypes.Avoided:
                    AddProc(proc, ref _dodgeProcs);
                    AddProc(proc, ref _parryProcs);
                    break;
                case ProcTriggerTypes.Dodged:
                    AddProc(proc, ref _dodgeProcs);
                    break;
                case ProcTriggerTypes.Parried:
                    AddProc(proc, ref _parryProcs);
                    break;
                case ProcTriggerTypes.Blocked:
                    AddProc(proc, ref _blockProcs);
                    break;
                case ProcTriggerTypes.BlockCrit:
                    AddProc(proc, ref _blockCritProcs);
                    break;
                case ProcTriggerTypes.BeforeDeath:
                    AddProc(proc, ref _beforeDeathProcs);
                    break;
                case ProcTriggerTypes.EnemyMissed:
                    throw new ChillFormatException("An enemy miss trigger was found. Enemies don't miss anymore.");
                default:
                    throw new ChillFormatException("The specified proc trigger type is not implemented for boss actions: " + type);
            }
        }

        /// <summary>
        /// The array is rebuilt on each addition, keeping addition order until the first Reset
        /// sorts it.
        /// </summary>
        private void AddProc(Proc proc, ref Proc[] array)
        {
            if (array == null)
            {
                array = new[] {proc};
            }
            else
            {
                var list = array.ToList();
                list.Add(proc);
                array = list.ToArray();
            }
        }

        /// <summary>
        /// Fires each proc with the simulator trigger values set to this hit. action may be null,
        /// as in TryPreventDeath calls that pass only a label; the physical, avoidable and melee
        /// flags are then false and the label names the source.
        /// </summary>
        public void TryProcs(Proc[] procs, BossAction action, double amt, double baseAmt, string label = null)
        {
            if (procs == null)
            {
                return;
            }

            // Trigger values are shared simulator state; they are saved and restored around each
            // proc so nested or later logic sees the caller's values.
            var tmpBase = _sim.TriggerBaseDamageValue;
            var tmpAmt = _sim.TriggerDamageValue;
            var tmpPhys = _sim.TriggerIsPhysicalValue;
            var tmpAvoid = _sim.TriggerIsAvoidableValue;
            var tmpMelee = _sim.TriggerIsMeleeValue;

            // The values are set before and restored after each proc, so every proc starts from
            // this hit's values.
            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerBaseDamageValue = baseAmt;
                _sim.TriggerDamageValue = amt;
                _sim.TriggerIsPhysicalValue = action?.IsPhysical == true;
                _sim.TriggerIsAvoidableValue = action?.CanAvoid == true;
                _sim.TriggerIsMeleeValue = action?.IsMelee == true;

                var proc = procs[i];
                proc.TryEffects(null, null, action?.Identifier.Name ?? label);

                _sim.TriggerIsPhysicalValue = tmpPhys;
                _sim.TriggerIsAvoidableValue = tmpAvoid;
                _sim.TriggerIsMeleeValue = tmpMelee;
                _sim.TriggerBaseDamageValue = tmpBase;
                _sim.TriggerDamageValue = tmpAmt;
            }
        }

        /// <summary>
        /// Resolves one NPC hit on the player: raw amount, affixes, variance and school
        /// multipliers; then mitigation multipliers; an optional report pass that splits the
        /// mitigated amount among sources; parry, dodge and block rolls; procs, shields and death
        /// handling; and finally RecordTankHit. stack multiplies the raw amount, which periodic
        /// ticks use.
        /// </summary>
        private void DoDamage(NpcActionState state, BossAction action, double stack)
        {
            // During the death window the hit is dropped entirely: it is not counted as raw
            // damage, not logged and not recorded.
            if (_sim.CurrentTimeMs <= DeadUntilMs)
            {
                return;
            }

            // calculate the initial damage amount
            double dmg = _sim.ExecuteDoubleFormula(action.AmountFunc)
                * action.Mult
                * state.DmgMult
                * _mplusMult
                * stack;

            // M+ affixes: Fortified, Raging (doubles below 30% health, latched) and Bolstered
            // apply to trash; Tyrannical applies only to the main boss.
            if (action.Npc != _sim.BossNpcTask)
            {
                // Trash affixes stack by multiplication. Example: Fortified plus Bolstered with
                // two bolster stacks gives 1.3 * 1.4 = 1.82 times the damage.
                if (_isFortified) dmg *= 1.3;
                if (_isRaging)
                {
                    // Raging latches per NPC: once remaining health falls to 0.30 or below,
                    // IsRaging stays set here even if health later rises.
                    if (!action.Npc.IsRaging && action.Npc.HealthRemaining() <= 0.30)
                    {
                        action.Npc.IsRaging = true;
                    }
                    if(action.Npc.IsRaging) dmg *= 2;
                }
                if (_isBolstered) dmg *= 1 + (0.2 * action.Npc.BolsterCount);
            }
            else if (_isTyrannical)
            {
                dmg *= 1.15;
            }


            // Only Melee hits get random variance.
            if (action.Type == BossActionTypes.Melee)
            {
                // rough variance
                dmg = _sim.RandomInRange(dmg, 0.4);
            }

            // School multipliers apply after variance.
            if (action.IsPhysical)
            {
                dmg *= state.PhysMult;
            }
            else
            {
                dmg *= state.MagicMult;
            }

            // The raw totals count every hit that passes the death-window check, including hits
            // later parried, dodged or absorbed.
            _sim.TankRawHit += dmg;
            _sim.TankRawHitCount++;

            // Procs that run before the attack see the damage before any mitigation.
            TryProcs(_beforeAttackProcs, action, dmg, dmg);

            // calculate the multiplier from versatility
            double vers = _sim.ExecuteDoubleFormula(_funcVers);

            // start calculating mitigation
            double avoidMult = 1; // +1 if AoE
            double armorBonus = 0; 
            double armorMult = 1; // +1 if physical
            // Versatility and the general damage-taken multiplier apply to every school; the
            // armor, physical, auto-attack, magic and avoidance factors below multiply into this
            // value.
            double finalMult = vers * _sim.StatMultiplier(WowStats.DamageTakenMultiplier); // applies to all damage

            // report details
            List<SpellIdentifier> idents = null;
            List<double> mults = null;
            double totalMult = 0;
            // Bleeds skip armor but still take the physical damage-taken multipliers.
            if (action.IsPhysical)
            {
                if (!action.IsBleed)
                {
                    // armor uses soft cap!
                    armorMult = armorBonus = _sim.ExecuteDoubleFormula(_funcArmor);
                    // Soft cap: reduction = armor / (armor + constant), capped at ARMOR_CAP.
                    // Example: armor 3000 with constant 1000 gives 3000/4000 = 0.75, so the hit is
                    // multiplied by 0.25; any ratio above 0.85 still leaves 0.15 of the hit.
                    armorMult = 1 - Math.Min(ARMOR_CAP, armorMult / (armorMult + state.ArmorConstant));
                    finalMult *= armorMult;
                }

                // The physical multiplier applies to all physical hits, and the auto-attack
                // multiplier to Melee only.
                finalMult *= _sim.StatMultiplier(WowStats.PhysicalDamageTakenMultiplier);
                if (action.Type == BossActionTypes.Melee)
                {
                    finalMult *= _sim.StatMultiplier(WowStats.AutoDamageTakenMultiplier);
                }
            }
            else
            {
                finalMult *= _sim.StatMultiplier(WowStats.MagicDamageTakenMultiplier);
            }

            // AoE hits are reduced by avoidance; for example, avoidance 0.1 multiplies the hit by
            // 0.9.
            if (action.IsAoe)
            {
                avoidMult = _sim.ExecuteDoubleFormula(_funcAvoid);
                finalMult *= avoidMult;
            }

            // armor will not be part of the mod parry/dodge/block amt
            double otherMult = finalMult;
            // blockBase is the amount a block removes; it stays 0 unless the block roll succeeds.
            double blockBase = 0; // before block
            // Example: 10000 raw with a versatility factor of 0.95, an armor factor of 0.25 and no
            // other modifiers gives 2375 before the avoidance rolls.
            double finalDmg = dmg * otherMult; // before block and MoP parry

            // report details
            SpellIdentifier immunityIdent = null;
            // Builds parallel lists of sources and their shares of mitigation. The shares act as
            // relative weights: only their ratios matter when the mitigated amount is split below.
            if (_sim.IsReportEnabled)
            {
                // make sure at least one is applicable
                if (otherMult != 1 || action.CanAvoid || action.CanBlock)
                {
                    idents = new List<SpellIdentifier>();
                    mults = new List<double>();

                    // The versatility share is its reduction: a factor of 0.95 gives a share of
                    // 0.05.
                    idents.Add(_statIdentifiers[WowStats.Versatility]);
                    mults.Add(1 - vers);
                    totalMult = 1 - vers;

                    // immunity
                    if (immunityIdent == null)
                    {
                        // Each player damage-taken buff contributes its negated value, so a -0.2
                        // multiplier buff gives a share of 0.2. A buff with the immunity value
                        // ends this loop and is remembered in immunityIdent.
                        foreach (var buff in _sim.Player.GetTankMultBuff(WowStats.DamageTakenMultiplier))
                        {
                            var ident = _sim.Player.GetBuff(_sim.Player.Id, buff.Key).Identifier;
                            // A multiplier of exactly IMMUNITY_AMT marks immunity. It stops
                            // further attribution and sets the hit to 0, with the full raw damage
                            // reported against the immunity source.
                            if (buff.Value == IMMUNITY_AMT)
                            {
                                immunityIdent = ident;
                                break;
                            }
                            idents.Add(ident);
                            mults.Add(-buff.Value);
                            totalMult += -buff.Value;
                        }
                    }
                    if (immunityIdent == null)
                    {
                        // Debuffs on the attacking NPC that change the player's damage taken are
                        // attributed to those debuff identifiers.
                        foreach (var debuff in action.Npc.GetTankMultBuff(WowStats.DamageTakenMultiplier))
                        {
                            var ident = action.Npc.GetDebuff(_sim.Player.Id, debuff.Key).Identifier;
                            if (debuff.Value == IMMUNITY_AMT)
                            {
                                immunityIdent = ident;
                                break;
                            }
                            idents.Add(ident);
                            mults.Add(-debuff.Value);
                            totalMult += -debuff.Value;
                        }
                    }

                    if (action.IsPhysical)
                    {
                        if (!action.IsBleed)
                        {
                            // Splits armor's reduction among armor sources in proportion to the
                            // armor each one provides.
                            var idents2 = new List<SpellIdentifier>();
                            var mults2 = new List<double>();
                            double totalGearArmor = 0;

                            // extra manual tracking for armor locations
                            foreach (var extraArmor in _sim.Player.GetTankExtraBuff(WowStats.Armor))
                            {
                                idents2.Add(_sim.Player.GetBuff(_sim.Player.Id, extraArmor.Key).Identifier);
                                mults2.Add(extraArmor.Value);
                                totalGearArmor += extraArmor.Value;
                            }
                            // some might not have "GetTankExtraBuff" - treat ret/unholy pally warrior trinket as armor
                            foreach (var extraArmor in _sim.Player.GetTankExtraBuff(WowStats.Strength))
                            {
                                idents2.Add(_sim.Player.GetBuff(_sim.Player.Id, extraArmor.Key).Identifier);
                                mults2.Add(extraArmor.Value);
                                totalGearArmor += extraArmor.Value;
                            }
                            // fallback for others
                            idents2.Add(_statIdentifiers[WowStats.Armor]);
                            // Any armor not explained by tracked buffs is assigned to the generic
                            // armor stat.
                            mults2.Add(armorBonus - totalGearArmor);

                            // artifacts are treated as additives?
                            var armorMultLoss = 1 - armorMult;
                            // Example: an armor factor of 0.25 means a loss of 0.75; with 3000
                            // armor of which a buff provides 600, the buff gets 0.75 * 600 / 3000
                            // = 0.15 and the armor stat gets 0.6.
                            totalMult += armorMultLoss;
                            for (var i = 0; i < idents2.Count; i++)
                            {
                                idents.Add(idents2[i]);
                                // Splits the armor reduction among sources in proportion to their
                                // armor contribution.
                                mults.Add(armorMultLoss * mults2[i] / armorBonus);
                            }
                        }

                        // Physical damage-taken buffs and debuffs are collected only while no
                        // immunity has been found.
                        if (immunityIdent == null)
                        {
                            foreach (var buff in _sim.Player.GetTankMultBuff(WowStats.PhysicalDamageTakenMultiplier))
                            {
                                var ident = _sim.Player.GetBuff(_sim.Player.Id, buff.Key).Identifier;
                                if (buff.Value == IMMUNITY_AMT)
                                {
                                    immunityIdent = ident;
                                    break;
                                }
                                idents.Add(ident);
                                mults.Add(-buff.Value);
                                totalMult += -buff.Value;
                            }
                        }
                        if (immunityIdent == null)
                        {
                            foreach (var debuff in action.Npc.GetTankMultBuff(WowStats.PhysicalDamageTakenMultiplier))
                            {
                                var ident = action.Npc.GetDebuff(_sim.Player.Id, debuff.Key).Identifier;
                                if (debuff.Value == IMMUNITY_AMT)
                                {
                                    immunityIdent = ident;
                                    break;
                                }
                                idents.Add(ident);
                                mults.Add(-debuff.Value);
                                totalMult += -debuff.Value;
                            }
                        }


                        // Auto-attack modifiers are collected for Melee only.
                        if (action.Type == BossActionTypes.Melee)
                        {
                            // melee
                            if (immunityIdent == null)
                            {
                                foreach (var buff in _sim.Player.GetTankMultBuff(WowStats.AutoDamageTakenMultiplier))
                                {
                                    var ident = _sim.Player.GetBuff(_sim.Player.Id, buff.Key).Identifier;
                                    if (buff.Value == IMMUNITY_AMT)
                                    {
                                        immunityIdent = ident;
                                        break;
                                    }
                                    idents.Add(ident);
                                    mults.Add(-buff.Value);
                                    totalMult += -buff.Value;
                                }
                                foreach (var debuff in action.Npc.GetTankMultBuff(WowStats.AutoDamageTakenMultiplier))
                                {
                                    var ident = action.Npc.GetDebuff(_sim.Player.Id, debuff.Key).Identifier;
                                    if (debuff.Value == IMMUNITY_AMT)
                                    {
                                        immunityIdent = ident;
                                        break;
                                    }
                                    idents.Add(ident);
                                    mults.Add(-debuff.Value);
                                    totalMult += -debuff.Value;
                                }
                            }
                        }
                    }
                    else // magic
                    {
                        if (immunityIdent == null)
                        {
                            foreach (var buff in _sim.Player.GetTankMultBuff(WowStats.MagicDamageTakenMultiplier))
                            {
                                var ident = _sim.Player.GetBuff(_sim.Player.Id, buff.Key).Identifier;
                                if (buff.Value == IMMUNITY_AMT)
                                {
                                    immunityIdent = ident;
                                    break;
                                }
                                idents.Add(ident);
                                mults.Add(-buff.Value);
                                totalMult += -buff.Value;
                            }
                        }
                        if (immunityIdent == null)
                        {
                            foreach (var debuff in action.Npc.GetTankMultBuff(WowStats.MagicDamageTakenMultiplier))
                            {
                                var ident = action.Npc.GetDebuff(_sim.Player.Id, debuff.Key).Identifier;
                                if (debuff.Value == IMMUNITY_AMT)
                                {
                                    immunityIdent = ident;
                                    break;
                                }
                                idents.Add(ident);
                                mults.Add(-debuff.Value);
                                totalMult += -debuff.Value;
                            }
                        }
                    }

                    // Avoidance share for AoE hits, for example 0.1 for a factor of 0.9.
                    if (action.IsAoe && immunityIdent == null)
                    {
                        idents.Add(_statIdentifiers[WowStats.Avoidance]);
                        mults.Add(1 - avoidMult);
                        totalMult += 1 - avoidMult;
                    }

                    // An immune hit is reported in full against the immunity source, as whole
                    // units, and no other source gets a share.
                    if (immunityIdent != null)
                    {
                        var row = GetReportRow(action.Npc.NpcId, immunityIdent);
                        row.Total += (long)dmg;
                        row.Hit++;
                    }
                }
            }

            // Immunity zeroes the hit, which also skips the avoidance rolls below.
            if (immunityIdent != null)
            {
                finalDmg = 0;
            }

            // attempt to avoid if the incoming damage is not from an aoe and will not nullify all incoming damage
            Proc[] blockProcs = null;
            AvoidTracker dodge = null;
            AvoidTracker parry = null;
            AvoidTracker block = null;

            bool didParry = false;
            bool didDodge = false;
            bool didBlock = false;

            // Rolls happen only for actions that can be parried, dodged or blocked; other actions
            // land for finalDmg directly.
            if (action.CanAvoid || action.CanBlock)
            {
                // No avoidance rolls happen when the damage is already 0, for example on immunity.
                if (finalDmg > 0)
                {
                    // The trackers exist for this hit only. Their TotalAmount and CritChance start
                    // at -1 and are computed at most once per hit.
                    dodge = new AvoidTracker()
                    {
                        Stat = WowStats.Dodge
                    };
                    parry = new AvoidTracker()
                    {
                        Stat = WowStats.Parry
                    };
                    block = new AvoidTracker()
                    {
                        Stat = WowStats.Block
                    };

                    if (_canDodge)
                    {
                        // The gear value comes from the stat formula, and SetSpells records it and
                        // each dodge buff as report sources.
                        dodge.SetSpells(_sim.ExecuteDoubleFormula(_funcDodge), this);
                    }
                    else
                    {
                        // -1 records only buff contributions, without a gear entry for the stat.
                        dodge.SetSpells(-1, this); // custom op to add stat without a spell attached
                    }

                    if (_canParry)
                    {
                        // A spec that cannot parry gets no parry sources, so parry.Total stays 0.
                        parry.SetSpells(_sim.ExecuteDoubleFormula(_funcParry), this);
                    }

                    if (_canBlock)
                    {
                        block.SetSpells(-1, this); // block uses a variable amount based on simile criteria
                    }

                    // Totals are capped at 1. Specs without the dodge ability get only the extra
                    // dodge from buffs.
                    if (_canDodge)
                    {
                        dodge.Total = Math.Min(1, dodge.GearAvoid + _sim.Player.StatExtra(WowStats.Dodge));
                    }
                    else
                    {
                        dodge.Total = Math.Min(1, _sim.Player.StatExtra(WowStats.Dodge));
                    }

                    if (_canParry)
                    {
                        parry.Total = Math.Min(1, parry.GearAvoid + _sim.Player.StatExtra(WowStats.Parry));
                    }

                    if (_canBlock)
                    {
                        // Block chance comes only from extra block stats; no gear formula is used
                        // for it.
                        block.Total = Math.Min(1, _sim.Player.StatExtra(WowStats.Block));
                    }

                    if (_sim.IsReportEnabled)
                    {
                        // Dodge is reported for specs that can dodge, or when buffs alone give
                        // some dodge.
                        if (_canDodge || dodge.Total > 0)
                        {
                            idents.Add(_statIdentifiers[WowStats.Dodge]);
                            mults.Add(dodge.Total);
                            totalMult += dodge.Total;
                        }
                        if (_canParry)
                        {
                            idents.Add(_statIdentifiers[WowStats.Parry]);
                            mults.Add(parry.Total);
                            totalMult += parry.Total;
                        }
                        if (_canBlock)
                        {
                            // Block amount and crit chance are computed here for the report or in
                            // the roll below, whichever runs first.
                            if (block.TotalAmount == -1)
                            {
                                block.TotalAmount = _sim.ExecuteDoubleFormula(_funcBlockAmount);
                                block.CritChance = _sim.ExecuteDoubleFormula(_funcCritBlock);
                            }
                            var avg = Math.Min(BLOCK_AMOUNT_CAP, block.TotalAmount);
                            if (block.CritChance > 0)
                            {
                                // Expected block fraction mixes normal and critical blocks, with
                                // each capped separately. Example: amount 0.3 and crit chance 0.5
                                // gives 0.5*0.3 + 0.5*0.6 = 0.45.
                                avg = (1 - block.CritChance) * avg + block.CritChance * Math.Min(BLOCK_AMOUNT_CAP, block.TotalAmount * 2);
                            }
                            // Expected reduction share is block chance times the average block
                            // fraction. Example: a 0.3 block chance and an average of 0.45 give
                            // 0.135.
                            var uptime = block.Total * avg;
                            idents.Add(_statIdentifiers[WowStats.Block]);
                            mults.Add(uptime);
                            totalMult += uptime;
                        }
                    }

                    // One roll covers parry and then dodge, so the two chances add up. Example:
                    // with parry 0.2 and dodge 0.15, a roll of 0.1 parries, 0.3 dodges and 0.4
                    // moves on to the block roll.
                    double roll = _sim.Rng.NextDouble();

                    // Attack table order: parry is rolled first, dodge shares the same roll by
                    // extending the threshold, and block uses a separate roll. Only CanAvoid
                    // actions can be parried or dodged.
                    double threshold = action.CanAvoid ? parry.Total : 0;
                    if (roll <= threshold)
                    {
                        didParry = true;
                        finalDmg = 0;
                        blockProcs = _parryProcs;
                        if (_sim.IsLoggingEnabled)
                        {
                            LogMiss(action, SpellMissEnum.Parry);
                        }
                    }
                    else
                    {
                        threshold += action.CanAvoid ? dodge.Total : 0;

                        if (roll <= threshold)
                        {
                            didDodge = true;
                            finalDmg = 0;
                            blockProcs = _dodgeProcs;
                            if (_sim.IsLoggingEnabled)
                            {
                                LogMiss(action, SpellMissEnum.Dodge);
                            }
                        }
                        else
                        {
                            // Threshold is reset rather than added to because block draws a fresh
                            // random number.
                            threshold = action.CanBlock ? block.Total : 0;
                            // Block is rolled only after parry and dodge fail, using its own
                            // random number.
                            if (_sim.Rng.NextDouble() <= threshold)
                            {
                                didBlock = true;
                                if (block.TotalAmount == -1)
                                {
                                    block.TotalAmount = _sim.ExecuteDoubleFormula(_funcBlockAmount);
                                    block.CritChance = _sim.ExecuteDoubleFormula(_funcCritBlock);
                                }
                                var blockAmt = block.TotalAmount;
                                // A critical block uses a third roll and doubles the amount,
                                // capped at BLOCK_AMOUNT_CAP. Example: an amount of 0.3 becomes
                                // 0.6, and an amount of 0.5 becomes 0.85 rather than 1.0.
                                if (block.CritChance > 0 && _sim.Rng.NextDouble() <= block.CritChance)
                                {
                                    block.Crit = true;
                                    blockAmt = Math.Min(BLOCK_AMOUNT_CAP, blockAmt * 2);
                                }

                                // Example: 2375 after mitigation with a 0.3 block leaves 1662.5,
                                // with a blockBase of 712.5.
                                blockBase = finalDmg * blockAmt;
                                finalDmg -= blockBase;
                                
                                // Block procs run later, and only when blockBase is positive.
                                blockProcs = block.Crit ? _blockCritProcs : _blockProcs;
                            }
                        }
                    }
                }
            }

            // Distributes the mitigated amount over sources for hits that did damage or were
            // parried or dodged; immune hits were already reported above and skip this.
            if (_sim.IsReportEnabled && (finalDmg > 0 || didDodge || didParry) && idents != null)
            {
                for (var i = 0; i < idents.Count; i++)
                {
                    // Each source's share of the mitigated amount (dmg - finalDmg) is its mult
                    // divided by the sum of all mults. Example: mults 0.1 and 0.3 split 400
                    // mitigated damage as 100 and 300.
                    var perc = mults[i] / totalMult;
                    if (perc != 0)
                    {
                        double hitAmt = (dmg - finalDmg) * perc;

                        // The reference comparison with the stat identifiers sends avoidance
                        // shares to their trackers, which split them further by gear and buff and
                        // count attempts and successes.
                        if (idents[i] == _statIdentifiers[WowStats.Dodge])
                        {
                            dodge.Record(hitAmt, didDodge, this, action.Npc.NpcId);
                        }
                        else if (idents[i] == _statIdentifiers[WowStats.Parry])
                        {
                            parry.Record(hitAmt, didParry, this, action.Npc.NpcId);
                        }
                        else if (idents[i] == _statIdentifiers[WowStats.Block])
                        {
                            block.Record(hitAmt, didBlock, this, action.Npc.NpcId);
                        }
                        else
                        {
                            // Other sources get their share added directly, truncated to a whole
                            // number, and one hit counted.
                            var row = GetReportRow(action.Npc.NpcId, idents[i]);
                            row.Total += (int)hitAmt;
                            row.Hit++;
                        }
                    }
                }
            }

            // hp stays 1 and maxDmgHp stays -1 when nothing reaches health; -1 marks max health as
            // not yet read.
            double hp = 1;
            double maxDmgHp = -1;

            if (finalDmg > 0)
            {
                // Before-damage procs receive the post-mitigation amount and the raw amount.
                // Shields then absorb from what is left, and the amount they return is subtracted.
                TryProcs(_beforeDmgProcs, action, finalDmg, dmg);
                finalDmg -= _sim.ClosestAlly[AllyTypes.Self].TryShields(finalDmg, action.IsPhysical, _sim);

                if (finalDmg > 0)
                {
                    hp = _sim.Player.Health();
                    // A hit that would bring health to 0 or below first tries to prevent death,
                    // and otherwise kills the tank with the excess as overkill. Example: 3000
                    // health and a 3500 hit give an overkill of 500.
                    if (hp - finalDmg <= 0)
                    {
                        if (TryPreventDeath(finalDmg, dmg, hp, action))
                        {
                            finalDmg = 0;
                        }
                        else
                        {
                            KillTank(finalDmg - hp, _sim.IsReportEnabled);
                        }
                    }

                    if (finalDmg > 0)
                    {
                        // Max health and health are read after any KillTank change, so the
                        // recorded hp is the value just before this subtraction.
                        maxDmgHp = _sim.Player.MaxHealth();
                        hp = _sim.Player.Health();
                        // Damage is applied with the player left at 1 hp at minimum. A lethal hit
                        // was already handled by KillTank, which set health so that this
                        // subtraction lands on 1.
                        _sim.Player.AddHealth(-Math.Min(hp - 1, finalDmg));
                        _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();
                        ReportMaxHealthBenefit(finalDmg, maxDmgHp, _sim.IsReportEnabled);

                        // School procs fire only when damage reached health; they get the damage
                        // taken and the raw amount.
                        if (action.IsPhysical)
                        {
                            TryProcs(_physDmgProcs, action, finalDmg, dmg);
                        }
                        else
                        {
                            TryProcs(_magicDmgProcs, action, finalDmg, dmg);
                        }
                    }
                }
                // Block procs fire only when some damage was blocked, and receive the post-block
                // damage.
                if (blockBase > 0)
                {
                    TryProcs(blockProcs, action, finalDmg, dmg);
                }
                // Logs the damage that reached health after shields and death handling, plus the
                // blocked amount, with the raw amount in the info text.
                if (_sim.IsLoggingEnabled)
                {
                    LogDamage(action, (int)finalDmg, (int)blockBase, (int)dmg);
                }
            }
            else
            {
                // Avoided or fully absorbed hits are logged with their zero or remaining amount
                // before any parry or dodge procs fire.
                if (_sim.IsLoggingEnabled)
                {
                    LogDamage(action, (int)finalDmg, (int)blockBase, (int)dmg);
                }
                // Parry or dodge procs; blockProcs stays null when nothing was avoided, and
                // TryProcs then does nothing.
                TryProcs(blockProcs, action, finalDmg, dmg);
            }

            // Makes sure the recorded max health is read even when no damage landed.
            if (maxDmgHp == -1)
            {
                maxDmgHp = _sim.Player.MaxHealth();
            }

            // Records the damage dealt (0 for avoided hits), the health value before it, and max
            // health.
            _sim.RecordTankHit(finalDmg, hp, maxDmgHp);
        }

        /// <summary>
        /// Checks whether a before-death proc keeps the tank alive against a lethal hit. When
        /// health reaches 2 or more, it returns true and leaves health as the procs left it, and
        /// the caller then treats the hit as fully prevented.
        /// </summary>
        internal bool TryPreventDeath(double finalDmg, double dmg, double hp, BossAction action = null, string label = null)
        {
            // Drop to 1 hp before the before-death procs run, so a heal or save proc can be
            // detected by health rising to 2 or more.
            _sim.Player.AddHealth(1 - hp);
            _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();

            // Procs receive the pre-hit health as the trigger damage value and the incoming damage
            // as the base value.
            TryProcs(_beforeDeathProcs, action, hp, finalDmg, label);

            var newHp = _sim.Player.Health();
            if (newHp < 2)
            {
                // No proc saved the tank, so health is restored to its value before the probe so
                // the caller's death handling sees it.
                _sim.Player.AddHealth(hp - newHp);
                _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();
                return false;
            }

            if (_sim.IsReportEnabled)
            {
                // Prevented damage is reported under the main boss NPC, whichever NPC dealt the
                // hit.
                var row = GetReportRow(_sim.BossNpcTask.NpcId, _preventDeathIdentifier);
                row.Total += (long)finalDmg;
                row.Hit++;
            }

            if (_sim.IsLoggingEnabled)
            {
                _sim.LogInfoEvent("Nope", finalDmg.ToString("F2") + " death prevented");
            }

            return true;
        }

        /// <summary>
        /// Handles a lethal hit: counts the death, reports overkill, opens the death window, leaves
        /// health so the caller's next subtraction ends at 1 hp, marks the self ally dead and
        /// schedules the revive. Boss damage and the player's action list both stay frozen for
        /// TANK_DEAD_MS.
        /// </summary>
        public void KillTank(double overkill, bool isReportEnabled)
        {
            _sim.Deaths++;
            _sim.BossTask.ReportOverkill(overkill, isReportEnabled);

            // Boss damage is ignored until the revive 3000 ms later; DoDamage returns early while
            // CurrentTimeMs <= DeadUntilMs.
            Freeze(ActionListTask.TANK_DEAD_MS);
            var ally = _sim.ClosestAlly[AllyTypes.Self];
            // Raises health by overkill + 1 so the following damage subtraction leaves exactly 1
            // hp while the tank waits to be revived.
            _sim.Player.AddHealth(overkill + 1);
            ally.SyncWithPlayer();
            ally.IsDead = true;
            // The revive is scheduled for the moment the death window closes.
            _sim.ScheduleTask(_rezTask, _sim.CurrentTimeMs + ActionListTask.TANK_DEAD_MS);

            // The player's action list is paused for the same length as the death window.
            _sim.MainActionListTask.Freeze(ActionListTask.TANK_DEAD_MS);
        }

        /// <summary>
        /// Revives the tank to 60% health. Example: with max health 100000 and 1 hp, it adds 59999,
        /// which also counts as healing received.
        /// </summary>
        private void Rez()
        {
            double hp = _sim.Player.Health();
            // Sets health to 60% of max no matter what the current health is; the amount added is
            // counted as healing received.
            var newHp = _sim.Player.MaxHealth() * .6 - hp;
            _sim.Player.AddHealth(newHp);
            var ally = _sim.ClosestAlly[AllyTypes.Self];
            ally.IsDead = false;
            ally.SyncWithPlayer();
            _sim.TankHealingReceived += newHp;

            if (_sim.IsLoggingEnabled)
            {
                _sim.LogInfoEvent("+Rez", "Battle Rez to 60% HP");
            }
        }

        /// <summary>
        /// Overwrites any earlier window. The window runs from now for durationMs, and DoDamage
        /// treats its end time as still inside it.
        /// </summary>
        public void Freeze(int durationMs)
        {
            DeadUntilMs = _sim.CurrentTimeMs + durationMs;
        }

        /// <summary>
        /// Overkill is added to the report row as a negative total, with one hit counted.
        /// </summary>
        public void ReportOverkill(double val, bool isReportEnabled)
        {
            if (isReportEnabled)
            {
                var row = GetReportRow(_sim.BossNpcTask.NpcId, _overkillIdentifier);
                row.Total += -(long)val;
                row.Hit++;
            }
            if (_sim.IsLoggingEnabled)
            {
                _sim.LogInfoEvent("Overkill", val.ToString("F2") + " overkill, waiting for brez");
            }
        }

        public void ReportMaxHealthBenefit(double finalDmg, double maxHealth, bool isReportEnabled)
        {
        }
        
        /// <summary>
        /// Returns the amount of time before a big hit should happen, returns 0 if a big spell is already happening
        /// </summary>
        /// <returns></returns>
        public double NextBigHitMs(bool magicOnly = false, bool physicalOnly = false, bool avoidableOnly = false)
        {
            // A positive InBigMelee means a big melee phase is running, which counts for every
            // filter except magicOnly.
            if (!magicOnly && InBigMelee > 0)
            {
                return 0;
            }

            // An active big debuff counts as a big hit already in progress. Attack speed and
            // physical debuffs count only if magicOnly is false; magic debuffs count only when no
            // physical or avoidable filter is set; any other type always counts.
            if (_bigDebuffs.Count > 0)
            {
                foreach (var v in _bigDebuffs)
                {
                    switch (v.Action.Type)
                    {
                        case BossActionTypes.AttackSpeedIncrease:
                        case BossActionTypes.PhysicalDamageIncrease:
                            if (!magicOnly)
                            {
                                return 0;
                            }
                            continue;
                        case BossActionTypes.MagicDamageIncrease:
                            if (!physicalOnly && !avoidableOnly)
                            {
                                return 0;
                            }
                            continue;
                        default:
                            return 0;
                    }
                }
            }

            // Smallest time found over all NPCs; int.MaxValue means nothing matched.
            int ret = int.MaxValue;
            foreach (var v in _npcActions.Values)
            {
                if (v.Sequence != null)
                {
                    // Walks the sequence once in a circle from the current position, adding up the
                    // gaps until the first predictable action that matches the filter.
                    int pos = 0;
                    int seqPos = v.SeqPos;
                    var task = v.Sequence[seqPos];
                    if (task == null)
                    {
                        return 0;
                    }

                    // The walk starts at the currently scheduled entry and adds its remaining
                    // time, then the stored gaps of the entries after it. Example: if the current
                    // entry is due in 500 ms and the next entry is a predictable hit with a 3000
                    // ms gap, the result is 3500.
                    var match = false;
                    int t = 0;
                    while (pos < v.Sequence.Count)
                    {
                        task = v.Sequence[seqPos];
                        // Entries that are not yet scheduled add their stored gap; scheduled ones
                        // add their remaining time.
                        if (task.ScheduledTimeMs == NOT_SCHEDULED)
                        {
                            t += task.GetTimeMs();
                        }
                        else
                        {
                            t += task.ScheduledTimeMs - _sim.CurrentTimeMs;
                        }

                        // Filters apply in priority order: magicOnly matches non-physical hits,
                        // physicalOnly matches physical hits, avoidableOnly matches avoidable
                        // hits, and with no filter any predictable hit matches.
                        if (task.IsPredictable)
                        {
                            if (magicOnly ? !task.IsPhysical
                                : physicalOnly ? task.IsPhysical
                                : avoidableOnly ? task.IsAvoidable
                                : true
                                )
                            {
                                match = true;
                                break;
                            }
                        }

                        pos++;
                        seqPos++;
                        if (seqPos >= v.Sequence.Count)
                        {
                            seqPos = 0;
                        }
                    }

                    if (match)
                    {
                        ret = Math.Min(ret, t);
                    }
                }

                // Once actions count only while they are scheduled, using their remaining time.
                if (v.Once != null)
                {
                    foreach (var task in v.Once)
                    {
                        if (task.ScheduledTimeMs != NOT_SCHEDULED && task.IsPredictable)
                        {
                            if (magicOnly ? !task.IsPhysical
                                : physicalOnly ? task.IsPhysical
                                : avoidableOnly ? task.IsAvoidable
                                : true
                                )
                            {
                                ret = Math.Min(ret, task.ScheduledTimeMs - _sim.CurrentTimeMs);
                            }
                        }
                    }
                }
            }

            // Ticking periodic effects past their threshold count by the time of their next tick.
            foreach (var v in _tickingPredictables)
            {
                if (v.ScheduledTimeMs != NOT_SCHEDULED)
                {
                    if (magicOnly ? !v.Action.IsPhysical
                        : physicalOnly ? v.Action.IsPhysical
                        : avoidableOnly ? v.Action.CanAvoid
                        : true
                        )
                    {
                        ret = Math.Min(ret, v.ScheduledTimeMs - _sim.CurrentTimeMs);
                    }
                }
            }

            // Falls back to 6 seconds when nothing predictable is found.
            return ret == int.MaxValue ? 6 * 1000 : ret;
        }

        /// <summary>
        /// Time until a Taunt gives aggro back to the player, using the same lookahead walk as
        /// NextBigHitMs. It is 0 when the player already has aggro or the main boss has no
        /// sequence, and 6000 ms when no taunt is found.
        /// </summary>
        public double AggroMs()
        {
            if (_haveAggro || _bossNpcState.Sequence == null)
            {
                return 0;
            }

            int ret = int.MaxValue;
            foreach (var v in _npcActions.Values)
            {
                if (v.Sequence != null)
                {
                    int pos = 0;
                    int seqPos = v.SeqPos;
                    var task = v.Sequence[seqPos];
                    if (task == null)
                    {
                        return 0;
                    }

                    bool match = false;
                    int t = 0;
                    while (pos < v.Sequence.Count)
                    {
                        task = v.Sequence[seqPos];
                        if (task.ScheduledTimeMs == NOT_SCHEDULED)
                        {
                            t += task.GetTimeMs();
                        }
                        else
                        {
                            t += task.ScheduledTimeMs - _sim.CurrentTimeMs;
                        }

                        if (task.Type == BossActionTypes.Taunt)
                        {
                            match = true;
                            break;
                        }

                        pos++;
                        seqPos++;
                        if (seqPos >= v.Sequence.Count)
                        {
                            seqPos = 0;
                        }
                    }

                    if (match)
                    {
                        ret = Math.Min(ret, t);
                    }
                }

                if (v.Once != null)
                {
                    foreach (var task in v.Once)
                    {
                        if (task.Type == BossActionTypes.Taunt)
                        {
                            ret = Math.Min(ret, task.ScheduledTimeMs - _sim.CurrentTimeMs);
                        }
                    }
                }
            }

            return ret == int.MaxValue ? 6 * 1000 : ret;
        }

        /// <summary>
        /// Time until an OffTankTaunt takes aggro away, using the same lookahead walk; 0 when the
        /// player already lacks aggro.
        /// </summary>
        public double LoseAggroMs()
        {
            if (!_haveAggro)
            {
                return 0;
            }

            int ret = int.MaxValue;
            foreach (var v in _npcActions.Values)
            {
                if (v.Sequence != null)
                {
                    int pos = 0;
                    int seqPos = v.SeqPos;
                    var task = v.Sequence[seqPos];
                    if (task == null)
                    {
                        return 0;
                    }

                    bool match = false;
                    int t = 0;
                    while (pos < v.Sequence.Count)
                    {
                        task = v.Sequence[seqPos];
                        if (task.ScheduledTimeMs == NOT_SCHEDULED)
                        {
                            t += task.GetTimeMs();
                        }
                        else
                        {
                            t += task.ScheduledTimeMs - _sim.CurrentTimeMs;
                        }

                        if (task.Type == BossActionTypes.OffTankTaunt)
                        {
                            match = true;
                            break;
                        }

                        pos++;
                        seqPos++;
                        if (seqPos >= v.Sequence.Count)
                        {
                            seqPos = 0;
                        }
                    }

                    if (match)
                    {
                        ret = Math.Min(ret, t);
                    }
                }

                if (v.Once != null)
                {
                    foreach (var task in v.Once)
                    {
                        if (task.Type == BossActionTypes.OffTankTaunt)
                        {
                            ret = Math.Min(ret, task.ScheduledTimeMs - _sim.CurrentTimeMs);
                        }
                    }
                }
            }

            // Also bounded by the time until no target is available.
            var noTarget = Convert.ToInt32(_sim.SecondsUntilNoTarget() * 1000);

            // Example: an OffTankTaunt 8000 ms away with no target in 5 seconds returns 5000.
            return Math.Min(ret == int.MaxValue ? 6 * 1000 : ret, noTarget);
        }

        /// <summary>
        /// Logs a parried or dodged hit; melee hits are typed as swings and everything else as
        /// spells.
        /// </summary>
        private void LogMiss(BossAction action, SpellMissEnum missType)
        {
            _sim.Log.Add(new SpellMissEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = action.Npc.Id,
                TargetId = _sim.Player.Id,
                SpellId = action.Identifier.Id,
                Type = action.Type == BossActionTypes.Melee ? SpellTypes.Swing : SpellTypes.Spell,
                MissType = missType
            });
        }

        /// <summary>
        /// Logs a hit on the player after mitigation; the unmitigated amount goes in the info text.
        /// </summary>
        private void LogDamage(BossAction action, int amount, int blocked, int raw)
        {
            // Blocked is the amount the block removed; Amount is what remained after shields and
            // death handling.
            _sim.Log.Add(new SpellDamageEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = action.Npc.Id,
                TargetId = _sim.Player.Id,
                SpellId = action.Identifier.Id,
                Type = action.Type == BossActionTypes.Melee ? SpellTypes.Swing : SpellTypes.Spell,
                Amount = amount,
                Blocked = blocked
            });
            // The info text is stored under the index of the event just added, so this line has to
            // follow the Add directly.
            _sim.LogInfo[_sim.Log.Count - 1] = $"{raw} before mitigation";
        }

        /// <summary>
        /// Local utility to make it easier to track normal damage events from boss-specific spells
        /// </summary>
        private FightReportRow GetReportRow(int npcId, SpellIdentifier ident)
        {
            // Report rows are keyed by the NPC's first unit id and the identifier's internal Id.
            return _sim.Data.GetNopeRow(_sim.NpcToFirstUnitId[npcId], ident.Id);
        }

        /// <summary>
        /// Per-NPC copy of a configured action. The formula fields hold parser handles, and -1
        /// marks an optional formula as absent.
        /// </summary>
        internal class BossAction
        {
            public string Name;
            public BossActionTypes Type;
            public NpcTask Npc;
            public string Phase;
            /// <summary>
            /// Set for cyclic entries; BossActionTask then schedules the next entry instead of
            /// repeating itself.
            /// </summary>
            public bool IsSequence;

            /// <summary>
            /// Stored offset set by SetTimeMs: the gap from the previous entry for sequence
            /// actions, and the absolute time for once actions.
            /// </summary>
            public int TimeMs;
            public int TimeMsFunc;
            public int DurationMsFunc = -1;
            public int IntervalMsFunc = -1;
            public int CastMsFunc = -1;
            public string AffectedName;
            public int RepeatMsFunc = -1;
            public int RepeatDurationMsFunc = -1;
            public int AmountFunc = -1;
            public int BigThresholdFunc = -1;
            /// <summary>
            /// Damage factor from effects that name this action through AffectedName; it multiplies
            /// in before the NPC-wide multipliers. Reset restores 1.
            /// </summary>
            public double Mult = 1;
            public bool IsPhysical;
            public bool IsBleed;
            public bool CanAvoid;
            public bool CanBlock;
            public bool IsAoe;
            public bool IsMelee;
            public bool IsPredictable;
            public bool IsStacking;
            public bool UsableWhileCasting;
            public bool OnlyMainTarget;
            public bool OnlyWhileTargetable;
            public SpellIdentifier Identifier;

            public void Reset()
            {
                Mult = 1;
            }

            public BossAction Clone()
            {
                return (BossAction)MemberwiseClone();
            }
        }

        /// <summary>
        /// Scheduled event for one action on one NPC. Buff, periodic and cast actions delegate to a
        /// shared ExpireTask; damage, melee, movement and taunts run directly. Sequence entries
        /// schedule the next entry, and other entries may repeat.
        /// </summary>
        internal class BossActionTask : WowSimulatorTask
        {
            private readonly BossTask _boss;
            private readonly NpcActionState _state;
            private readonly BossAction _action;
            private readonly ExpireTask _expireTask;
            /// <summary>
            /// End time of the repeat window; -1 means the window is not fixed yet or has no limit.
            /// </summary>
            private int _repeatFinishMs;

            public BossActionTask(BossTask boss, NpcActionState state, BossAction action, WowSimulator sim)
                : base(sim)
            {
                _boss = boss;
                _state = state;
                _action = action;

                // add to tasks if this is a buff/debuff
                switch (_action.Type)
                {
                    case BossActionTypes.AttackSpeedIncrease:
                    case BossActionTypes.MagicDamageIncrease:
                    case BossActionTypes.PhysicalDamageIncrease:
                    case BossActionTypes.DamageIncrease:
                    case BossActionTypes.Periodic:
                    case BossActionTypes.StackingDamageIncrease:
                        // Effect types get an ExpireTask only when a duration, interval or cast
                        // time is configured.
                        if (_action.DurationMsFunc != -1
                            || _action.IntervalMsFunc != -1
                            || _action.CastMsFunc != -1)
                        {
                            // Buffs with the same NPC and action name share one ExpireTask, so
                            // repeats refresh the same effect instead of stacking copies.
                            _boss._expireTasks.GetOrAdd(action.Npc.Id).TryGetValue(action.Name, out _expireTask);

                            // The first BossActionTask for a name creates the ExpireTask with its
                            // own BossAction and state; later ones for the same NPC and name reuse
                            // it.
                            if (_expireTask == null)
                            {
                                _expireTask = _boss._expireTasks[action.Npc.Id][action.Name] = new ExpireTask(
                                    _boss, _state, _action, _sim);
                            }
                        }
                        break;
                }
            }

            /// <summary>
            /// Resets this task's action multiplier, the shared ExpireTask and the repeat window.
            /// </summary>
            public override void Reset()
            {
                _action.Reset();
                if (_expireTask != null)
                {
                    _expireTask.Reset();
                }
                _repeatFinishMs = -1;
            }

            public override void OnExecute()
            {
                // Source and target are restored at the end, because the task temporarily makes
                // its own NPC the current target.
                var ogSource = _sim.CurrentSourceTask;
                var ogTarget = _sim.CurrentNpcTask;

                // only trigger stuff for alive npcs
                if (_action.Npc.IsDead)
                {
                    // An early return here also skips scheduling the next sequence entry or
                    // repeat, so this task's chain ends while the NPC is dead or outside its
                    // phase.
                    return;
                }
                if (_action.Phase != null && _sim.CurrentPhase() != _action.Phase)
                {
                    return;
                }

                _sim.SetSource();
                _sim.SetTarget(_action.Npc);

                // check for conditionals
                bool condition = !_action.OnlyMainTarget || _boss._haveAggro;
                // OnlyWhileTargetable actions also require the NPC to be present.
                condition &= !_action.OnlyWhileTargetable || _action.Npc.IsPresent;
                // Non-melee actions are held back while the NPC is casting unless they are flagged
                // usable while casting.
                condition &= !_boss._isCasting.GetOrDefault(_action.Npc.Id) || _action.UsableWhileCasting;

                // this is a tracked tickable buff/debuff
                if (_expireTask != null)
                {
                    // When the condition fails the effect is skipped, but the sequence or repeat
                    // below still advances.
                    if (condition)
                    {
                        _expireTask.Start(); // do the Start method again, which will either begin the cast, or do the buff/debuff again
                    }
                }
                // this is damage
                else
                {
                    switch (_action.Type)
                    {
                        // Melee ignores the condition: DoMelee applies its own checks and keeps
                        // the swing timer running.
                        case BossActionTypes.Melee:
                            DoMelee();
                            break;
                        case BossActionTypes.PhysicalStrike:
                        case BossActionTypes.MagicStrike:
                        case BossActionTypes.PhysicalSpell:
                        case BossActionTypes.MagicSpell:
                        case BossActionTypes.PhysicalAoeSpell:
                        case BossActionTypes.MagicAoeSpell:
                            if (condition)
                            {
                                _boss.DoDamage(_state, _action, 1);
                            }
                            break;
                        case BossActionTypes.Move:
                            Move();
                            break;
                        // Taunts act only when they change the aggro state, so a repeated Taunt
                        // does nothing.
                        case BossActionTypes.Taunt:
                            if (!_boss._haveAggro)
                            {
                                ToggleAggro();
                            }
                            break;
                        case BossActionTypes.OffTankTaunt:
                            if (_boss._haveAggro)
                            {
                                ToggleAggro();
                            }
                            break;
                    }
                }

                // still schedule if a sequence action
                if (_action.IsSequence)
                {
                    // set next sequential skill to happen
                    var nextPos = _state.SeqPos + 1;
                    // The wraparound is what makes the sequence cyclic.
                    if (nextPos >= _state.Sequence.Count)
                    {
                        nextPos = 0;
                    }

                    var nextTask = _state.Sequence[nextPos];
                    // The next entry's stored gap is the wait, unless a random delay or taunt
                    // jitter replaces it below.
                    var wait = nextTask._action.TimeMs;

                    // Rng.Next has an exclusive upper bound, so the + 1 makes total + plus
                    // reachable.
                    if (_action.Type == BossActionTypes.RandomDelay)
                    {
                        var total = _sim.ExecuteIntFormula(_action.DurationMsFunc);
                        var start = Math.Max(wait - total, 0);
                        var plus = Convert.ToInt32(total * _sim.ExecuteDoubleFormula(_action.AmountFunc));
                        // Random delay: wait is spread ± amount*total around total, then offset by
                        // any remaining gap (next TimeMs - total, floored at 0). Example: total
                        // 2000 and amount 0.25 gives 1500 to 2500 ms.
                        wait = _sim.Rng.Next(total - plus, total + plus + 1) + start;
                    }
                    else if (nextTask._action.Type == BossActionTypes.Taunt
                        || nextTask._action.Type == BossActionTypes.OffTankTaunt)
                    {
                        // Taunt timing gets ±250 ms jitter, never negative.
                        wait = _sim.Rng.Next(Math.Max(0, wait - 250), wait + 250 + 1);
                    }

                    // SeqPos moves to the entry being scheduled, so the lookahead methods start
                    // from the pending one.
                    _state.SeqPos = nextPos;
                    _sim.ScheduleTask(nextTask, _sim.CurrentTimeMs + wait);
                }
                // schedule next repeat
                else if (_action.RepeatMsFunc != -1)
                {
                    // The repeat window is fixed on the first repeat and lasts until the task is
                    // reset.
                    if (_repeatFinishMs == -1 && _action.RepeatDurationMsFunc != -1)
                    {
                        // Example: a 30 s repeat duration whose first run is at 10000 ms fixes the
                        // finish at 40000 ms; repeats are scheduled while the current time is
                        // below that.
                        _repeatFinishMs = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_action.RepeatDurationMsFunc);
                    }

                    // Without a repeat duration, the action repeats every RepeatSec until the NPC
                    // dies or leaves its phase.
                    if (_repeatFinishMs == -1 || _sim.CurrentTimeMs < _repeatFinishMs)
                    {
                        var repeat = _sim.ExecuteIntFormula(_action.RepeatMsFunc);
                        _sim.ScheduleTask(this, _sim.CurrentTimeMs + repeat);
                    }
                }

                _sim.SetSource(ogSource);
                _sim.SetTarget(ogTarget);
            }

            /// <summary>
            /// Read-only views used by the lookahead methods.
            /// </summary>
            public BossActionTypes Type => _action.Type;
            public bool IsPredictable => _action.IsPredictable;
            public bool IsPhysical => _action.IsPhysical;
            public bool IsAvoidable => _action.CanAvoid;
            public bool IsBlockable => _action.CanBlock;
            public string Phase => _action.Phase;

            public int GetTimeMs()
            {
                return _action.TimeMs;
            }

            public int SetTimeMs(int prevMs)
            {
                // Returns the absolute time so the next call can subtract it.
                var ret = _sim.ExecuteIntFormula(_action.TimeMsFunc);
                // Sequence times are stored as offsets from the previous entry. Example: absolute
                // times 0, 5000 and 8000 store 0, 5000 and 3000.
                _action.TimeMs = ret - prevMs;

                return ret;
            }

            /// <summary>
            /// Does the typical attack->check if attack is done->schedule next attack
            /// </summary>
            private void DoMelee()
            {
                // check if damage
                if (!_boss._isCasting.GetOrDefault(_action.Npc.Id) 
                    && _boss._haveAggro && _action.Npc.IsPresent && _action.Npc.DistanceYd <= _sim.AttackRangeYd)
                {
                    // Melee lands only when the NPC is not casting, the player has aggro, and the
                    // NPC is present and within attack range; otherwise the swing is skipped but
                    // the timer continues.
                    _boss.DoDamage(_state, _action, 1);
                }

                // check if casting
                if (!_action.Npc.IsDead)
                {
                    // Example: a 2000 ms interval at attack speed 1.25 becomes 1600 ms.
                    var next = _sim.ExecuteIntFormula(_action.IntervalMsFunc);
                    if (_state.AttackSpeed != 1 && _state.AttackSpeed != 0)
                    {
                        // Faster attack speed shortens the swing interval. An AttackSpeed of 0 is
                        // treated as 1 to avoid dividing by zero.
                        next = Convert.ToInt32(next / _state.AttackSpeed);
                    }

                    // A zero interval would reschedule at the same time without end.
                    if (next == 0)
                    {
                        throw new ChillFormatException("Boss attack speed returned 0, this will cause a loop.");
                    }

                    // Each swing schedules the next, so melee continues for as long as the NPC is
                    // alive.
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + next);
                }
            }

            private void Move()
            {
                // Positive amounts increase the NPC's distance and negative ones decrease it; 0
                // does nothing and logs nothing.
                var move = _sim.ExecuteDoubleFormula(_action.AmountFunc);
                if (move == 0)
                {
                    return;
                }

                // RangeCheckKey is incremented so range-dependent results are recomputed.
                _action.Npc.SetDistance(_action.Npc.DistanceYd + move);
                _sim.RangeCheckKey++;

                if (_sim.IsLoggingEnabled)
                {
                    _sim.LogInfoEvent("+Move", string.Format("{0} {1} moved {2} yds", _action.Npc.Json.Name, _action.Npc.Id, move));
                }
            }

            private void ToggleAggro()
            {
                // Flips aggro; OnExecute calls this only when the taunt type matches the current
                // state.
                _boss._haveAggro = !_boss._haveAggro;

                if (_sim.IsLoggingEnabled)
                {
                    _sim.LogInfoEvent((_boss._haveAggro ? '+' : '-') + "Aggro", "Taunt by " + (_boss._haveAggro ? "Me" : "OT"));
                }
            }
        }

        /// <summary>
        /// Timed effect shared by all tasks with the same NPC and action name. It runs in one of
        /// three modes: a multiplier buff on the NPC removed on expiry, periodic damage or a
        /// stacking damage increase applied on each tick, or a cast followed by one hit.
        /// </summary>
        internal class ExpireTask : WowSimulatorTask
        {
            private BossTask _boss;
            private NpcActionState _state;
            private BossAction _action;

            /// <summary>
            /// _isBuff covers the four multiplier types, and _isPeriodicDmg covers the other types
            /// with a duration or interval. A type with only a cast time has neither flag and deals
            /// one hit when Start resolves.
            /// </summary>
            private readonly bool _isBuff;
            private readonly bool _isPeriodicDmg;

            /// <summary>
            /// Current amount, stack count, periodic end time and cast flag; Reset zeroes them all.
            /// _amount and _stack must keep matching what was applied until RemoveBuff divides it
            /// out.
            /// </summary>
            double _amount;
            int _stack;
            int _finishMs;
            bool _isCasting;
            public BossAction Action => _action;

            public ExpireTask(BossTask boss, NpcActionState state, BossAction action, WowSimulator sim) : base(sim)
            {
                _boss = boss;
                _state = state;
                _action = action;

                switch (_action.Type)
                {
                    case BossActionTypes.AttackSpeedIncrease:
                    case BossActionTypes.MagicDamageIncrease:
                    case BossActionTypes.PhysicalDamageIncrease:
                    case BossActionTypes.DamageIncrease:
                        _isBuff = true;
                        break;
                    default:
                        if (_action.DurationMsFunc != -1 || _action.IntervalMsFunc != -1)
                        {
                            _isPeriodicDmg = true;
                        }
                        break;
                }
            }
            
            public override void Reset()
            {
                _amount = 0;
                _stack = 0;
                _finishMs = 0;
                _isCasting = false;
            }

            /// <summary>
            /// To be called when it needs to start over and first begins its cast
            /// </summary>
            public void Start()
            {
                // First call starts the cast and reschedules this task for when the cast ends; the
                // next call, coming through OnExecute, resolves the effect.
                if (!_isCasting && _action.CastMsFunc != -1)
                {
                    // While this flag is set, the NPC's melee and any actions not marked
                    // UsableWhileCasting are held back.
                    _isCasting = true;
                    _boss._isCasting[_action.Npc.Id] = true;

                    var cast = _sim.ExecuteIntFormula(_action.CastMsFunc);
                    // The task schedules itself for the end of the cast. When it runs through
                    // OnExecute with neither mode set, it calls Start again, which takes the
                    // resolve branch.
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + cast);

                    if (_sim.IsLoggingEnabled)
                    {
                        LogCastStart();
                    }
                }
                else
                {
                    // A cast success is logged only when a cast was in progress.
                    if (_isCasting && _sim.IsLoggingEnabled)
                    {
                        LogCastSuccess();
                    }
                    _isCasting = false;
                    // Clears the NPC's casting flag, which lets blocked melee and other actions
                    // run again.
                    _boss._isCasting[_action.Npc.Id] = false;

                    // Resolves as a buff, periodic effect or single hit, checked in that order.
                    if (_isBuff)
                    {
                        StartBuff();
                        return;
                    }
                    if (_isPeriodicDmg)
                    {
                        StartPeriodic();
                        return;
                    }
                    _boss.DoDamage(_state, _action, 1);
                }
            }

            /// <summary>
            /// Canceling first makes a refresh restart the timer instead of leaving an older tick
            /// pending.
            /// </summary>
            private void StartPeriodic()
            {
                _sim.CancelTask(this);
                // Duration is optional here, but interval is required.
                var duration = _action.DurationMsFunc == -1 ? 0 : _sim.ExecuteIntFormula(_action.DurationMsFunc);
                var interval = _sim.ExecuteIntFormula(_action.IntervalMsFunc);
                if (interval == 0)
                {
                    throw new ChillFormatException("Interval was 0 for a periodic boss action: " + _action.Name);
                }
                // A duration of 0 means the effect runs until the end of the fight.
                _finishMs = duration == 0 ? _sim.DurationMs
                    : _sim.CurrentTimeMs + duration;

                // A stacking damage increase resets its stack count and applies its first stack
                // now; later ticks add stacks.
                if (_action.Type == BossActionTypes.StackingDamageIncrease)
                {
                    _amount = _sim.ExecuteDoubleFormula(_action.AmountFunc);
                    if (_amount == 0)
                    {
                        return;
                    }
                    _stack = 0;
                    ApplyBuff();
                }
                else if (_action.IsStacking)
                {
                    // Stacking periodic damage gains a stack on each refresh, and each tick
                    // multiplies raw damage by the stack count. Example: after the third refresh,
                    // ticks deal 3 times the amount.
                    _stack++;
                }
                else
                {
                    _stack = 1;
                }

                // The first tick comes one interval after the start.
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + interval);

                if (_action.Type != BossActionTypes.StackingDamageIncrease)
                {
                    if (_action.BigThresholdFunc != -1)
                    {
                        // Periodics at or above their threshold are tracked for NextBigHitMs;
                        // below it they are removed.
                        if (_stack >= _sim.ExecuteDoubleFormula(_action.BigThresholdFunc))
                        {
                            _boss._tickingPredictables.Add(this);
                        }
                        else
                        {
                            _boss._tickingPredictables.Remove(this);
                        }
                    }

                    if (_sim.IsLoggingEnabled)
                    {
                        if (_action.IsStacking && _stack > 1)
                        {
                            LogAura(SpellAuraEventType.AppliedDose, _stack);
                        }
                        else
                        {
                            LogAura(SpellAuraEventType.Applied, _stack);
                        }
                    }
                }
            }

            /// <summary>
            /// Refreshes a multiplier buff on the NPC: it cancels the pending expiry, removes the
            /// old factor, applies the new amount and schedules expiry after the duration. A 0
            /// duration stops right after the cancel; a 0 amount removes the old factor and
            /// schedules nothing.
            /// </summary>
            private void StartBuff()
            {
                _sim.CancelTask(this);
                var duration = _sim.ExecuteIntFormula(_action.DurationMsFunc);
                if (duration == 0)
                {
                    return;
                }

                // A refresh removes the old factor before applying the new amount, so multipliers
                // never stack across casts.
                RemoveBuff(false);
                _amount = _sim.ExecuteDoubleFormula(_action.AmountFunc);
                if (_amount == 0)
                {
                    _stack = 0;
                    return;
                }

                ApplyBuff();
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + duration);
            }

            /// <summary>
            /// An expiring buff is removed, a periodic effect ticks and then reschedules or
            /// finishes, and any other mode goes through Start again.
            /// </summary>
            public override void OnExecute()
            {
                var ogSource = _sim.CurrentSourceTask;
                var ogTarget = _sim.CurrentNpcTask;

                _sim.SetSource();
                _sim.SetTarget(_action.Npc);

                // either clear the buff or do another stack for periodic dmg
                if (_isBuff)
                {
                    RemoveBuff(true);
                }
                else if (_isPeriodicDmg)
                {
                    // A dead NPC deals no tick damage, and the effect then finishes because the
                    // check below requires a living NPC.
                    if (!_action.Npc.IsDead)
                    {
                        if (_action.Type == BossActionTypes.StackingDamageIncrease)
                        {
                            ApplyBuff();
                        }
                        else
                        {
                            _boss.DoDamage(_state, _action, _stack);
                        }
                    }
                    bool done = true;
                    if (_sim.CurrentTimeMs < _finishMs && !_action.Npc.IsDead)
                    {
                        var interval = _sim.ExecuteIntFormula(_action.IntervalMsFunc);
                        if (interval == 0)
                        {
                            throw new ChillFormatException("Interval returns 0 for periodic boss action: " + _action.Name);
                        }

                        if (_action.Type == BossActionTypes.StackingDamageIncrease)
                        {
                            // Stacking increases schedule their last tick exactly at the finish
                            // time. Example: interval 4000, finish 10000 and now 8000 schedules
                            // 10000; at 10000 one more stack is applied, and then, because time is
                            // no longer below finish, the whole factor is removed.
                            _sim.ScheduleTask(this, Math.Min(_sim.CurrentTimeMs + interval, _finishMs));
                            done = false;
                        }
                        else if (_sim.CurrentTimeMs + interval <= _finishMs)
                        {
                            _sim.ScheduleTask(this, _sim.CurrentTimeMs + interval);
                            _sim.SetSource(ogSource);
                            _sim.SetTarget(ogTarget);
                            done = false;
                        }
                    }

                    if (done)
                    {
                        if (_action.BigThresholdFunc != -1)
                        {
                            _boss._tickingPredictables.Remove(this);
                        }
                        if (_action.Type == BossActionTypes.StackingDamageIncrease)
                        {
                            RemoveBuff(true);
                        }
                        else
                        {
                            // Periodic damage just drops its stacks, since nothing was multiplied
                            // into NPC state.
                            _stack = 0;
                            if (_sim.IsLoggingEnabled)
                            {
                                LogAura(SpellAuraEventType.Removed, 1);
                            }
                        }
                    }
                }
                // recast 
                else
                {
                    // Reached for tasks with neither mode set, which is how the end of a cast gets
                    // resolved.
                    Start();
                }

                _sim.SetSource(ogSource);
                _sim.SetTarget(ogTarget);
            }

            /// <summary>
            /// Adds one stack for stacking effects or sets one stack otherwise, then multiplies the
            /// factor 1 + amount * stack into either the named actions' Mult or the NPC's state.
            /// </summary>
            private void ApplyBuff()
            {
                if (_action.IsStacking || _action.Type == BossActionTypes.StackingDamageIncrease)
                {
                    _stack++;
                }
                else
                {
                    _stack = 1;
                }

                if (_action.AffectedName != null)
                {
                    // Every clone with the affected name on the same NPC is scaled, whether it
                    // sits in the once list or the sequence.
                    if (_boss._actionsByName[_action.Npc.Id].TryGetValue(_action.AffectedName, out var actions))
                    {
                        foreach (var act in actions)
                        {
                            if (_action.Type == BossActionTypes.StackingDamageIncrease)
                            {
                                // A stacking increase first divides out the previous stack's
                                // factor, then multiplies in the new one, so Mult holds a single
                                // factor per buff rather than a compound product. Example: amount
                                // 0.1 going from stack 2 to 3 divides by 1.2 and multiplies by
                                // 1.3.
                                act.Mult /= (1 + _amount * (_stack - 1));
                            }
                            // Example: an amount of 0.2 at one stack multiplies Mult by 1.2.
                            act.Mult *= (1 + _amount * _stack);
                        }
                    }
                }
                else
                {
                    switch (_action.Type)
                    {
                        case BossActionTypes.StackingDamageIncrease:
                            // Same undo-then-apply pattern as the named-action branch above. At
                            // stack 1 the divisor is 1 + amount * 0 = 1, so the first application
                            // only multiplies.
                            _state.DmgMult /= (1 + _amount * (_stack - 1));
                            _state.DmgMult *= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.DamageIncrease:
                            // The plain multiplier types apply the full factor each time;
                            // StartBuff removes the previous factor first, so repeated casts do
                            // not compound.
                            _state.DmgMult *= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.AttackSpeedIncrease:
                            _state.AttackSpeed *= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.PhysicalDamageIncrease:
                            _state.PhysMult *= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.MagicDamageIncrease:
                            _state.MagicMult *= (1 + _amount * _stack);
                            break;
                    }
                }

                if (_action.BigThresholdFunc != -1)
                {
                    // Once the threshold is reached the buff counts as a big debuff for
                    // NextBigHitMs; falling below it removes the buff from that set.
                    if (_stack >= _sim.ExecuteDoubleFormula(_action.BigThresholdFunc))
                    {
                        _boss._bigDebuffs.Add(this);
                    }
                    else
                    {
                        _boss._bigDebuffs.Remove(this);
                    }
                }

                if (_sim.IsLoggingEnabled)
                {
                    LogAura(_stack > 1 ? SpellAuraEventType.AppliedDose : SpellAuraEventType.Applied, _stack);
                }
            }

            /// <summary>
            /// Divides out the factor currently applied. done=false is used by a refresh: it keeps
            /// big-debuff membership and the amount, which StartBuff then overwrites. done=true
            /// ends the effect and clears them.
            /// </summary>
            private void RemoveBuff(bool done)
            {
                if (done && _action.BigThresholdFunc != -1)
                {
                    _boss._bigDebuffs.Remove(this);
                }

                // When _amount is 0 nothing was applied, so there is nothing to divide out.
                if (_amount == 0)
                {
                    return;
                }

                if (_action.AffectedName != null)
                {
                    if (_boss._actionsByName[_action.Npc.Id].TryGetValue(_action.AffectedName, out var actions))
                    {
                        foreach (var act in actions)
                        {
                            // Divides out exactly the factor ApplyBuff multiplied in, using the
                            // current _amount and _stack. _amount and _stack must therefore not
                            // change between apply and remove, or the multiplier drifts.
                            act.Mult /= (1 + _amount * _stack);
                        }
                    }
                }
                else
                {
                    switch (_action.Type)
                    {
                        case BossActionTypes.DamageIncrease:
                        case BossActionTypes.StackingDamageIncrease:
                            // StackingDamageIncrease keeps only one combined factor in DmgMult, so
                            // one division with the final stack count undoes it.
                            _state.DmgMult /= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.AttackSpeedIncrease:
                            _state.AttackSpeed /= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.PhysicalDamageIncrease:
                            _state.PhysMult /= (1 + _amount * _stack);
                            break;
                        case BossActionTypes.MagicDamageIncrease:
                            _state.MagicMult /= (1 + _amount * _stack);
                            break;
                    }
                }

                if (done)
                {
                    _amount = 0;
                    _stack = 0;
                    if (_sim.IsLoggingEnabled)
                    {
                        LogAura(SpellAuraEventType.Removed, 1);
                    }
                }
            }

            /// <summary>
            /// Boss buffs are logged on the npc itself, periodic damage as a debuff on the player.
            /// </summary>
            private void LogAura(SpellAuraEventType type, int stacks)
            {
                _sim.Log.Add(new SpellAuraEvent
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _action.Npc.Id,
                    TargetId = _isBuff ? _action.Npc.Id : _sim.Player.Id,
                    SpellId = _action.Identifier.Id,
                    Type = SpellTypes.Spell,
                    AuraEventType = type,
                    IsDebuff = !_isBuff,
                    Stacks = stacks
                });
            }

            /// <summary>
            /// Cast start and cast success are both logged as going from the NPC to the player.
            /// </summary>
            private void LogCastStart()
            {
                _sim.Log.Add(new SpellCastStartEvent()
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _action.Npc.Id,
                    TargetId = _sim.Player.Id,
                    SpellId = _action.Identifier.Id,
                    Type = SpellTypes.Spell
                });
            }

            private void LogCastSuccess()
            {
                _sim.Log.Add(new SpellCastSuccessEvent()
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _action.Npc.Id,
                    TargetId = _sim.Player.Id,
                    SpellId = _action.Identifier.Id,
                    Type = SpellTypes.Spell
                });
            }
        }

        /// <summary>
        /// Per-hit record for one avoidance stat: the rolled total chance and the report sources
        /// with their contributions, plus for block the amount, the crit chance and whether this
        /// hit was a critical block.
        /// </summary>
        private class AvoidTracker
        {
            /// <summary>
            /// The value passed to SetSpells: either the gear formula result, or -1 for tracking
            /// buffs only.
            /// </summary>
            public double GearAvoid;
            public List<SpellIdentifier> Idents = new List<SpellIdentifier>();
            public List<double> Mults = new List<double>();
            public WowStats Stat;
            /// <summary>
            /// Chance used in the roll, capped at 1; Record divides each source's value by it.
            /// </summary>
            public double Total;
            public bool Crit;
            /// <summary>
            /// -1 until DoDamage evaluates the block formulas, which it does at most once per hit.
            /// </summary>
            public double CritChance = -1;
            public double TotalAmount = -1;

            /// <summary>
            /// Collects report sources only; when reporting is off, just GearAvoid is stored. Buffs
            /// come from the player and debuffs from the main boss NPC task, whichever NPC is
            /// attacking.
            /// </summary>
            public void SetSpells(double gearAvoid, BossTask boss)
            {
                GearAvoid = gearAvoid;
                if (!boss._sim.IsReportEnabled)
                {
                    return;
                }

                // negative values are a special value that just add the stat and the total
                if (gearAvoid >= 0)
                {
                    // Negative gearAvoid is a flag for tracking buffs only, without a gear entry.
                    Idents.Add(boss._statIdentifiers[Stat]);
                    Mults.Add(gearAvoid);
                }

                foreach (var buff in boss._sim.Player.GetTankExtraBuff(Stat))
                {
                    Idents.Add(boss._sim.Player.GetBuff(boss._sim.Player.Id, buff.Key).Identifier);
                    Mults.Add(buff.Value);
                }

                foreach (var debuff in boss._sim.BossNpcTask.GetTankExtraBuff(Stat))
                {
                    Idents.Add(boss._sim.BossNpcTask.GetDebuff(boss._sim.Player.Id, debuff.Key).Identifier);
                    Mults.Add(debuff.Value);
                }
            }

            /// <summary>
            /// Splits avoidAmt among sources by each source's share of Total. Example: a Total of
            /// 0.3 made of gear 0.2 and a buff 0.1 splits 900 into 600 and 300.
            /// </summary>
            public void Record(double avoidAmt, bool success, BossTask boss, int npcId)
            {
                double[] mults = new double[Mults.Count];
                double total = 0;
                int max = -1;
                double maxv = 0;
                for (int i = 0; i < Idents.Count; i++)
                {
                    double mult = Mults[i];
                    mults[i] = mult;
                    total += mult;
                    if (mult > maxv)
                    {
                        maxv = mult;
                        max = i;
                    }
                }
                // If the avoid sources add up to more than 100%, the excess is taken from the
                // largest source so the reported chances never exceed 1. Example: 0.7 and 0.5
                // trims the 0.7 entry to 0.2.
                if (total > 1)
                {
                    // max stays -1 only when no source is positive, and then total cannot exceed
                    // 1, so this index is always valid here.
                    mults[max] = Math.Max(0, mults[max] - (total - 1));
                }
                for (int i = 0; i < Idents.Count; i++)
                {
                    var ident = Idents[i];
                    var perc = mults[i] / Total;
                    if (perc != 0)
                    {
                        var row = boss.GetReportRow(npcId, ident);
                        row.Total += (int)(avoidAmt * perc);

                        // These spell ids count as attempts (Normal); successful avoids are
                        // counted in Hit.
                        if (ident.SpellId == SimConstants.SPELL_ID_BASE_MISS || ident.SpellId == SimConstants.SPELL_ID_BASE_BLOCK
                            || ident.SpellId == SimConstants.SPELL_ID_BASE_DODGE || ident.SpellId == SimConstants.SPELL_ID_BASE_PARRY)
                        {
                            row.Normal += 1;
                        }
                        // Every source with a nonzero share counts a hit when the avoid succeeded.
                        if (success)
                        {
                            row.Hit += 1;
                        }

                        // Critical blocks also add to the crit columns of the base block row.
                        if (Crit && ident.SpellId == SimConstants.SPELL_ID_BASE_BLOCK) // block cast
                        {
                            row.Crit += 1;
                            row.CritTotal += (int)(avoidAmt * perc);
                        }
                    }
                }
            }
        }
    }
}
