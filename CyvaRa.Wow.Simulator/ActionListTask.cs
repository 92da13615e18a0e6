/*
 * Runs one rotation (for the player, a pet or a secondary list) inside an event-driven combat
 * simulation. It turns rotation JSON into a tree of ActionListEntry nodes. Each time the task
 * executes, it picks a target, walks that tree in priority order to choose an entry, performs it,
 * and schedules its own next run. Casts and channels are finished by the nested CastTask and
 * ChannelTask, repeat spells by pooled RepeatTask objects, and optional off-GCD weaving by
 * OffGcdCheckTask and OffGcdExecuteTask. Human timing comes from random reaction, lag, key-press
 * and anticipation delays, with simulator snapshotting used while anticipating. Reset must run
 * before the first execution because it builds the per-node List arrays that ChooseAction walks,
 * and most methods restore the simulator's current source, target and ally before returning.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    /// <summary>
    /// Scheduled with the highest priority and marked insignificant. The fields below hold the
    /// parsed configuration, the entry tree, and the transient flags that carry decisions from one
    /// execution to the next.
    /// </summary>
    class ActionListTask : WowSimulatorTask
    {
        public const int TANK_DEAD_MS = 3000;
        /// <summary>
        /// OnExecute throws once the same entry (null included) has been chosen in more than this
        /// many consecutive executions, treating it as a loop in the rotation logic.
        /// </summary>
        private const int MAX_ACTION_REPEATS = 1000;

        /// <summary>
        /// When set, the next chosen action is not performed at once; it is postponed by a random
        /// reaction-plus-lag delay in the reacting branch of OnExecute.
        /// </summary>
        private bool _reacting;
        /// <summary>
        /// When set, GetNextAction evaluates choices against snapshotted state, and
        /// ScheduleSpellWait adds key-press delay to the snapshot time rather than to the current
        /// time.
        /// </summary>
        private bool _chaining;
        /// <summary>
        /// Set after a channel whose spell chains with itself. While set, OnExecute only acts at
        /// once when the chosen spell is the last GCD spell; any other choice takes the reacting
        /// path.
        /// </summary>
        private bool _chainSelfOnly;
        /// <summary>
        /// Read by GetNextAction: when this and _chaining are both set and nothing usable was
        /// chosen, chaining is dropped and the choice is repeated without it. ClearState and Reset
        /// clear it.
        /// </summary>
        private bool _tryReactOnChainFail;
        /// <summary>
        /// End of the anticipation window set by ScheduleNextSignificant, or NOT_SCHEDULED.
        /// ClearState keeps it when a run that chose nothing happens before it, so a pending window
        /// survives empty runs.
        /// </summary>
        private int _nextAnticipateMs;

        /// <summary>
        /// An entry chosen earlier but postponed. GetNextAction tries it first if it can still
        /// execute and clears it in every case, so it is used for at most one choice.
        /// </summary>
        private ActionListEntry _nextAction;

        /// <summary>
        /// One cast task and one channel task per list, refilled for every spell, so a list tracks
        /// at most one cast and one channel at a time.
        /// </summary>
        private CastTask _castTask;
        private ChannelTask _channelTask;
        /// <summary>
        /// Null unless off-GCD checks are enabled in the rotation (or in the source list for a
        /// copy); every use below is guarded by a null check.
        /// </summary>
        private OffGcdCheckTask _offGcdTask;
        /// <summary>
        /// Set when OffGcdCheckTask hands an action to its execute task, so that after that action
        /// runs the check task is restarted at the same time to look for another one.
        /// </summary>
        private bool _rescheduleOffGcdCheck;
        /// <summary>
        /// Created lazily per spell name by ScheduleChainableOffGcdEvent. These tasks do nothing
        /// when executed, so scheduling one only places an event on the timeline shortly before
        /// that spell leaves cooldown.
        /// </summary>
        private Dictionary<string, ChainOffGcdTask> _chainOffGcdTasks = new Dictionary<string, ChainOffGcdTask>();

        /// <summary>
        /// Start time of the last player cast, read on the next OnExecute to record how long the
        /// cast or GCD actually took; int.MinValue means nothing is pending.
        /// </summary>
        private int _lastCastStartMs;
        /// <summary>
        /// Spell recorded with _lastCastStartMs; both are cleared together once the time is
        /// recorded.
        /// </summary>
        private SpellAction _lastCastSpell;

        /// <summary>
        /// Root of the entry tree. Its children are the top-level rotation entries, and its Id and
        /// Label are taken from the same counter as every other entry.
        /// </summary>
        private ActionListEntry _root;
        /// <summary>
        /// Spells with a power cost, alternate-power spells and power-threshold switches found in
        /// the tree; each stays null when nothing qualifies, which ScheduleNextSignificant tests
        /// before looking for power wake-ups.
        /// </summary>
        private SpellAction[] _powerSpells;
        private SpellAction[] _altPowerSpells;
        private ActionListEntry[] _powerSwitches;
        /// <summary>
        /// Count of consecutive executions that chose the same entry as _lastAction (compared by
        /// reference), checked against MAX_ACTION_REPEATS.
        /// </summary>
        private int _lastActionCount;
        private ActionListEntry _lastAction;

        /// <summary>
        /// Set from outside to make this list act for a pet instance. Null means the list acts for
        /// the player, and many branches derive isPet from PetTask != null.
        /// </summary>
        public PetInstanceTask PetTask;

        private bool _isPreFight;
        /// <summary>
        /// True for the player's primary list; only that list collects power spells, movement
        /// spells and target priorities, and only it anticipates, chains and cancels the global
        /// cooldown task.
        /// </summary>
        private bool _isMain;

        /// <summary>
        /// Movement spells tried in order by GetTarget when the target is out of range; built only
        /// for the main list.
        /// </summary>
        private SpellAction[] _moveSpells;
        /// <summary>
        /// Set whenever the target was missing or out of reach, so that GetTarget resumes suspended
        /// simulator tasks once a reachable target is found.
        /// </summary>
        private bool _resumePending;
        /// <summary>
        /// Ordered target rules used by ChooseTarget; null for non-main lists.
        /// </summary>
        private TargetPriorityEntry[] _targetPriority;

        /// <summary>
        /// Sentinel returned by GetNextAction when there is no target and compared by reference. It
        /// is built without a simulator and is never reset, chosen from a tree or executed.
        /// </summary>
        private readonly ActionListEntry NO_TARGET_ACTION = new ActionListEntry();
        /// <summary>
        /// Inclusive millisecond ranges for the random timing helpers near the end of the class.
        /// Each helper draws with Rng.Next(min, max + 1), so the maximum itself can be drawn.
        /// </summary>
        private int _anticipateMinMs;
        private int _anticipateMaxMs;
        private int _humanDelayMinMs;
        private int _humanDelayMaxMs;
        private int _lagMinMs;
        private int _lagMaxMs;
        private int _keyPressDelayMinMs;
        private int _keyPressDelayMaxMs;

        /// <summary>
        /// Formula id for the start condition of an Auto list, or -1. OnExecute of any running list
        /// evaluates it for every task still waiting in WaitingActionListTasks.
        /// </summary>
        public int StartConditionFunc = -1;
        /// <summary>
        /// Time at which the current cast, channel or GCD ends. DoSpell sets it to int.MinValue
        /// first and then to the end time for cast or channel spells; ScheduleSpellWait and
        /// CastTask only move it when it is non-negative.
        /// </summary>
        public int EarliestAvailableMs;

        /// <summary>
        /// Entry whose cast may be broken off by a later choice, kept until TryInterrupt passes its
        /// end time or InterruptCurrentCast cancels it.
        /// </summary>
        private ActionListEntry _interruptAction;
        /// <summary>
        /// Time when the breakable cast plus its GCD ends, set by DoSpell; NOT_SCHEDULED when no
        /// breakable cast is running.
        /// </summary>
        private int _interruptEndMs;

        /// <summary>
        /// Ids of debug actions already run during the current top-level choice. The recursive walk
        /// restarts after running one, and this set stops the same debug from running again in that
        /// walk.
        /// </summary>
        private HashSet<string> _ranDebugs = new HashSet<string>();
        /// <summary>
        /// Repeat tasks started by this list, and a pool of spare ones. Reset moves every active
        /// task into the pool, and the repeat branch of OnExecute takes from the pool before
        /// allocating a new task.
        /// </summary>
        private List<RepeatTask> _repeaters = new List<RepeatTask>();
        private Queue<RepeatTask> _repeaterPool = new Queue<RepeatTask>();

        /// <summary>
        /// Formula that yields the list's start time in milliseconds; parsed once in Initialize and
        /// shared by copies.
        /// </summary>
        public Func<WowSimulator, int> StartTimeMs { get; private set; }

        public bool IsMain
        {
            get { return _isMain; }
        }

        /// <summary>
        /// Creates the helper tasks first, then parses the JSON. The tree still has no run arrays
        /// at this point; Reset builds them.
        /// </summary>
        public ActionListTask(WowSimulator sim, bool isMain, RotationActionListJson json, RotationJson rotation, BossJson boss, WowSimulatorParameters parameters)
            : base(sim)
        {
            Priority = int.MaxValue; //always highest so can press buttons for other procs
            IsInsignificant = true;

            // Both helper tasks keep a reference to this list so they can clear its flags and
            // reschedule it when a cast or channel ends early.
            _castTask = new CastTask(_sim, this);
            _channelTask = new ChannelTask(_sim, this);
            if (rotation.EnableOffGcdChecks)
            {
                _offGcdTask = new OffGcdCheckTask(_sim, this);
            }

            // Also throws format errors from formula parsing or invalid option combinations, so a
            // bad rotation fails at construction.
            Initialize(isMain, json, rotation, boss, parameters);
        }

        //constructor used for pet clone
        public ActionListTask(WowSimulator sim, ActionListTask other)
            : base(sim)
        {
            Priority = int.MaxValue; //always highest so can press buttons for other procs
            IsInsignificant = true;

            // Copies another list for a new simulator. Timing ranges and flags are copied, spells
            // are looked up by name in the new simulator, and the entry tree is deep-cloned. The
            // power arrays are not copied, so the power-based wake-up in ScheduleNextSignificant
            // does not run for the copy.
            _castTask = new CastTask(_sim, this);
            _channelTask = new ChannelTask(_sim, this);
            if (other._offGcdTask != null)
            {
                _offGcdTask = new OffGcdCheckTask(_sim, this);
            }

            StartTimeMs = other.StartTimeMs;
            StartConditionFunc = other.StartConditionFunc;
            _isPreFight = other._isPreFight;
            _isMain = other._isMain;
            _anticipateMinMs = other._anticipateMinMs;
            _anticipateMaxMs = other._anticipateMaxMs;
            _humanDelayMinMs = other._humanDelayMinMs;
            _humanDelayMaxMs = other._humanDelayMaxMs;
            _lagMinMs = other._lagMinMs;
            _lagMaxMs = other._lagMaxMs;
            _keyPressDelayMinMs = other._keyPressDelayMinMs;
            _keyPressDelayMaxMs = other._keyPressDelayMaxMs;

            if (other._moveSpells != null)
            {
                _moveSpells = new SpellAction[other._moveSpells.Length];
                for (int i = 0; i < other._moveSpells.Length; i++)
                {
                    // Looked up by name so that the copy refers to the new simulator's SpellAction
                    // objects and not to the source's.
                    _moveSpells[i] = _sim.SpellActions[other._moveSpells[i].Json.Name];
                }
            }

            // Clone leaves List and RunEntries null, so the copy needs Reset before its first
            // execution, like a freshly built list.
            _root = other._root.Clone(_sim);

            //this data should be thread safe to have a reference to (never modified)
            if (other._targetPriority != null)
            {
                // Each target rule is copied with MemberwiseClone, so the copy holds its own Id,
                // Name, Label and FilterFunc values.
                _targetPriority = other._targetPriority.Select(x => x.Clone()).ToArray();
            }
        }

        public override string ToString()
        {
            return "Action List " + (_isMain ? "(main)" : "");
        }

        /// <summary>
        /// Reads timing parameters and start settings, then builds the entry tree under a new root.
        /// Only the main list also collects power spells, movement spells and target priorities.
        /// </summary>
        private void Initialize(bool isMain, RotationActionListJson json, RotationJson rotation, 
            BossJson boss, WowSimulatorParameters parameters)
        {
            // The start time is given in seconds and converted to milliseconds by the parser.
            StartTimeMs = _sim.Parser.ParseSecFormulaAsMsNoCache(null, "StartTimeSec", json.StartTimeSec);
            // A start condition is parsed only for Auto lists; for any other type
            // StartConditionFunc stays -1.
            if (json.Type == RotationActionListTypes.Auto &&
                json.StartCondition != null)
            {
                StartConditionFunc = _sim.Parser.ParseBooleanFormula(null, "StartCondition",
                    json.StartCondition, false);
            }
            _isPreFight = json.IsPreFight;
            _isMain = isMain;
            _anticipateMinMs = parameters.AnticipateMinMs;
            _anticipateMaxMs = parameters.AnticipateMaxMs;
            _humanDelayMinMs = parameters.HumanDelayMinMs;
            _humanDelayMaxMs = parameters.HumanDelayMaxMs;
            _lagMinMs = parameters.LagMinMs;
            _lagMaxMs = parameters.LagMaxMs;
            _keyPressDelayMinMs = parameters.KeyPressDelayMinMs;
            _keyPressDelayMaxMs = parameters.KeyPressDelayMaxMs;

            // Ids come from a simulator-wide counter, so entries of different lists never share an
            // id. The root label shows the id padded to three characters, e.g. "  7 root".
            int id = _sim.ActionIdCounter++;
            _root = new ActionListEntry(_sim) { Id = id, Label = id.ToString().PadLeft(3) + " root" };
            InitializeList(_root, json, rotation, 0, boss, parameters);

            // Non-main lists keep _moveSpells and _targetPriority null; GetTarget returns before
            // touching them when the list is not main.
            if (_isMain)
            {
                InitializePowerSpells();

                var moveSpells = new List<SpellAction>();
                foreach (string s in rotation.MovementSpells)
                {
                    string name;
                    SpellAction spell;
                    // A movement name is kept only if it resolves through the alias table to a
                    // known spell; unknown names are skipped without an error.
                    if (_sim.SpellAliases.TryGetValue(s, out name) &&
                        _sim.SpellActions.TryGetValue(name, out spell))
                    {
                        moveSpells.Add(spell);
                    }
                }
                _moveSpells = moveSpells.ToArray();

                _targetPriority = InitializeTargetPriority(_sim, rotation.TargetPriority, boss);
            }
        }

        /// <summary>
        /// Expands special action types, drops actions that are invalid, disabled or unresolved,
        /// and appends one ActionListEntry per remaining action to parent.AllEntries. It recurses
        /// for nested lists, and level controls label indentation.
        /// </summary>
        private void InitializeList(ActionListEntry parent, RotationActionListJson json, RotationJson rotation,
            int level, BossJson boss, WowSimulatorParameters parameters)
        {
            HashSet<RotationModes> modes = boss.Modes;
            // When the boss has no modes (null or empty), actions are validated as single target.
            if (modes?.Count > 0 != true) modes = new HashSet<RotationModes> { RotationModes.SingleTarget };

            //expand generic actions into concrete ones for this character
            List<RotationActionJson> actions = json.Actions.ToList();
            // Walks backwards so that RemoveAt and Insert at index i never shift the entries still
            // to be visited.
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                RotationActionJson original = actions[i];
                // Actions that are not valid for this player, rotation level and modes are removed
                // before any expansion.
                if (!original.IsValid(_sim.Player, parameters.RotationLevel, modes))
                {
                    actions.RemoveAt(i);
                }
                else if (original.Type == RotationActionTypes.RacialBuffs)
                {
                    actions.RemoveAt(i);
                    // The generic racial entry becomes a Spell entry for the first known spell
                    // that is a racial active buff, keeping the cooldown-related options. With no
                    // such spell the entry disappears.
                    SpellAction racial = _sim.SpellActions.Values.FirstOrDefault(
                        x => SimConstants.RacialActiveBuffs.Contains(x.Name));
                    if (racial != null)
                    {
                        actions.Insert(i, new RotationActionJson
                        {
                            Type = RotationActionTypes.Spell,
                            Name = racial.Name,
                            Condition = original.Condition,
                            Comment = original.Comment,
                            Disabled = original.Disabled,
                            IsCooldown = original.IsCooldown,
                            EstimatedCooldownSec = original.EstimatedCooldownSec,
                            SaveForAoe = original.SaveForAoe,
                            AoeCount = original.AoeCount,
                            AoeRadiusYd = original.AoeRadiusYd,
                            SaveForExecute = original.SaveForExecute
                        });
                    }
                }
                else if (original.Type == RotationActionTypes.AutoAttack)
                {
                    actions.RemoveAt(i);
                    // With an off-hand spell and dual wielding, auto attack becomes a reference to
                    // a generated on-demand list. That list repeats the main-hand swing, waits
                    // once for half the main-hand cooldown, then repeats the off-hand swing; a 2.6
                    // s main-hand cooldown staggers the off-hand by 1.3 s.
                    if (!string.IsNullOrEmpty(original.OffHandSpell) && _sim.Player.IsDualWielding())
                    {
                        actions.Insert(i, new RotationActionJson
                        {
                            Type = RotationActionTypes.List,
                            List = "GarmetraDwAutoAttack",
                            Condition = original.Condition,
                            Comment = original.Comment,
                            Disabled = original.Disabled
                        });
                        // The generated list is added to the rotation only once. List references
                        // are resolved later in this method by searching rotation.ActionLists, so
                        // the entry inserted above resolves when it is processed.
                        if (!rotation.ActionLists.Any(x => x.Name == "GarmetraDwAutoAttack"))
                        {
                            rotation.ActionLists.Add(new RotationActionListJson
                            {
                                Type = RotationActionListTypes.OnDemand,
                                Name = "GarmetraDwAutoAttack",
                                Actions = new List<RotationActionJson>
                                {
                                    new RotationActionJson
                                    {
                                        Type = RotationActionTypes.Spell,
                                        Name = original.MainHandSpell,
                                        Repeat = true
                                    },
                                    new RotationActionJson
                                    {
                                        Type = RotationActionTypes.Delay,
                                        DelaySec = new FormulaJson
                                        {
                                            Formula = "SpellCooldownSec(" + original.MainHandSpell + ") / 2"
                                        },
                                        Once = true
                                    },
                                    new RotationActionJson
                                    {
                                        Type = RotationActionTypes.Spell,
                                        Name = original.OffHandSpell,
                                        Repeat = true
                                    }
                                }
                            });
                        }
                    }
                    else
                    {
                        // Otherwise auto attack is a plain repeating main-hand spell that keeps
                        // the original condition, comment and disabled flag.
                        actions.Insert(i, new RotationActionJson
                        {
                            Type = RotationActionTypes.Spell,
                            Name = original.MainHandSpell,
                            Repeat = true,
                            Condition = original.Condition,
                            Comment = original.Comment,
                            Disabled = original.Disabled
                        });
                    }
                }
            }

            // AllEntries is the permanent child list. Reset copies it into RunEntries and List,
            // which the choice walk edits and reads.
            parent.AllEntries = new List<ActionListEntry>();
            foreach (RotationActionJson actionJson in actions)
            {
                if (actionJson.Disabled)
                {
                    continue;
                }
                bool isBloodlust = actionJson.Type == RotationActionTypes.Spell && actionJson.Name == "Bloodlust";
                // Bloodlust entries vanish entirely when the bloodlust mode is Disabled.
                if (isBloodlust && parameters.BloodlustMode == BloodlustModes.Disabled)
                {
                    continue;
                }

                // The id is taken before any later continue, so actions dropped further down still
                // use up an id.
                int id = _sim.ActionIdCounter++;
                // The label is indented two spaces per nesting level, followed by the id padded to
                // three characters, the list name and the action text.
                ActionListEntry temp = new ActionListEntry(_sim)
                {
                    Id = id,
                    Label = "".PadLeft(level * 2) + " " + id.ToString().PadLeft(3) + " " +
                        json.Name + " " + actionJson.ToString(level * 2).TrimStart(),
                    Once = actionJson.Once,
                };
                FormulaJson condition = actionJson.Condition;
                // In BossScript mode a condition supplied by the boss replaces the action's own
                // bloodlust condition.
                if (isBloodlust && parameters.BloodlustMode == BloodlustModes.BossScript &&
                    boss.BloodlustCondition != null)
                {
                    condition = boss.BloodlustCondition;
                }
                temp.IsBloodlust = isBloodlust;
                temp.IsBigHealCooldown = actionJson.IsBigHealCooldown;
                // Switch entries never get a Condition function; their behaviour comes only from
                // the on and off formulas parsed below.
                if (actionJson.Type != RotationActionTypes.Switch)
                {
                    if (condition != null)
                    {
                        temp.ConditionFunc = _sim.Parser.ParseBooleanFormula(null, "Condition", condition, false);
                        temp.HasCondition = true;
                    }
                }

                if (actionJson.Type == RotationActionTypes.ReTarget)
                {
                    temp.Once = actionJson.Once;
                    temp.IsReTarget = true;
                }
                else if (actionJson.Type == RotationActionTypes.Switch)
                {
                    // Any of the four switch formulas that is not given stays -1. In ChooseAction
                    // a missing on or off condition means the switch never flips that way, and a
                    // missing power threshold leaves the condition alone to decide.
                    temp.IsSwitch = true;
                    temp.SwitchName = actionJson.SwitchName;
                    if (actionJson.OnCondition != null)
                    {
                        //condition parser throws an error if invalid
                        temp.SwitchOnFunc = _sim.Parser.ParseBooleanFormula(
                            null, "OnCondition", actionJson.OnCondition, false);
                    }
                    if (actionJson.OnPowerThreshold != null)
                    {
                        //power parser throws an error if invalid
                        temp.SwitchOnPowerFunc = _sim.Parser.ParseDoubleFormula(
                            null, "OnPowerThreshold", actionJson.OnPowerThreshold, null, false, false, null, null);
                    }
                    if (actionJson.OffCondition != null)
                    {
                        //condition parser throws an error if invalid
                        temp.SwitchOffFunc = _sim.Parser.ParseBooleanFormula(
                            null, "OffCondition", actionJson.OffCondition, false);
                    }
                    if (actionJson.OffPowerThreshold != null)
                    {
                        //power parser throws an error if invalid
                        temp.SwitchOffPowerFunc = _sim.Parser.ParseDoubleFormula(
                            null, "OffPowerThreshold", actionJson.OffPowerThreshold, null, false, false, null, null);
                    }
                }
                else if (actionJson.Debug != DebugActionTypes.None && 
                    actionJson.DebugId != null)
                {
                    // The debug test comes before the Delay, Spell and other branches, so an
                    // action with a debug type and id becomes a debug entry whatever its Type.
                    temp.Debug = _sim.DebugActions[actionJson.DebugId];
                }
                else if (actionJson.Type == RotationActionTypes.Delay)
                {
                    // Without DelaySec, DelayMsFunc stays -1 and OnExecute treats the delay as
                    // zero.
                    temp.IsDelay = true;
                    if (actionJson.DelaySec != null)
                    {
                        //delay parser throws an error if invalid
                        temp.DelayMsFunc = _sim.Parser.ParseSecFormulaAsMs(
                            null, "DelaySec", actionJson.DelaySec);
                    }
                }
                else if (actionJson.Type == RotationActionTypes.Spell)
                {
                    // A spell that does not resolve, or is not valid for this character and
                    // talents, is dropped from the list.
                    if (!InitializeSpell(temp, actionJson))
                    {
                        continue;
                    }
                }
                else if (actionJson.Type == RotationActionTypes.UseTrinket)
                {
                    // A trinket entry becomes a small list whose children are the trinket spells.
                    // It gets an empty child list even when no trinket qualifies.
                    temp.IsUseTrinket = true;
                    temp.AllEntries = new List<ActionListEntry>();

                    //get buff spell
                    SpellAction buffSpell = null;
                    if (actionJson.BuffNames != null)
                    {
                        // The first buff name that resolves to a valid spell becomes the alignment
                        // buff. buffSpell is reset after each failed name, so a half-resolved
                        // lookup is never kept.
                        foreach (string name in actionJson.BuffNames)
                        {
                            string tempName;
                            if (_sim.SpellAliases.TryGetValue(name, out tempName) &&
                                _sim.SpellActions.TryGetValue(tempName, out buffSpell) &&
                                buffSpell.Json.IsValid(_sim.CharComplete, _sim.Player.TalentJson))
                            {
                                break;
                            }
                            else
                            {
                                buffSpell = null;
                            }
                        }
                    }
                    // The power estimate and align condition are parsed only when an alignment
                    // buff was found, so TryUseTrinkets never evaluates them without one.
                    if (buffSpell != null)
                    {
                        temp.BuffSpell = buffSpell;

                        if (actionJson.BuffPowerEstimate != null)
                        {
                            //power parser throws an error if invalid
                            temp.BuffPowerFunc = _sim.Parser.ParseDoubleFormula(
                                null, "BuffPowerEstimate", actionJson.BuffPowerEstimate, null, false, false, null, null);
                        }
                        if (actionJson.BuffAlignCondition != null)
                        {
                            //condition parser throws an error if invalid
                            temp.BuffAlignCondition = _sim.Parser.ParseBooleanFormula(
                                null, "BuffAlignCondition", actionJson.BuffAlignCondition, false);
                        }
                    }

                    string[] trinkets = new string[] { "UseTrinket1", "UseTrinket2" };
                    for (int i = 0; i < trinkets.Length; i++)
                    {
                        string trinketId = trinkets[i];

                        string s = _sim.SpellAliases.GetOrDefault(trinketId, null);

                        // A trinket slot is used only if its alias maps to a known spell that is
                        // not on the action's blacklist.
                        if (s != null && _sim.SpellActions.ContainsKey(s) &&
                            !(actionJson.TrinketBlacklist?.Contains(s) == true))
                        {
                            int trinketEntryId = _sim.ActionIdCounter++;
                            var temp1 = new ActionListEntry(_sim)
                            {
                                Id = trinketEntryId,
                                Label = "".PadLeft((level + 1) * 2) + " " + id.ToString().PadLeft(3) + " " +
                                    trinketId + " " + actionJson.ToString((level + 1) * 2).TrimStart()
                            };
                            // A clone of the JSON is edited, so the new type and name and the
                            // cleared options do not affect the trinket action itself.
                            var actionJson1 = JsonUtility.Clone(actionJson);
                            actionJson1.Type = RotationActionTypes.Spell;
                            actionJson1.Name = trinketId;
                            actionJson1.Once = false;
                            actionJson1.Repeat = false;
                            actionJson1.MultiDot = null;
                            actionJson1.MultiDotCount = null;
                            actionJson1.Interruptable = false;
                            actionJson1.PetName = null;
                            // A trinket whose spell is unknown or invalid is skipped, so the group
                            // may end with one child or none.
                            if (InitializeSpell(temp1, actionJson1))
                            {
                                temp.AllEntries.Add(temp1);
                            }
                        }
                    }

                    // Children are sorted by position in TrinketPriority (names not listed come
                    // last, and all tie when there is no list), then by item level ascending, then
                    // by spell id. With priority [B] and trinkets A and B, B comes first.
                    temp.AllEntries = temp.AllEntries.OrderBy(x =>
                    {
                        if (actionJson.TrinketPriority == null) return 0;
                        int pos = actionJson.TrinketPriority.IndexOf(x.Spell.Name);
                        if (pos == -1) pos = int.MaxValue;
                        return pos;
                    }).ThenBy(x =>
                    {
                        Slots slot = _sim.SpellAliases.GetOrDefault("UseTrinket2", null) == x.Spell.Name
                            ? Slots.Trinket2 : Slots.Trinket1;
                        return _sim.Player.Gear(slot).ItemLevel;
                    }).ThenBy(x =>
                    {
                        return x.Spell.Json.Id;
                    }).ToList();

                    // Entries named in TrinketPriority get 1, 2, ... in sorted order; the others
                    // keep int.MaxValue.
                    int nextPriority = 1;
                    foreach (var entry in temp.AllEntries)
                    {
                        if (actionJson.TrinketPriority.If().Contains(entry.Spell.Name))
                        {
                            entry.TrinketPriority = nextPriority++;
                        }
                    }
                }
                else if (actionJson.Type == RotationActionTypes.List)
                {
                    // Parent links let the loop below walk up the chain and reject a list that
                    // includes itself, directly or through other lists.
                    temp.Parent = parent;
                    temp.ListName = actionJson.List;
                    RotationActionListJson listJson = 
                        rotation.ActionLists.FirstOrDefault(x => x.Name == actionJson.List);
                    if (listJson == null)
                    {
                        // A reference to a list name that does not exist is dropped silently.
                        continue;
                    }
                    for (ActionListEntry p = temp.Parent; p != null; p = p.Parent)
                    {
                        if (p.ListName == temp.ListName)
                        {
                            throw new ChillFormatException("Circular action list reference: " + temp.ListName + ".");
                        }
                    }
                    // The nested list is built under its own entry, one level deeper, and shares
                    // the id counter with everything else.
                    InitializeList(temp, listJson, rotation, level + 1, boss, parameters);
                }
                else
                {
                    // Any other action type produces no entry.
                    continue;
                }

                parent.AllEntries.Add(temp);
            }
        }

        /// <summary>
        /// Resolves the spell through the alias table, copies the spell options onto the entry and
        /// parses their formulas. It returns false when the spell is unknown or invalid for the
        /// character, and throws when options conflict.
        /// </summary>
        private bool InitializeSpell(ActionListEntry entry, RotationActionJson actionJson)
        {
            string name;
            SpellAction spell;
            if (!_sim.SpellAliases.TryGetValue(actionJson.Name, out name) ||
                !_sim.SpellActions.TryGetValue(name, out spell) ||
                !spell.Json.IsValid(_sim.CharComplete, _sim.Player.TalentJson))
            {
                return false;
            }
            entry.Spell = spell;
            entry.Repeat = actionJson.Repeat;

            if (actionJson.TryOtherAllies)
            {
                entry.TryOnAllies = true;
                if (actionJson.AllyTargets?.Count > 0)
                {
                    // The ally target list is kept as given, as a hash set for lookups, and as a
                    // separate list copy that ForEachAlly hands to AllyForEachRandom.
                    entry.AllyTargetList = actionJson.AllyTargets;
                    entry.AllyTargetListRandom = entry.AllyTargetList.ToList();
                    entry.AllyTargets = new HashSet<AllyTypes>(entry.AllyTargetList);
                }
                entry.AllyInjuredFilter = actionJson.AllyInjuredFilter;
                entry.AllySearchOrder = actionJson.AllySearchOrder;
            }

            // Multi-DoT cannot be combined with ally casting. Its count formula is parsed with the
            // spell name so that errors name the spell.
            if (!string.IsNullOrEmpty(actionJson.MultiDot))
            {
                if (entry.TryOnAllies)
                {
                    throw new ChillFormatException(
                        "Cast on Allies options cannot be used with the Multi-DoT option.");
                }
                entry.DotName = actionJson.MultiDot;
                //will throw an error if invalid
                entry.MultiDotCountFunc = _sim.Parser.ParseDoubleFormula(spell.Json.Name, "MultiDotCount",
                    actionJson.MultiDotCount, null, false, false, null, null);
            }
            entry.SkipCurrentTarget = actionJson.SkipCurrentTarget;
            entry.MostDeadTarget = actionJson.MostDeadTarget;
            // entry.Once is set by the caller before this method runs, so a Once flag from the
            // JSON takes part in this check.
            if (entry.Once || entry.Repeat || entry.SkipCurrentTarget || entry.MostDeadTarget)
            {
                if (entry.DotName != null)
                {
                    throw new ChillFormatException("Once, Repeat, Skip Current Target, and Target Closest to Death " +
                            "cannot be used with the Multi-DoT options.");
                }
            }
            entry.Interruptable = actionJson.Interruptable;
            // An interruptable spell must not be a repeat spell and must have a cast or a channel
            // time.
            if (entry.Interruptable)
            {
                if (entry.Repeat)
                {
                    throw new ChillFormatException(
                        "An action cannot be flagged as both Repeat and Interruptable: " +
                        spell.Json.Name);
                }
                if (spell.Json.CastTimeSec == null && spell.Json.ChannelTimeSec == null)
                {
                    throw new ChillFormatException("A spell must have either a cast or a channel time " +
                        "to be interruptable: " + spell.Json.Name);
                }
                entry.InterruptMode = actionJson.InterruptMode;
                if (actionJson.InterruptCondition != null)
                {
                    //condition parser throws an error if invalid
                    entry.InterruptFunc = _sim.Parser.ParseBooleanFormula(
                        spell.Json.Name, "InterruptCondition", actionJson.InterruptCondition, false);
                }
            }
            entry.PetName = actionJson.PetName;

            // For cooldowns the buff duration comes from the first buff effect or, failing that,
            // from the first pet-summon effect. HasCondition is forced on so that TryCondition
            // consults TryCooldown.
            if (actionJson.IsCooldown)
            {
                BuffEffect buff = entry.Spell.Effects?.OfType<BuffEffect>().FirstOrDefault();
                if (buff == null)
                {
                    SummonPetEffect aura = entry.Spell.Effects?.OfType<SummonPetEffect>().FirstOrDefault();
                    if (aura != null)
                    {
                        entry.DurationMsFunc = aura.DurationMsFunc;
                    }
                }
                else
                {
                    entry.DurationMsFunc = buff.DurationMsFunc;
                }

                entry.HasCondition = true;
                entry.IsCooldown = actionJson.IsCooldown;
                entry.SaveForExecute = actionJson.SaveForExecute;
                entry.SaveForAoe = actionJson.SaveForAoe;
                // The aoe count and radius formulas are parsed only when the cooldown is saved for
                // aoe; otherwise they stay -1 and TryCooldown skips that test.
                if (entry.SaveForAoe)
                {
                    entry.AoeCountFunc = _sim.Parser.ParseIntFormula(spell.Json.Name,
                        "AoeCount", actionJson.AoeCount);
                    entry.AoeRadiusFunc = _sim.Parser.ParseDoubleFormula(spell.Json.Name,
                        "AoeRadiusYd", actionJson.AoeRadiusYd, null, false, false, null, null);
                }
                // Without an estimated cooldown, TryCooldown falls back to the spell's own
                // cooldown formula.
                if (actionJson.EstimatedCooldownSec != null)
                {
                    //delay parser throws an error if invalid
                    entry.EstimatedCooldownMsFunc = _sim.Parser.ParseSecFormulaAsMs(
                        spell.Json.Name, "EstimatedCooldownSec", actionJson.EstimatedCooldownSec);
                }
            }

            return true;
        }

        /// <summary>
        /// Collects every power-costing spell, alternate-power spell and power-threshold switch in
        /// the tree. The dictionaries drop duplicates by spell name or entry id, and each array is
        /// left null when empty.
        /// </summary>
        private void InitializePowerSpells()
        {
            Dictionary<string, SpellAction> powerSpells = new Dictionary<string, SpellAction>();
            Dictionary<string, SpellAction> altPowerSpells = new Dictionary<string, SpellAction>();
            Dictionary<int, ActionListEntry> powerSwitches = new Dictionary<int, ActionListEntry>();
            InitializePowerSpells(_root, powerSpells, altPowerSpells, powerSwitches);
            if (powerSpells.Count > 0)
            {
                _powerSpells = powerSpells.Values.ToArray();
            }
            if (altPowerSpells.Count > 0)
            {
                _altPowerSpells = altPowerSpells.Values.ToArray();
            }
            if (powerSwitches.Count > 0)
            {
                _powerSwitches = powerSwitches.Values.ToArray();
            }
        }

        private void InitializePowerSpells(ActionListEntry parent, 
            Dictionary<string, SpellAction> powerSpells, 
            Dictionary<string, SpellAction> altPowerSpells,
            Dictionary<int, ActionListEntry> powerSwitches)
        {
            // Spell entries are not descended into, and switches qualify only with an on or off
            // power formula. Any other entry with children, trinket groups included, is searched
            // recursively.
            foreach (ActionListEntry entry in parent.AllEntries)
            {
                if (entry.Spell != null)
                {
                    if (entry.Spell.HasPowerCost())
                    {
                        powerSpells[entry.Spell.Name] = entry.Spell;
                    }
                    if (entry.Spell.HasAlternatePowerCost())
                    {
                        altPowerSpells[entry.Spell.Name] = entry.Spell;
                    }
                }
                else if (entry.IsSwitch)
                {
                    if (entry.SwitchOnPowerFunc != -1 || entry.SwitchOffPowerFunc != -1)
                    {
                        powerSwitches[entry.Id] = entry;
                    }
                }
                else if (entry.AllEntries != null)
                {
                    InitializePowerSpells(entry, powerSpells, altPowerSpells, powerSwitches);
                }
            }
        }

        /// <summary>
        /// Turns rotation target rules into entries in order, skipping disabled ones; each rule
        /// needs a name or a filter formula. Boss kill-priority names are appended after them, so
        /// they rank below every rotation rule.
        /// </summary>
        public static TargetPriorityEntry[] InitializeTargetPriority(
            WowSimulator sim,
            List<RotationTargetJson> targetPriority, BossJson boss = null)
        {
            List<TargetPriorityEntry> entries = new List<TargetPriorityEntry>();
            if (targetPriority != null)
            {
                foreach (RotationTargetJson json in targetPriority)
                {
                    if (!json.Disabled)
                    {
                        TargetPriorityEntry e = new TargetPriorityEntry();
                        if (!string.IsNullOrEmpty(json.Name))
                        {
                            e.Name = json.Name;
                        }
                        else if (json.Filter != null)
                        {
                            e.FilterFunc = sim.Parser.ParseBooleanFormula(
                                null, "Filter", json.Filter, false);
                        }
                        else
                        {
                            // A rule with neither a name nor a filter stops initialization with a
                            // format error.
                            throw new ChillFormatException(
                                "A rotation target priority entry must either have a Name or a Filter.");
                        }
                        e.Id = sim.TargetPriorityIdCounter++;
                        e.Label = json.ToString();
                        entries.Add(e);
                    }
                }
            }
            // Kill-priority entries always match by name; they never carry a filter.
            if (boss != null)
            {
                foreach (string s in boss.KillPriority)
                {
                    entries.Add(new TargetPriorityEntry
                    {
                        Id = sim.TargetPriorityIdCounter++,
                        Name = s,
                        Label = "Kill Priority: " + s
                    });
                }
            }
            return entries.ToArray();
        }
        
        /// <summary>
        /// Returns the list to its pre-fight state: flags cleared, entry tree rebuilt, helper tasks
        /// reset, repeaters returned to the pool, and report counters zeroed when reporting is
        /// enabled.
        /// </summary>
        public override void Reset()
        {
            _resumePending = false;
            _nextAction = null;
            _reacting = false;
            _chaining = false;
            _tryReactOnChainFail = false;
            _chainSelfOnly = false;
            _nextAnticipateMs = NOT_SCHEDULED;
            // Rebuilds every node's RunEntries and List from AllEntries, restoring the Once and
            // Repeat entries removed during the previous run.
            _root.Reset();
            _castTask.Reset();
            _channelTask.Reset();
            if (_offGcdTask != null)
            {
                _offGcdTask.Reset();
            }
            _rescheduleOffGcdCheck = false;
            // int.MinValue marks that no cast start is waiting to be recorded by OnExecute.
            _lastCastStartMs = int.MinValue;
            _lastCastSpell = null;
            _interruptAction = null;
            _interruptEndMs = NOT_SCHEDULED;
            foreach (ChainOffGcdTask task in _chainOffGcdTasks.Values)
            {
                task.Reset();
            }
            // Each active repeater goes back to the pool, so later repeat actions reuse it instead
            // of allocating a new one.
            foreach (RepeatTask task in _repeaters)
            {
                _repeaterPool.Enqueue(task);
                task.Reset();
            }
            _repeaters.Clear();

            PetTask = null;
            // int.MinValue makes the non-negative checks in ScheduleSpellWait and CastTask skip
            // adjusting it until a cast or channel sets it.
            EarliestAvailableMs = int.MinValue;
            _lastActionCount = 0;
            _lastAction = null;
            if (_sim.IsReportEnabled)
            {
                InitializeReport(_root);
            }
        }

        /// <summary>
        /// Only leaf entries get zeroed counters. Nodes with children recurse, so list nodes and
        /// the root are not counted.
        /// </summary>
        private void InitializeReport(ActionListEntry parent)
        {
            if (parent.AllEntries != null)
            {
                foreach (ActionListEntry entry in parent.AllEntries)
                {
                    InitializeReport(entry);
                }
            }
            else
            {
                _sim.Data.Actions[parent.Id] = 0;
                _sim.Data.ActionChecks[parent.Id] = 0;
            }
        }

        /// <summary>
        /// Clears the chaining and reacting flags and, for the player, decides whether the
        /// anticipation state survives. When noAction is true and the anticipation time is still
        /// ahead, snapshotting and _nextAnticipateMs are kept; in every other case both are
        /// dropped.
        /// </summary>
        private void ClearState(bool noAction, bool isPet)
        {
            _chaining = false;
            _tryReactOnChainFail = false;
            _chainSelfOnly = false;
            _reacting = false;
            if (isPet)
            {
                // Pets never touch snapshotting or the anticipation time.
                return;
            }
            if (!noAction || _nextAnticipateMs == NOT_SCHEDULED ||
                _sim.CurrentTimeMs >= _nextAnticipateMs)
            {
                _sim.DeactivateSnapshotting();
            }
            if (!noAction || _sim.CurrentTimeMs >= _nextAnticipateMs)
            {
                _nextAnticipateMs = NOT_SCHEDULED;
            }
        }

        /// <summary>
        /// One rotation step. It records how long the previous cast took, sets the pet as source if
        /// there is one, and chooses an action. It then handles the action by kind (no target,
        /// nothing chosen, delay, postponed, repeat, on cooldown, or perform it), restores the
        /// source, and starts any waiting lists whose start conditions now hold.
        /// </summary>
        public override void OnExecute()
        {
            // A pending off-GCD check is cancelled because this run decides afresh; the branches
            // below schedule it again when needed.
            if (_offGcdTask != null)
            {
                _sim.CancelTask(_offGcdTask);
                _rescheduleOffGcdCheck = false;
            }

            //if gap between prev. scheduled task (next time executed) and proper start-of-gcd
            //happened... this is the window that GCD procs can/do happen and all haste updates
            if (_lastCastStartMs != int.MinValue)
            {
                // Records the time from cast start to this run on the spell; a cast started at
                // 1000 with this run at 2520 records 1520.
                _lastCastSpell.RecordExecuteTime(_sim.CurrentTimeMs - _lastCastStartMs);
                _lastCastStartMs = int.MinValue;
                _lastCastSpell = null;
            }

            PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
            NpcTask prevTargetTask = _sim.CurrentNpcTask;
            _sim.SetSource(PetTask, true);
            bool isPet = PetTask != null;
            if (isPet)
            {
                // A pet with a single spell entry is unlinked from that spell before choosing. The
                // link is set again below when the pet has to wait on that spell's cooldown.
                if (_root.List.Length == 1 && _root.List[0].Spell != null)
                {
                    _root.List[0].Spell.LinkedPetRotation = null;
                }
            }

            ActionListEntry action = GetNextAction();
            _sim.CurrentActionLabel = action?.Label;

            // The comparison is by reference and includes null, so repeated empty choices also
            // count toward the limit.
            if (action == _lastAction)
            {
                _lastActionCount++;
                if (_lastActionCount > MAX_ACTION_REPEATS)
                {
                    throw new ChillFormatException("An action was executed more than 1000 " +
                        "times in a row, this usually indicates an infinite loop in your " +
                        "rotation logic: " + action?.Label);
                }
            }
            else
            {
                _lastAction = action;
                _lastActionCount = 1;
            }

            if (action == NO_TARGET_ACTION)
            {
                // Without a target, state is cleared and the player's list goes into reacting
                // mode, so the next choice comes after a human delay. Any breakable cast is broken
                // off.
                ClearState(false, isPet);
                _reacting = !isPet;

                if (_interruptAction != null)
                {
                    InterruptCurrentCast();
                }
            }
            else if (action == null)
            {
                // Nothing chosen: ClearState with noAction keeps a pending anticipation window,
                // and an empty root list leaves the task unscheduled.
                ClearState(true, isPet);
                if (_root.List.Length > 0)//treat no action as user intervention
                {
                    int wait = 0;
                    if (isPet)
                    {
                        if (_root.List.Length == 1 && _root.List[0].Spell != null)
                        {
                            wait = _root.List[0].Spell.CooldownRemainingMs();
                            if (wait > 0)
                            {
                                _root.List[0].Spell.LinkedPetRotation = this;
                            }
                        }
                    }
                    // A pet waiting on its only spell is rescheduled for when the cooldown ends.
                    // Otherwise the list waits for the next significant event, and an off-GCD
                    // check is started now.
                    if (wait > 0)
                    {
                        _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
                        _reacting = false;
                    }
                    else
                    {
                        ScheduleNextSignificant(isPet);
                        if (_offGcdTask != null)
                        {
                            _sim.ScheduleTask(_offGcdTask, _sim.CurrentTimeMs);
                        }
                    }
                }
            }
            else if (action.IsDelay)
            {
                if (_interruptAction != null)
                {
                    InterruptCurrentCast();
                }
                // A delay breaks off any breakable cast first. Without a formula, or with a zero
                // result, the list just waits for the next significant event.
                if (action.DelayMsFunc == -1)
                {
                    ClearState(false, isPet);
                    ScheduleNextSignificant(isPet);
                }
                else
                {
                    int wait = _sim.ExecuteIntFormula(action.DelayMsFunc);
                    if (wait == 0)
                    {
                        ClearState(false, isPet);
                        ScheduleNextSignificant(isPet);
                    }
                    else
                    {
                        // A positive delay reschedules the list that far ahead and switches the
                        // player's list to reacting mode.
                        _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
                        ClearState(false, isPet);
                        _reacting = !isPet;
                    }
                }
                if (_sim.IsLoggingEnabled)
                {
                    // The logged length comes from the scheduled time; scheduled at 1850 while the
                    // time is 1000 logs "0.850 sec".
                    _sim.LogInfoEvent("+Delay", "delay for " +
                        ((ScheduledTimeMs - _sim.CurrentTimeMs) / 1000.0).ToString("F3") + " sec");
                }
            }
            else if (_reacting || (_chainSelfOnly && action.Spell?.Json.Name != _sim.LastGcdSpellName))
            {
                //set next action so can break from GCD eg. for important procs
                _nextAction = action;
                // Reacting, or a self-chaining channel followed by a different spell, postpones
                // the action. It is kept in _nextAction and retried after the larger of reaction
                // plus lag and its cooldown: a 260 ms delay with a 100 ms cooldown waits 260 ms.
                _sim.ScheduleTask(this, _sim.CurrentTimeMs +
                    Math.Max(GetReactionPlusLagMs(), action.Spell.CooldownRemainingMs()));
                ClearState(false, isPet);
            }
            else if (action.Repeat)
            {
                if (_interruptAction != null)
                {
                    InterruptCurrentCast();
                }

                //repeat spells do not cause rot checks, continue scheduling as normal
                RepeatTask repeat = null;
                // Repeat spells run through pooled tasks. A repeater with a cast first fires once
                // the cast time has passed, any other one executes at once, and the list then runs
                // again at the same time.
                if (_repeaterPool.Count == 0)
                {
                    repeat = new RepeatTask(_sim);
                }
                else
                {
                    repeat = _repeaterPool.Dequeue();
                }
                repeat.Initialize(action.Spell, PetTask);
                _repeaters.Add(repeat);
                if (repeat.IsCast)
                {
                    _sim.ScheduleTask(repeat, _sim.CurrentTimeMs + action.Spell.CastTimeMs());
                }
                else
                {
                    repeat.Execute();
                }

                _sim.ScheduleTask(this, _sim.CurrentTimeMs);
                ClearState(false, isPet);
            }
            else if (action.Spell.CooldownRemainingMs() > 0)
            {
                //catch situation where cd can be skipped (e.g. ice veins spell-based haste triggering)
                //has to be >0, not !=0, as cd counter in sim is not updated before spell execution
                //when the scheduled action is executed
                _nextAction = action;
                // The list comes back exactly when the cooldown ends, with the action held in
                // _nextAction.
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + action.Spell.CooldownRemainingMs());
            }
            else
            {
                // Performing a new spell breaks off a breakable cast first, so only one cast is
                // tracked.
                if (_interruptAction != null)
                {
                    InterruptCurrentCast();
                }
                ClearState(false, isPet);
                // DoSpell returns how long the list is busy, and ScheduleSpellWait turns that into
                // the next run time.
                int wait = DoSpell(action, null, false);
                ScheduleSpellWait(action, null, wait);
            }

            _sim.SetSource(prevSourceTask, false);
            if (isPet)
            {
                _sim.SetTarget(prevTargetTask);
            }
            _sim.CurrentActionLabel = null;

            // Tasks whose start condition holds are started now. Removal happens after the loop
            // because the set cannot change while it is being enumerated, and the set is dropped
            // once empty.
            if (_sim.WaitingActionListTasks != null)
            {
                HashSet<ActionListTask> finishedTasks = new HashSet<ActionListTask>();
                foreach (ActionListTask task in _sim.WaitingActionListTasks)
                {
                    if (_sim.ExecuteBoolFormula(task.StartConditionFunc))
                    {
                        finishedTasks.Add(task);
                        _sim.ScheduleTask(task, _sim.CurrentTimeMs);
                    }
                }
                foreach (ActionListTask task in finishedTasks)
                {
                    _sim.WaitingActionListTasks.Remove(task);
                }
                if (_sim.WaitingActionListTasks.Count == 0)
                {
                    _sim.WaitingActionListTasks = null;
                }
            }
        }

        /// <summary>
        /// Updates the player's last-spell history and schedules this list after a spell. A zero
        /// wait adds only a key-press delay. Waits from a GCD, cast or channel also set up chaining
        /// or reacting and may open an anticipation window that lengthens the wait.
        /// </summary>
        private void ScheduleSpellWait(ActionListEntry action, SpellAction spell, int wait)
        {
            // DoPetCast passes a spell without an entry, so the entry's spell is used only when
            // none is given.
            if (spell == null)
            {
                spell = action.Spell;
            }

            bool isPet = PetTask != null;
            if (!isPet)
            {
                _sim.ThirdLastSpellName = _sim.LastLastSpellName;
                _sim.LastLastSpellName = _sim.LastSpellName;
                _sim.LastSpellName = spell.Json.Name;
            }

            if (wait == 0)
            {
                int delayMs = 0;
                if (!spell.IsPassive && !isPet)
                {
                    // While chaining, key-press delay is added to the snapshot time: snapshot 980
                    // plus 50 ms is 1030, so at time 1000 the list waits 30 ms. If the snapshot
                    // stays at or before now there is no wait.
                    if (_chaining)
                    {
                        _sim.SnapshotRealMs += GetKeyPressDelayMs();
                        if (_sim.SnapshotRealMs > _sim.CurrentTimeMs)
                        {
                            delayMs = _sim.SnapshotRealMs - _sim.CurrentTimeMs;
                        }
                    }
                    else
                    {
                        delayMs = GetKeyPressDelayMs();
                    }
                }
                // Passive spells and pets get no key-press delay at all.
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + delayMs);
            }
            else
            {
                //only player contributes to SCHEDULE HALT
                if (!isPet)
                {
                    _sim.ThirdLastGcdSpellName = _sim.LastLastGcdSpellName;
                    _sim.LastLastGcdSpellName = _sim.LastGcdSpellName;
                    _sim.LastGcdSpellName = spell.Json.Name;
                }

                if (isPet)
                {
                    _chaining = false;
                    _reacting = false;
                }
                else if (action != null && action.Interruptable)
                {
                    // An interruptable player spell waits only for its GCD, so the list can choose
                    // again while the cast runs. With no GCD it goes straight to waiting for the
                    // next significant event.
                    _interruptAction = action;
                    int gcd = spell.GlobalCooldownMs();
                    if (gcd > 0)
                    {
                        wait = gcd;
                        _chaining = _isMain && _anticipateMaxMs > 0;
                    }
                    else
                    {
                        ScheduleNextSignificant(false);
                        return;
                    }
                }
                else if (spell.HasChannelTime())
                {
                    //assume channeling can only be chained with itself
                    if (spell.Json.ChainsWithSelf)
                    {
                        // Channels end in reacting mode unless the spell chains with itself; in
                        // that case only the same spell may follow at once.
                        _chainSelfOnly = true;
                    }
                    else
                    {
                        _reacting = true;
                    }
                }
                else
                {
                    // Other spells chain only for the main list with anticipation enabled.
                    _chaining = _isMain && _anticipateMaxMs > 0;
                }

                if (_chaining)
                {
                    //anticipate if something will be available before 2nd half of GCD for chaining procs
                    int anticipateMs = _sim.CurrentTimeMs + wait - GetAnticipateMs();
                    //this condition won't be met if gcd is too short, in which case no chaining
                    if (anticipateMs <= _sim.CurrentTimeMs)
                    {
                        // When the anticipation time would fall at or before now (a wait no longer
                        // than the anticipation), chaining is abandoned for this spell.
                        _chaining = false;
                        _chainSelfOnly = false;
                    }
                    else
                    {
                        //if cd or proc becomes ready any time during the window, start timer
                        int endTimeMs = Math.Min(_sim.CurrentTimeMs + wait,
                            anticipateMs + GetReactionTimeMs());
                        // Worked example: at 0 with a 1500 ms wait and 300 ms anticipation, the
                        // window opens at 1200. A 200 ms reaction closes it at min(1500, 1400) =
                        // 1400. With 150 ms lag the list is due at 1550, so the wait grows by 50
                        // to 1550.
                        _sim.ActivateSnapshotting(anticipateMs, endTimeMs);

                        int scheduleMs = endTimeMs + GetLagMs();
                        //if factoring in lag, need to adjust wait time if it goes over the gcd
                        if (scheduleMs > _sim.CurrentTimeMs + wait)
                        {
                            //extend gcd if needed
                            wait += scheduleMs - (_sim.CurrentTimeMs + wait);
                            //extend next available if needed
                            if (EarliestAvailableMs >= 0)
                            {
                                // A lengthened wait also moves EarliestAvailableMs, and a running
                                // GCD owned by this list is told so it can adjust.
                                EarliestAvailableMs = _sim.CurrentTimeMs + wait;
                                if (_sim.Gcd.ScheduledTimeMs != NOT_SCHEDULED &&
                                    _sim.Gcd.List == this)
                                {
                                    _sim.Gcd.EarliestAvailableTimeAdjusted();
                                }
                            }
                        }
                    }
                }

                // Scheduling is skipped when the global cooldown task belongs to this list and
                // this list is available before the GCD's own time.
                if (_sim.Gcd.List != this || EarliestAvailableMs >= _sim.Gcd.ScheduledTimeMs)
                {
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
                }
            }
        }

        /// <summary>
        /// Schedules the list right after the other events at the current time, then for the player
        /// may pull it earlier to when power reaches the next cost or switch threshold. It also
        /// decides whether the next run reacts or chains into an anticipation window.
        /// </summary>
        private void ScheduleNextSignificant(bool isPet)
        {
            if (isPet)
            {
                _sim.ScheduleAfterNext(this, 0);
                _reacting = false;
            }
            else
            {
                //This puts this task immediately after other tasks scheduled at this exact same time
                _sim.ScheduleAfterNext(this, 0);
                if (_powerSpells != null || _powerSwitches != null)
                {
                    //if have enough power for any event, be ready for it
                    double regen = _sim.Player.PowerRegen();
                    if (regen > 0)
                    {
                        double power = _sim.Player.Power();
                        if (power < _sim.Player.MaxPower())
                        {
                            // Finds the lowest spell cost or switch threshold still above current
                            // power. Power 40 with costs 30 and 60 gives 60.
                            double minCostAbovePower = double.MaxValue;
                            if (_powerSpells != null)
                            {
                                for (int i = 0; i < _powerSpells.Length; i++)
                                {
                                    double cost = _powerSpells[i].PowerCost();
                                    if (cost > power)
                                    {
                                        // The lowest power amount still out of reach; it is
                                        // turned into a time below.
                                        minCostAbovePower = Math.Min(minCostAbovePower, cost);
                                    }
                                }
                            }
                            if (_powerSwitches != null)
                            {
                                for (int i = 0; i < _powerSwitches.Length; i++)
                                {
                                    ActionListEntry powerSwitch = _powerSwitches[i];
                                    // An active switch is woken for its off threshold; an inactive
                                    // one for its on threshold.
                                    if (_sim.Switches.Contains(powerSwitch.SwitchName))
                                    {
                                        if (powerSwitch.SwitchOffPowerFunc != -1)
                                        {
                                            double cost = _sim.ExecuteDoubleFormula(powerSwitch.SwitchOffPowerFunc);
                                            if (cost > power)
                                            {
                                                minCostAbovePower = Math.Min(minCostAbovePower, cost);
                                            }
                                        }
                                    }
                                    else if (powerSwitch.SwitchOnPowerFunc != -1)
                                    {
                                        double cost = _sim.ExecuteDoubleFormula(powerSwitch.SwitchOnPowerFunc);
                                        if (cost > power)
                                        {
                                            minCostAbovePower = Math.Min(minCostAbovePower, cost);
                                        }
                                    }
                                }
                            }
                            if (minCostAbovePower != double.MaxValue)
                            {
                                int scheduleMs;
                                // Runes use the player's own time-to-runes calculation. Other
                                // power is linear: power 40, target 60 and regen 10 per second
                                // give ceil(2.0 * 1000) = 2000 ms.
                                if (_sim.Player.PowerType == PowerTypes.Runes)
                                {
                                    scheduleMs = _sim.CurrentTimeMs + _sim.Player.TimeToRunesMs(minCostAbovePower, regen);
                                }
                                else
                                {
                                    scheduleMs = _sim.CurrentTimeMs + (int)Math.Ceiling(
                                        ((minCostAbovePower - power) / regen) * 1000.0);
                                }
                                // The list is only ever moved earlier, never later than its
                                // current time.
                                if (scheduleMs < ScheduledTimeMs)
                                {
                                    _sim.RescheduleTask(this, scheduleMs);
                                }
                            }
                        }
                    }
                }
                if (_isMain && _anticipateMaxMs > 0)
                {
                    // Opens an anticipation window ahead of the next event the simulator expects.
                    // A window already pending is replaced only by an earlier event.
                    int nextMs = _sim.NextAnticipateActionMs();
                    if (_nextAnticipateMs == NOT_SCHEDULED || nextMs < _nextAnticipateMs)
                    {
                        int waitMs = nextMs - _sim.CurrentTimeMs;
                        int anticipateMs = _sim.CurrentTimeMs + waitMs - GetAnticipateMs();
                        int endTimeMs = Math.Min(_sim.CurrentTimeMs + waitMs, anticipateMs + GetReactionTimeMs());
                        if (anticipateMs > _sim.CurrentTimeMs)
                        {
                            _sim.ActivateSnapshotting(anticipateMs, endTimeMs);
                            // The anticipation time is the later of the event itself and the
                            // window end plus lag.
                            _nextAnticipateMs = Math.Max(nextMs, endTimeMs + GetLagMs());
                        }
                    }
                    // With no snapshot cutoff, or a run due before the cutoff, the next run
                    // reacts. Otherwise the list chains and is moved to the anticipation time.
                    if (_sim.SnapshotCutoffMs <= 0 || ScheduledTimeMs < _sim.SnapshotCutoffMs)
                    {
                        _reacting = true;
                    }
                    else
                    {
                        _chaining = true;
                        _sim.RescheduleTask(this, _nextAnticipateMs);
                    }
                }
                else
                {
                    _reacting = true;
                }
            }
        }

        /// <summary>
        /// Stops the list completely: cancels its own task, ends every repeater it started, cancels
        /// cast and channel, then resets.
        /// </summary>
        public void Cancel()
        {
            _sim.CancelTask(this);
            foreach (RepeatTask repeat in _repeaters)
            {
                _sim.CancelTask(repeat);
                _sim.EndRepeater(repeat);
            }
            _castTask.Cancel();
            _channelTask.Cancel();
            Reset();
        }

        /// <summary>
        /// Stops everything for the given time: breakable cast, off-GCD check, cast, channel and
        /// the global cooldown task. Every repeater in the simulator is delayed, and the list runs
        /// again when the freeze ends.
        /// </summary>
        public void Freeze(int durationMs)
        {
            _sim.CancelTask(this);
            if (_interruptAction != null)
            {
                InterruptCurrentCast();
            }
            if (_offGcdTask != null)
            {
                _sim.CancelTask(_offGcdTask);
                _rescheduleOffGcdCheck = false;
            }
            _castTask.Cancel();
            _channelTask.Cancel();
            _sim.CancelTask(_sim.Gcd);
            foreach (RepeatTask repeat in _sim.Repeaters)
            {
                repeat.Delay(_sim.CurrentTimeMs + durationMs);
            }
            ClearState(false, PetTask != null);
            _sim.ScheduleTask(this, _sim.CurrentTimeMs + durationMs);
        }

        /// <summary>
        /// Called on the pet's own list when a master entry names this pet. It runs the spell with
        /// the pet as source. PetName is cleared only for the call, so DoSpell performs the spell
        /// instead of delegating again.
        /// </summary>
        private void DoDelegatedSpell(ActionListEntry action)
        {
            _castTask.Cancel();
            _channelTask.Cancel();
            PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
            NpcTask prevTargetTask = _sim.CurrentNpcTask;
            _sim.SetSource(PetTask, true);

            string petName = action.PetName;
            action.PetName = null;
            int wait = DoSpell(action, null, false);
            action.PetName = petName;

            _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
            ClearState(false, true);
            _sim.SetSource(prevSourceTask, false);
            _sim.SetTarget(prevTargetTask);
        }

        /// <summary>
        /// Chooses the entry for this run. It tries a postponed action, a breakable-cast check or a
        /// fresh walk, then rechecks chained choices against live state and falls back when
        /// chaining produced nothing.
        /// </summary>
        private ActionListEntry GetNextAction()
        {
            if (_chaining)
            {
                _sim.SetUseSnapshots(true);
            }

            // GetTarget may move, wait or change targets as a side effect; false means it has
            // already scheduled what comes next or there is nothing to do.
            bool hasTarget = GetTarget();

            ActionListEntry action = null;
            if (hasTarget)
            {
                if (_nextAction != null &&
                     _nextAction.CanExecuteSpell(false))
                {
                    action = _nextAction;
                }
                else if (_interruptAction != null)
                {
                    action = TryInterrupt();
                }
                else
                {
                    action = ChooseAction((ActionListEntry)null, false);
                }
                _nextAction = null;
            }
            else
            {
                action = NO_TARGET_ACTION;
            }

            if (_chaining)
            {
                _sim.SetUseSnapshots(false);

                //if the sim chose the chaining action and then the actual condition turns out to be false, 
                //will fall back to an earlier/higher priority spell as the fallback to chaining
                if (hasTarget)
                {
                    // A chained choice that cannot execute on live state is replaced by a fresh
                    // walk, and the player's list reacts to it.
                    if (action?.Spell != null && !action.CanExecuteSpell(false))
                    {
                        action = ChooseAction((ActionListEntry)null, false);
                        if (PetTask == null)
                        {
                            _reacting = true;
                        }
                    }
                }
            }

            //if _isAnticipating and the necessary onproc/oncooldown event doesnt happen
            //need to fall back on reaction event, which would have been ClosestReaction
            //if not for the sim deactivating the _isAnticipating field in SkipAhead
            if (_tryReactOnChainFail && _chaining)
            {
                if (action == null || action == NO_TARGET_ACTION)
                {
                    _chaining = false;
                    _tryReactOnChainFail = false;
                    // The recursive call runs with chaining off, so it cannot come back to this
                    // branch.
                    action = GetNextAction();

                    //this should never be null at this point
                    if (action != null && action != NO_TARGET_ACTION)
                    {
                        _reacting = true;
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// Decides what to do while a breakable cast runs. After its end time the list chooses
        /// normally. Before that an interrupt formula, when present, decides whether to choose at
        /// all; otherwise the cast is kept unless a higher-priority entry comes first.
        /// </summary>
        private ActionListEntry TryInterrupt()
        {
            ActionListEntry action = null;
            if (_interruptEndMs <= _sim.CurrentTimeMs)
            {
                action = ChooseAction((ActionListEntry)null, false);
                // At exactly the end time, the list reacts unless the same self-chaining spell was
                // chosen again.
                if (_sim.CurrentTimeMs == _interruptEndMs)
                {
                    //if you chose the spell that is being cast, it will invoke its gcd again after already being invoked
                    if (action?.Spell?.Name != _interruptAction.Spell.Name ||
                        !_interruptAction.Spell.Json.ChainsWithSelf)
                    {
                        _reacting = true;
                    }
                }
                _interruptAction = null;
                _interruptEndMs = NOT_SCHEDULED;
            }
            else if (_interruptAction.InterruptFunc != -1)
            {
                if (_sim.ExecuteBoolFormula(_interruptAction.InterruptFunc))
                {
                    action = ChooseAction((ActionListEntry)null, false);
                }
            }
            else
            {
                // The running entry is the cutoff, so only entries ranked above it can win;
                // reaching it yields null and the cast continues.
                action = ChooseAction(_interruptAction, false);
                if (action == _interruptAction)
                {
                    action = null;
                }
            }
            return action;
        }

        /// <summary>
        /// Cancels the running breakable cast. A cast still waiting is cancelled through the cast
        /// task; otherwise repeaters are released. The channel is ended, the main player list's
        /// global cooldown task is cancelled, and the interrupt state is cleared.
        /// </summary>
        private void InterruptCurrentCast()
        {
            _interruptAction.Spell.Cancel();
            if (!_castTask.Cancel())
            {
                CancelSpellChannelOrCast();
            }
            _channelTask.Cancel();
            if (PetTask == null && _isMain)
            {
                _sim.CancelTask(_sim.Gcd);
            }

            _interruptAction = null;
            _interruptEndMs = NOT_SCHEDULED;
        }

        //noexecute used for pets which need to call execute with a specific owner
        private int DoSpell(ActionListEntry action, SpellAction spell, bool noExecute)
        {
            // Performs one spell and returns how long the list is busy. It handles target and ally
            // setup, pet delegation, cast and channel tasks, instant execution, GCD start and
            // logging. noExecute is set only by DoPetCast.
            if (spell == null)
            {
                spell = action.Spell;
            }

            // A cast counts as an ally cast when the entry picked an ally or the spell itself is
            // an ally spell.
            bool isAllyCast = action?.IsAllyCast == true || action?.Spell?.IsAllyCast == true;
            EarliestAvailableMs = int.MinValue;
            // Bloodlust marks "early" when used within the first 20000 ms, and "late" when 35 % or
            // less of the fight remains.
            if (action != null && action.IsBloodlust)
            {
                if (_sim.CurrentTimeMs <= 20000)
                {
                    _sim.BloodlustEarly = true;
                }
                if (_sim.FightPercentRemaining() <= 0.35)
                {
                    _sim.BloodlustLate = true;
                }
            }

            // A spell that cannot be used out of combat, cast by the player from time 0 onward,
            // starts combat.
            if (_sim.IsOutOfCombat && _sim.CurrentTimeMs >= 0 && PetTask == null)
            {
                if (action == null || action.PetName == null)
                {
                    if (!spell.Json.CanUseOutOfCombat)
                    {
                        _sim.IsOutOfCombat = false;
                        if (_sim.IsLoggingEnabled)
                        {
                            _sim.LogInfoEvent("+Combat", "Enter combat");
                        }
                    }
                }
            }

            NpcTask prevTargetTask = _sim.CurrentNpcTask;
            AllyTask prevAllyTask = _sim.CurrentAllyTask;
            // The entry's chosen ally or target is made current for the cast. Both are restored
            // and cleared at the end of this method.
            if (action != null)
            {
                if (isAllyCast)
                {
                    if (action.Ally == null)
                    {
                        action.Ally = _sim.CurrentAllyTask;
                    }
                    _sim.SetAlly(action.Ally);
                }
                else if (action.Target != null)
                {
                    _sim.SetTarget(action.Target);
                }
            }

            // Cast-start procs fire only for spells performed here, not for ones delegated to a
            // pet.
            if (action == null || action.PetName == null)
            {
                spell.TryCastStartProcs();
            }

            int wait = 0;
            int castMs;
            if (action != null && action.PetName != null)
            {
                // A pet list naming its own pet, or more than one live instance of the named pet,
                // stops with an error. No live instance leaves the wait at 0.
                if (PetTask != null && PetTask.Name == action.PetName)
                {
                    throw new ChillInvalidOperationException("The PetName property cannot be set on an action " +
                        "directly in the action list for that same pet: " + action.PetName);
                }
                HashSet<PetInstanceTask> tasks;
                _sim.PetsByName.TryGetValue(action.PetName, out tasks);
                if (tasks != null)
                {
                    if (tasks.Count > 1)
                    {
                        throw new ChillNotImplementedException("Can't execute a pet spell from the master " +
                            "if more than one instance of that pet is active: " + action.PetName);
                    }
                    tasks.First().ActionList.DoDelegatedSpell(action);
                }
            }
            else if ((castMs = spell.CastTimeMs()) > 0 || spell.HasChannelTime())
            {
                // For cast and channel spells the busy time is channel time plus cast time; the
                // channel part starts when the cast ends.
                int gcd = spell.GlobalCooldownMs();
                wait = spell.ChannelTimeMs();
                if (castMs > 0)
                {
                    wait += castMs;
                    _sim.IsInCast = true;
                    if (_sim.CurrentSourceTask == null)
                    {
                        _sim.CurrentCastingSpellName = spell.Json.Name;
                        if (isAllyCast)
                        {
                            _sim.CurrentCastingAlly = _sim.CurrentAllyTask;
                        }
                        else
                        {
                            _sim.CurrentCastingTarget = _sim.CurrentNpcTask;
                        }
                    }
                    else
                    {
                        _sim.CurrentSourceTask.CurrentCastingSpellName = spell.Json.Name;
                        if (isAllyCast)
                        {
                            _sim.CurrentSourceTask.CurrentCastingAlly = _sim.CurrentAllyTask;
                        }
                        else
                        {
                            _sim.CurrentSourceTask.CurrentCastingTarget = _sim.CurrentNpcTask;
                        }
                    }
                    
                    // The cast task is filled here and fires when the cast time has passed; it
                    // executes the spell then unless noExecute was set.
                    _castTask.Spell = spell;
                    _castTask.Source = PetTask;
                    _castTask.IsAllyCast = isAllyCast;
                    if (isAllyCast)
                    {
                        _castTask.Ally = _sim.CurrentAllyTask;
                    }
                    else
                    {
                        _castTask.Target = _sim.CurrentNpcTask;
                    }
                    // HasChannel tells the cast task to start channelling state when the cast
                    // completes.
                    _castTask.HasChannel = spell.HasChannelTime() && wait > castMs;
                    _castTask.NoExecute = noExecute;
                    _castTask.IsBigHealCooldown = action?.IsBigHealCooldown == true;

                    _sim.ScheduleTask(_castTask, _sim.CurrentTimeMs + castMs);

                    if (_sim.IsLoggingEnabled)
                    {
                        LogCastStart(spell, isAllyCast, action?.Id ?? 0);
                    }
                }
                else
                {
                    // A channel without a cast executes its spell at once and is then tracked only
                    // by the channel task.
                    if (_sim.IsLoggingEnabled)
                    {
                        LogCastSuccess(_sim, spell, isAllyCast, action?.Id ?? 0);
                    }
                    if (!noExecute)
                    {
                        spell.Execute();
                        if (action.IsBigHealCooldown && _sim.SecondsUntilHealPhase(SimHealEventTypes.Aoe) == 0)
                        {
                            _sim.UseBigHealCooldown();
                        }
                    }
                }
                // The channel task fires when cast plus channel time is over, to clear channelling
                // state and run channel-end procs.
                if (wait > castMs)
                {
                    if (castMs == 0)
                    {
                        _sim.IsInChannel = true;
                        if (_sim.CurrentSourceTask == null)
                        {
                            _sim.CurrentChannelingSpellName = spell.Json.Name;
                            if (isAllyCast)
                            {
                                _sim.CurrentChannelingAlly = _sim.CurrentAllyTask;
                            }
                            else
                            {
                                _sim.CurrentChannelingTarget = _sim.CurrentNpcTask;
                            }
                        }
                        else
                        {
                            _sim.CurrentSourceTask.CurrentChannelingSpellName = spell.Json.Name;
                            if (isAllyCast)
                            {
                                _sim.CurrentSourceTask.CurrentChannelingAlly = _sim.CurrentAllyTask;
                            }
                            else
                            {
                                _sim.CurrentSourceTask.CurrentChannelingTarget = _sim.CurrentNpcTask;
                            }
                        }
                    }
                    _channelTask.Spell = spell;
                    _channelTask.Source = PetTask;
                    _channelTask.IsAllyCast = isAllyCast;
                    if (isAllyCast)
                    {
                        _channelTask.Ally = action.Ally;
                    }
                    else
                    {
                        _channelTask.Target = _sim.CurrentNpcTask;
                    }
                    _channelTask.CanAnticipate = spell.Json.ChainsWithSelf;

                    _sim.ScheduleTask(_channelTask, _sim.CurrentTimeMs + wait);
                    if (_sim.CurrentNpcTask != null && spell.ChannelOnTarget)
                    {
                        _sim.CurrentNpcTask.ChannelingSpells.Add(spell);
                    }
                }
                // Delays repeaters for the busy time; repeaters allowed during casts keep running
                // while a cast is in progress.
                StartSpellChannelOrCast(wait, castMs > 0);
                EarliestAvailableMs = _sim.CurrentTimeMs + wait;
                if (PetTask == null)
                {
                    _lastCastStartMs = _sim.CurrentTimeMs;
                    _lastCastSpell = spell;
                    if (gcd > 0)
                    {
                        // Interruptable spells do not start the global cooldown here;
                        // ScheduleSpellWait waits for the GCD through the list itself.
                        if (action == null || !action.Interruptable)
                        {
                            _sim.Gcd.Start(this, spell, gcd);
                        }
                    }
                    if (_offGcdTask != null)
                    {
                        _sim.ScheduleTask(_offGcdTask, _offGcdTask.EarliestCheckMs());
                    }
                }
                // The list stays busy for the longer of cast and GCD: a 2500 ms cast with a 1500
                // ms GCD gives 2500.
                wait = Math.Max(wait, gcd);
                // A breakable cast may be replaced until this time; TryInterrupt then chooses
                // normally.
                if (PetTask == null && action != null && action.Interruptable)
                {
                    _interruptEndMs = _sim.CurrentTimeMs + wait;
                }
            }
            else
            {
                // Instant spells execute at once and keep the list busy only for their GCD, which
                // may be zero.
                if (_sim.IsLoggingEnabled)
                {
                    LogCastSuccess(_sim, spell, isAllyCast, action?.Id ?? 0);
                }
                if (!noExecute)
                {
                    spell.Execute();
                    if (action.IsBigHealCooldown && _sim.SecondsUntilHealPhase(SimHealEventTypes.Aoe) == 0)
                    {
                        _sim.UseBigHealCooldown();
                    }
                }
                wait = spell.GlobalCooldownMs();
                if (PetTask == null)
                {
                    _lastCastStartMs = _sim.CurrentTimeMs;
                    _lastCastSpell = spell;
                    if (wait > 0)
                    {
                        _sim.Gcd.Start(this, spell, wait);
                        if (_offGcdTask != null)
                        {
                            _sim.ScheduleTask(_offGcdTask, _offGcdTask.EarliestCheckMs());
                        }
                    }
                    else if (spell.IsOffGcdAvailable)
                    {
                        // An instant spell with no GCD that can be used off the GCD may queue a
                        // chained off-GCD event for its next cooldown.
                        ScheduleChainableOffGcdEvent(spell);
                    }
                }
            }
            // The ally or target set for this entry is restored and cleared, so the next choice
            // starts clean.
            if (isAllyCast)
            {
                _sim.SetAlly(prevAllyTask);
                action.Ally = null;
            }
            else if (action?.Target != null)
            {
                _sim.SetTarget(prevTargetTask);
                action.Target = null;
            }
            return wait;
        }

        /// <summary>
        /// Lets outside code make this list perform a spell without an entry. noExecute is true, so
        /// the spell itself is not executed here.
        /// </summary>
        public void DoPetCast(SpellAction spell)
        {
            int wait = DoSpell(null, spell, true);
            ScheduleSpellWait(null, spell, wait);
        }

        /// <summary>
        /// Ensures a reachable target before choosing. Before the fight the pre-fight NPC is used.
        /// Non-main lists only check a pet's target. The main list picks by priority, waits when
        /// none is present, and moves when out of range; false means the next run is already
        /// arranged or impossible.
        /// </summary>
        private bool GetTarget()
        {
            // Negative time is the pre-fight phase, where the pre-fight NPC is always the target.
            if (_sim.CurrentTimeMs < 0)
            {
                _sim.Player.Target = _sim.PreFightNpcTask;
                _sim.SetTarget(_sim.PreFightNpcTask);
                return true;
            }
            if (!_isMain)
            {
                if (PetTask != null)
                {
                    // A pet with no target in range asks its task for one and is suspended when
                    // there is none.
                    if (_sim.CurrentNpcTask == null ||
                        _sim.CurrentNpcTask.DistanceYd > _sim.AttackRangeYd)
                    {
                        NpcTask target = PetTask.GetTarget();
                        if (target == null)
                        {
                            _sim.SuspendPet(PetTask);
                            return false;
                        }
                    }
                }

                return true;
            }

            // A postponed action keeps its current target while that target is present and in
            // range, so the retry is not redirected.
            if (_nextAction != null && _sim.CurrentNpcTask != null &&
                _sim.CurrentNpcTask.IsPresent &&
                _sim.CurrentNpcTask.DistanceYd <= _sim.AttackRangeYd)
            {
                return true;
            }

            NpcTask chosen = ChooseTarget(_sim, _targetPriority, false, null, true);
            if (_sim.CurrentNpcTask != chosen)
            {
                if (_sim.CurrentNpcTask == null)
                {
                    _resumePending = true;
                }
                _sim.Player.Target = chosen;
                _sim.SetTarget(chosen);
            }
            if (_sim.CurrentNpcTask == null)
            {
                _resumePending = true;
                // The simulator's own chooser returns -1 when no target will come, or a positive
                // wait until one appears.
                int wait = _sim.ChooseTarget();
                _sim.Player.Target = _sim.CurrentNpcTask;
                if (wait == -1)
                {
                    return false;
                }
                if (wait > 0)
                {
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
                    return false;
                }
            }
            if (_sim.CurrentNpcTask.DistanceYd > _sim.AttackRangeYd)
            {
                _resumePending = true;
                int wait = int.MinValue;
                // The first movement spell that can execute is used: one with a travel formula
                // moves that far in its travel time, any other one just executes and the player
                // runs.
                for (int i = 0; i < _moveSpells.Length; i++)
                {
                    SpellAction spell = _moveSpells[i];
                    if (spell.CanExecute(null))
                    {
                        if (spell.TravelDistanceYdFunc != -1)
                        {
                            double travelYd = _sim.ExecuteDoubleFormula(spell.TravelDistanceYdFunc);
                            int travelMs = _sim.ExecuteIntFormula(spell.TravelTimeMsFunc);
                            wait = _sim.MoveToCurrentTarget(travelYd, travelMs);
                            if (_sim.IsLoggingEnabled)
                            {
                                LogMovementEvent(spell, string.Format("{0} yds in {1}ms", travelYd, wait));
                            }
                            spell.Execute(wait);
                            break;
                        }
                        else
                        {
                            spell.Execute();
                            wait = _sim.MoveToCurrentTarget(0, 0);
                            if (_sim.IsLoggingEnabled)
                            {
                                _sim.LogInfoEvent("+Move", string.Format("{0} yds in {1}ms by running",
                                    _sim.CurrentNpcTask.DistanceYd - _sim.AttackRangeYd, wait));
                            }
                            break;
                        }
                    }
                }
                // With no usable movement spell the player simply runs.
                if (wait == int.MinValue)
                {
                    wait = _sim.MoveToCurrentTarget(0, 0);
                    if (_sim.IsLoggingEnabled)
                    {
                        _sim.LogInfoEvent("+Move", string.Format("{0} yds in {1}ms by running",
                            _sim.CurrentNpcTask.DistanceYd - _sim.AttackRangeYd, wait));
                    }
                }
                if (wait == -1)
                {
                    //no valid target for movement, end the simulation
                    throw new ChillInvalidOperationException("Trying to move to a target... " +
                        "but there are no targets available.");
                }
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + wait);
                return false;
            }

            // Tasks suspended while no target was reachable resume once one is in range.
            if (_resumePending)
            {
                _resumePending = false;
                _sim.ResumeSuspendedTasks();
            }
            return true;
        }

        /// <summary>
        /// Walks the priority rules in order, and the first rule that matches any NPC decides.
        /// Within a rule, the closest present NPC that passes the range and exclusion tests wins.
        /// report counts which rule won.
        /// </summary>
        public static NpcTask ChooseTarget(WowSimulator sim, TargetPriorityEntry[] targetPriority, 
            bool inRangeOnly, HashSet<NpcTask> exclusions, bool report)
        {
            NpcTask final = null;

            for (int i = 0; i < targetPriority.Length; i++)
            {
                TargetPriorityEntry entry = targetPriority[i];
                // Filter rules evaluate their formula with each NPC made the current target, then
                // restore the original target.
                if (entry.FilterFunc != -1)
                {
                    NpcTask originalTarget = sim.CurrentNpcTask;
                    //condition will evaluate it
                    for (NpcTask t = sim.FirstNpc; t != null; t = t.NextNpc)
                    {
                        if (t.IsPresent)
                        {
                            if (!inRangeOnly || t.DistanceYd <= sim.AttackRangeYd)
                            {
                                if (exclusions == null || !exclusions.Contains(t))
                                {
                                    sim.SetTarget(t);
                                    if (sim.ExecuteBoolFormula(entry.FilterFunc))
                                    {
                                        if (final == null)
                                        {
                                            final = t;
                                        }
                                        else if (t.DistanceYd < final.DistanceYd)
                                        {
                                            final = t;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    sim.SetTarget(originalTarget);
                }
                else
                {
                    List<NpcTask> candidates;
                    if (sim.NpcTasks.TryGetValue(entry.Name, out candidates))
                    {
                        //finds the closest one
                        foreach (NpcTask t in candidates)
                        {
                            if (t.IsPresent)
                            {
                                if (!inRangeOnly || t.DistanceYd <= sim.AttackRangeYd)
                                {
                                    if (exclusions == null || !exclusions.Contains(t))
                                    {
                                        if (final == null)
                                        {
                                            final = t;
                                        }
                                        else if (t.DistanceYd < final.DistanceYd)
                                        {
                                            final = t;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (final != null)
                {
                    if (sim.IsReportEnabled && report)
                    {
                        sim.Data.TargetPriorities.IncrementItem(entry.Id);
                    }
                    break;
                }
            }
            return final;
        }

        private ActionListEntry ChooseAction(ActionListEntry cutoff, bool offGcd)
        {
            _ranDebugs.Clear();
            ActionListEntry final = ChooseAction(_root, cutoff, offGcd, _ranDebugs);
            // A ReTarget choice means "try other targets": each other in-range target is tried in
            // priority order, excluding ones already tried, until a non-ReTarget entry is chosen
            // there.
            if (final != null && final.IsReTarget)
            {
                final = null;
                NpcTask orig = _sim.CurrentNpcTask;
                int origRecursion = _sim.RecursionCounter;
                HashSet<NpcTask> exclusions = new HashSet<NpcTask> { orig };
                while (true)
                {
                    _sim.RecursionCounter++;
                    _sim.CheckRecursion("Choose Next Action");
                    NpcTask t = ChooseTarget(_sim, _targetPriority, true, exclusions, true);
                    if (t != null)
                    {
                        _sim.SetTarget(t);
                        final = ChooseAction(_root, cutoff, offGcd, _ranDebugs);
                        // The chosen spell is bound to the target it was chosen on. Entries
                        // without a spell are returned unbound.
                        if (final != null && !final.IsReTarget)
                        {
                            if (final.Spell != null)//will happen if includes repeat options
                            {
                                final.Target = t;
                            }
                            break;
                        }
                        exclusions.Add(t);
                    }
                    else
                    {
                        break;
                    }
                }
                // The recursion counter and the current target are restored, so the search does
                // not leak into later choices.
                _sim.RecursionCounter = origRecursion;
                _sim.SetTarget(orig);
            }

            return final;
        }

        /// <summary>
        /// Recursive priority walk over one node's List. For each entry it runs debug actions,
        /// flips switches, descends into sub-lists and trinket groups, tries ally, most-dead,
        /// secondary and multi-DoT targeting, and removes spent Once and Repeat entries. The first
        /// entry that passes is returned.
        /// </summary>
        private ActionListEntry ChooseAction(ActionListEntry entry, ActionListEntry cutoff,
            bool offGcd, HashSet<string> ranDebugs,
            HashSet<ActionListEntry> flippedSwitches = null)
        {
            _sim.RecursionCounter++;
            _sim.CheckRecursion("Choose Next Action");

            ActionListEntry chosen = null;
            bool entryListChanged = false;
            bool node = false;
            foreach (ActionListEntry action in entry.List)
            {
                if (_sim.IsReportEnabled)
                {
                    _sim.Data.ActionChecks.IncrementItem(action.Id);
                }

                // A target bound in an earlier walk is cleared, so only this walk's targeting
                // applies.
                action.Target = null;

                // Reaching the cutoff entry returns it, so only higher-ranked entries can replace
                // it.
                if (action == cutoff)
                {
                    //if will do action on cutoff, use that instead of deeper off-gcd chaining
                    chosen = cutoff;
                    break;
                }

                if (action.Debug != null && !offGcd)
                {
                    //if already executed debug action this tick, don't repeat it
                    if (ranDebugs.Contains(action.Debug.Id) || !action.TryCondition())
                    {
                        //try to pick something else
                        continue;
                    }

                    //only run once
                    if (action.Debug.Type == DebugActionTypes.PrintStats || action.Once)
                    {
                        // Print-stats debugs and Once debugs are removed from the node's run list,
                        // so they run only once per reset.
                        entry.RunEntries.Remove(action);
                        entry.List = entry.RunEntries.ToArray();
                    }

                    if (action.Debug.CanExecute(null))//0 for targetless debug actions
                    {
                        action.Debug.Execute();
                    }

                    ranDebugs.Add(action.Debug.Id);

                    // After a debug runs, the walk restarts on the same node; _ranDebugs stops it
                    // from running the same debug again.
                    chosen = ChooseAction(entry, cutoff, offGcd, ranDebugs, flippedSwitches);
                    break;//this line only happens if we dont continue above
                }
                // Switches only flip in normal choices. An active switch is tested for turning
                // off, an inactive one for turning on, and a power threshold must also be reached.
                if (action.IsSwitch && !offGcd)
                {
                    bool currentlyOn = _sim.Switches.Contains(action.SwitchName);
                    bool flip = false;
                    if (currentlyOn)
                    {
                        flip = action.SwitchOffFunc != -1 && _sim.ExecuteBoolFormula(action.SwitchOffFunc);
                        if (flip && action.SwitchOffPowerFunc != -1)
                        {
                            flip = _sim.Player.Power() >= _sim.ExecuteDoubleFormula(action.SwitchOffPowerFunc);
                        }
                        if (flip)
                        {
                            _sim.Switches.Remove(action.SwitchName);
                            List<WowSimulator.LearnedValue> learners;
                            // Learned values tied to the switch get the time it was on, in
                            // seconds, when it turns off.
                            if (_sim.SwitchLearners.TryGetValue(action.SwitchName, out learners))
                            {
                                foreach (WowSimulator.LearnedValue learner in learners)
                                {
                                    double start;
                                    if (learner.StartValue.TryGetValue(0, out start))
                                    {
                                        learner.Tracker.AddValue((_sim.CurrentTimeMs - start) / 1000.0);
                                        learner.StartValue.Remove(0);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        flip = action.SwitchOnFunc != -1 && _sim.ExecuteBoolFormula(action.SwitchOnFunc);
                        if (flip && action.SwitchOnPowerFunc != -1)
                        {
                            flip = _sim.Player.Power() >= _sim.ExecuteDoubleFormula(action.SwitchOnPowerFunc);
                        }
                        if (flip)
                        {
                            _sim.Switches.Add(action.SwitchName);
                            List<WowSimulator.LearnedValue> learners;
                            if (_sim.SwitchLearners.TryGetValue(action.SwitchName, out learners))
                            {
                                foreach (WowSimulator.LearnedValue learner in learners)
                                {
                                    // Learners whose condition holds, or that have none, start
                                    // timing when the switch turns on.
                                    if (learner.ConditionFunc == -1 ||
                                        _sim.ExecuteBoolFormula(learner.ConditionFunc))
                                    {
                                        learner.StartValue[0] = _sim.CurrentTimeMs;
                                    }
                                }
                            }
                        }
                    }
                    if (flip)
                    {
                        if (flippedSwitches == null)
                        {
                            flippedSwitches = new HashSet<ActionListEntry>();
                        }
                        // Flipping the same switch twice in one choice throws, because the
                        // restarted walk would keep flipping it.
                        if (!flippedSwitches.Add(action))//already flipped this tick
                        {
                            throw new ChillFormatException(
                            "A switch turned itself on and then immediately turned itself off: " +
                            action.SwitchName + ". This will almost always result in an infinite loop.");
                        }

                        if (_sim.IsLoggingEnabled)
                        {
                            _sim.LogInfoEvent(currentlyOn ? "OFF" : "ON", action.SwitchName);
                        }

                        //try to pick something else
                        chosen = ChooseAction(entry, cutoff, offGcd, ranDebugs, flippedSwitches);
                        break;
                    }
                    continue;
                }

                if (action.List != null)
                {
                    // Once and Repeat lists, and lists left empty, are removed from the parent's
                    // run list when visited; the array is rebuilt at the end of the walk.
                    if (action.Once || action.Repeat || action.List.Length == 0)
                    {
                        entry.RunEntries.Remove(action);
                        entryListChanged = true;
                    }
                    if (!action.TryCondition())
                    {
                        continue;
                    }
                    // Trinket groups pick a child through TryUseTrinkets rather than through a
                    // normal walk.
                    if (action.IsUseTrinket)
                    {
                        ActionListEntry result = TryUseTrinkets(action, offGcd);
                        if (result == null) continue;
                        chosen = result;
                        break;
                    }

                    chosen = ChooseAction(action, cutoff, offGcd, ranDebugs, flippedSwitches);
                    if (chosen == null)
                    {
                        continue;
                    }
                    node = true;//don't report node if also have a chosen action 
                    break;//child entry chose an action
                }

                // Ally spells remove spent Once or Repeat entries first. If the entry can never be
                // used, the walk restarts without it.
                if (action.TryOnAllies)
                {
                    if (action.Once || action.Repeat)
                    {
                        entry.RunEntries.Remove(action);
                        entryListChanged = true;

                        if (action.Spell != null)
                        {
                            if (action.CanNeverUse() || action.Spell.CanNeverUse())
                            {
                                entryListChanged = false;
                                entry.List = entry.RunEntries.ToArray();
                                chosen = ChooseAction(entry, cutoff, offGcd, ranDebugs, flippedSwitches);
                                break;
                            }
                        }
                    }
                    if (!TryOnAllies(action, offGcd))
                    {
                        continue;
                    }
                    chosen = action;
                    break;
                }

                if (action.MostDeadTarget)
                {
                    if (!TryOnMostDeadTarget(action, offGcd))
                    {
                        continue;
                    }
                    chosen = action;
                    break;
                }
                if (action.SkipCurrentTarget)
                {
                    if (!TryOnSecondaryTargets(action, offGcd))
                    {
                        continue;
                    }
                    chosen = action;
                    break;
                }

                // An entry that cannot execute is skipped, except a Once spell whose condition can
                // never be true; that one falls through so it is removed below.
                if (!action.CanExecuteSpell(offGcd) &&
                    (!action.Once || action.Spell == null || !action.CanNeverUse() && !action.Spell.CanNeverUse()))
                {
                    continue;
                }
                // Once and Repeat entries are removed when first reached. An entry that can never
                // be used also restarts the walk without it.
                if (action.Once || action.Repeat)
                {
                    entry.RunEntries.Remove(action);
                    entryListChanged = true;

                    if (action.Spell != null)
                    {
                        if (action.CanNeverUse() || action.Spell.CanNeverUse())
                        {
                            entryListChanged = false;
                            entry.List = entry.RunEntries.ToArray();
                            chosen = ChooseAction(entry, cutoff, offGcd, ranDebugs, flippedSwitches);
                            break;
                        }
                    }
                }

                // Multi-DoT entries bind the target found by GetMultiDotTarget; with none in range
                // the entry is skipped.
                if (action.MultiDotCountFunc != -1)
                {
                    NpcTask target = GetMultiDotTarget(action);
                    if (target == null)
                    {
                        continue;//no target available to apply multidot to in range, otherwise they are done
                    }
                    //condition evaluated in GetMultiDotTarget
                    action.Target = target;
                    chosen = action;
                    break;
                }

                //done here because we can't know which debugs would be executed until now
                //calling test here again won't alter any cooldown counter or anything
                if (action.TryCondition())
                {
                    // Conditions are tested last, after every executability and targeting check
                    // has passed.
                    chosen = action;
                    break;
                }
            }

            // The run list is rebuilt once, after the walk, to reflect removals made while
            // iterating the old array.
            if (entryListChanged)
            {
                entry.List = entry.RunEntries.ToArray();
            }

            // Report counts go only to leaf choices, not to lists that merely passed a child's
            // choice up.
            if (!node && chosen != null && chosen != cutoff)
            {
                if (_sim.IsReportEnabled)
                {
                    _sim.Data.Actions.IncrementItem(chosen.Id);
                }
            }

            _sim.RecursionCounter--;

            return chosen;
        }

        /// <summary>
        /// Picks which trinket child, if any, to use now. Without an alignment buff, the first
        /// available child in order is used. With one, it gathers lockouts, cooldowns and buff
        /// durations and then decides whether to use a trinket now or save it for the buff window.
        /// </summary>
        private ActionListEntry TryUseTrinkets(ActionListEntry temp, bool offGcd)
        {
            bool buffSpellValid = temp.BuffSpell != null;
            HashSet<ActionListEntry> buffAvailable = new HashSet<ActionListEntry>();
            HashSet<ActionListEntry> nonBuffAvailable = new HashSet<ActionListEntry>();

            //these values are only calculated when there is a buff spell to align with
            bool hasNonBuffStat = false;
            // Lockouts, remaining cooldowns, full cooldowns and stat-buff durations in ms, filled
            // only when an alignment buff exists.
            Dictionary<ActionListEntry, int> lockouts = new Dictionary<ActionListEntry, int>();
            Dictionary<ActionListEntry, int> cds = new Dictionary<ActionListEntry, int>();
            Dictionary<ActionListEntry, int> fullCds = new Dictionary<ActionListEntry, int>();
            Dictionary<ActionListEntry, int> durs = new Dictionary<ActionListEntry, int>();
            foreach (ActionListEntry action in temp.List)
            {
                SpellAction prevTriggerSpell = _sim.TriggerSpellValue;
                _sim.TriggerSpellValue = action.Spell;
                bool isAvailable = false;
                if (action.TryOnAllies)
                {
                    if (TryOnAllies(action, offGcd))
                    {
                        isAvailable = true;
                    }
                }
                else if (action.MostDeadTarget)
                {
                    if (TryOnMostDeadTarget(action, offGcd))
                    {
                        isAvailable = true;
                    }
                }
                else if (action.SkipCurrentTarget)
                {
                    if (TryOnSecondaryTargets(action, offGcd))
                    {
                        isAvailable = true;
                    }
                }
                else if (action.CanExecuteSpell(offGcd) && action.TryCondition())
                {
                    isAvailable = true;
                }
                _sim.TriggerSpellValue = prevTriggerSpell;

                if (buffSpellValid)
                {
                    lockouts[action] = action.Spell.LockoutMsFunc == -1 ? 0 : 
                        _sim.ExecuteIntFormula(action.Spell.LockoutMsFunc);
                    cds[action] = action.Spell.CooldownRemainingMs();
                    fullCds[action] = action.Spell.CooldownMsFunc == -1 ? 0 :
                        _sim.ExecuteIntFormula(action.Spell.CooldownMsFunc);
                    //use the duration of the first buff effect that grants stats
                    string statBuffName = null;
                    // Each trinket's duration comes from its first buff effect that grants stats;
                    // 0 means it grants none and counts as a non-buff trinket.
                    foreach (SpellEffectBase effect in action.Spell.Effects)
                    {
                        if (effect.Json.Type == EffectTypes.Buff)
                        {
                            if (effect.Json.Stats?.Count > 0)
                            {
                                statBuffName = effect.Name;
                                break;
                            }
                        }
                    }
                    if (statBuffName != null)
                    {
                        hasNonBuffStat = true;
                    }
                    // Buff duration is in ms, and 0 means the trinket grants no stat buff.
                    durs[action] = statBuffName == null ? 0 : Convert.ToInt32(_sim.BuffDurationSec(statBuffName) * 1000);

                    // Available trinkets are split into stat-buff and non-buff sets for the rules
                    // below.
                    if (isAvailable)
                    {
                        if (statBuffName == null)
                        {
                            nonBuffAvailable.Add(action);
                        }
                        else
                        {
                            buffAvailable.Add(action);
                        }
                    }
                    continue;
                }

                //no need to calculate for alignment spell
                if (isAvailable)
                {
                    // Without an alignment buff, the first available trinket in priority order is
                    // used.
                    return action;
                }
            }

            if (buffAvailable.Count == 0 && nonBuffAvailable.Count == 0)
            {
                return null;
            }

            if (buffSpellValid)
            {
                bool isBuffed = _sim.HasBuff(temp.BuffSpell.Name);
                bool buffAvailable1 = _sim.CanUse(temp.BuffSpell.Name);
                int diffRemainingMs = 0;
                if (!buffAvailable1)
                {
                    diffRemainingMs = temp.BuffSpell.CooldownRemainingMs();
                }
                int buffRemainingMs = 0;
                int diffOffsetMs = 0;
                int buffDiffRemainingMs = 0;
                int buffDiffOffsetMs = 0;
                // When the buff is down, diffOffsetMs is when it can next be used and
                // buffDiffOffsetMs when that use would end. When it is up, buffRemainingMs is how
                // long it has left.
                if (!isBuffed)
                {
                    diffOffsetMs = _sim.CurrentTimeMs + diffRemainingMs;
                    buffDiffRemainingMs = Convert.ToInt32(_sim.BuffDurationSec(temp.BuffSpell.Name) * 1000);
                    buffDiffOffsetMs = diffOffsetMs + buffDiffRemainingMs;
                }
                else
                {
                    buffRemainingMs = Convert.ToInt32(_sim.BuffRemainingSec(temp.BuffSpell.Name) * 1000);
                }

                // When no trinket grants stats, alignment does not matter, and the first available
                // non-buff trinket is used.
                if (!hasNonBuffStat)
                {
                    for (int i = 0; i < temp.List.Length; i++)
                    {
                        ActionListEntry action1 = temp.List[i];
                        if (nonBuffAvailable.Contains(action1))
                        {
                            return action1;
                        }
                    }
                    return null;
                }

                // The buff is ready but not active, so trinkets are held for it.
                if (!isBuffed && buffAvailable1)
                {
                    return null;
                }

                // During the buff, the trinket that adds the most uptime inside it is chosen.
                if (isBuffed)
                {
                    return ChooseTrinketDuringBuff(temp, buffRemainingMs, buffAvailable,
                        lockouts, cds, durs);
                }

                // A non-buff trinket is used now when its lockout ends before the buff can next be
                // used.
                for (int i = 0; i < temp.List.Length; i++)
                {
                    ActionListEntry action1 = temp.List[i];
                    if (nonBuffAvailable.Contains(action1))
                    {
                        if (_sim.CurrentTimeMs + lockouts[action1] < diffOffsetMs)
                        {
                            return action1;
                        }
                    }
                }

                // Here the buff is down, so buffRemainingMs is 0. A stat trinket is used when its
                // full cooldown fits before the buff returns, or its effect lasts past that buff's
                // end; e.g. buff back in 30000 and a 25000 ms cooldown qualifies. It must also not
                // hurt higher-priority trinkets.
                for (int i = 0; i < temp.List.Length; i++)
                {
                    ActionListEntry action1 = temp.List[i];
                    if (buffAvailable.Contains(action1))
                    {
                        if ((buffRemainingMs == 0 && fullCds[action1] <= diffRemainingMs) ||
                            _sim.CurrentTimeMs + durs[action1] >= buffDiffOffsetMs)
                        {
                            if (!WillReduceTrinketOverlap(i, true, temp, action1, _sim.CurrentTimeMs,
                                diffOffsetMs, buffDiffOffsetMs, lockouts, cds, durs) &&
                                !WillReduceTrinketUptime(i, temp, action1, lockouts, cds, fullCds, durs))
                            {
                                return action1;
                            }
                        }
                    }
                }

                //do not use stat trinkets now if their estimated power makes waiting for the buff worthwhile
                for (int i = 0; i < temp.List.Length; i++)
                {
                    // A trinket is held when its estimated power over its duration exceeds the
                    // uptime lost by waiting for the buff.
                    ActionListEntry action1 = temp.List[i];
                    if (buffAvailable.Contains(action1))
                    {
                        bool worthWaiting = false;

                        double estimatedPower = 0;
                        if (temp.BuffPowerFunc != -1)
                        {
                            SpellAction prevTriggerSpell = _sim.TriggerSpellValue;
                            _sim.TriggerSpellValue = action1.Spell;
                            estimatedPower = _sim.ExecuteDoubleFormula(temp.BuffPowerFunc);
                            _sim.TriggerSpellValue = prevTriggerSpell;
                        }

                        if (estimatedPower > 0)
                        {
                            int msLeftInFight = _sim.DurationMs - _sim.CurrentTimeMs;
                            int durationMs = durs[action1];
                            if (durationMs == 0) durationMs = 1;
                            // Uptime left if used now: 100000 ms left, 60000 cooldown and 20000
                            // duration gives 1*20000 + min(20000, 40000) = 40000. Waiting 30000
                            // leaves 70000, giving 20000 + 10000 = 30000.
                            int sumOldMs = msLeftInFight / fullCds[action1] * durationMs +
                                Math.Min(durationMs, msLeftInFight % fullCds[action1]);
                            int waitMs = buffRemainingMs > 0 ? buffRemainingMs : diffRemainingMs;
                            msLeftInFight = _sim.DurationMs - (_sim.CurrentTimeMs + waitMs);
                            int sumNewMs = msLeftInFight / fullCds[action1] * durationMs +
                                Math.Min(durationMs, msLeftInFight % fullCds[action1]);

                            // In that example 10000 ms is lost, so waiting wins when 20000 * power
                            // exceeds 10000, that is when power is above 0.5.
                            if (durationMs * estimatedPower > sumOldMs - sumNewMs)
                            {
                                worthWaiting = true;
                            }
                        }

                        if (!worthWaiting &&
                            !WillReduceTrinketOverlap(i, true, temp, action1, _sim.CurrentTimeMs,
                                diffOffsetMs, buffDiffOffsetMs, lockouts, cds, durs) &&
                            !WillReduceTrinketUptime(i, temp, action1, lockouts, cds, fullCds, durs))
                        {
                            return action1;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Scores each available trinket by the total ms of trinket uptime inside the remaining
        /// buff if it is used now and the others follow after its lockout. Ties go to less lockout.
        /// An align condition can still hold the best one back.
        /// </summary>
        private ActionListEntry ChooseTrinketDuringBuff(ActionListEntry temp,
            int buffRemainingMs, HashSet<ActionListEntry> available,
            Dictionary<ActionListEntry, int> lockouts,
            Dictionary<ActionListEntry, int> cds,
            Dictionary<ActionListEntry, int> durs)
        {
            int buffEndMs = _sim.CurrentTimeMs + buffRemainingMs;
            int bestUse = 0;
            int bestLockout = int.MaxValue;
            int bestPos = -1;
            ActionListEntry bestEntry = null;
            for (int p = 0; p < temp.List.Length; p++)
            {
                ActionListEntry action1 = temp.List[p];
                if (!available.Contains(action1))
                {
                    continue;
                }
                //determine whether this will be improved by waiting
                if (WillReduceTrinketOverlap(p, true, temp, action1, _sim.CurrentTimeMs, 
                    _sim.CurrentTimeMs, buffEndMs, lockouts, cds, durs))
                {
                    continue;
                }

                // Example with buff 10000 ms left: trinket A ready now with 15000 duration adds
                // min(10000, 15000) = 10000. B, ready in 3000 with 10000 duration, then starts at
                // 3000 and adds 7000, for 17000 in total.
                int startMs = _sim.CurrentTimeMs + cds[action1];
                int endMs = startMs + Math.Max(durs[action1], 1);
                int unlockMs = _sim.CurrentTimeMs + lockouts[action1];
                int totalUse = 0;
                int totalLockout = 0;
                if (startMs < buffEndMs)
                {
                    totalUse = Math.Min(buffEndMs, endMs) - startMs;
                    if (unlockMs > _sim.CurrentTimeMs)
                    {
                        totalLockout = Math.Min(buffRemainingMs, lockouts[action1]);
                    }
                }
                //counter counts this trinket
                int numUsed = 1;
                // The other trinkets are counted whether or not they are available now. Their
                // start is delayed by the lockout of the trinket being scored, and the last one in
                // order contributes no lockout.
                for (int n = 0; n < temp.List.Length; n++)
                {
                    //skip this trinket
                    if (n == p)
                    {
                        continue;
                    }
                    ActionListEntry action2 = temp.List[n];
                    numUsed++;
                    startMs = Math.Max(_sim.CurrentTimeMs + cds[action2], 
                        _sim.CurrentTimeMs + lockouts[action1]);
                    endMs = startMs + Math.Max(durs[action2], 1);
                    unlockMs = startMs + lockouts[action2];
                    if (startMs < buffEndMs)
                    {
                        totalUse += Math.Min(buffEndMs, endMs) - startMs;
                        if (unlockMs > startMs && numUsed < temp.List.Length)
                        {
                            totalLockout += Math.Min(buffEndMs - startMs, lockouts[action2]);
                        }
                    }
                }
                if (totalUse > bestUse || (totalUse == bestUse && totalLockout < bestLockout))
                {
                    bestUse = totalUse;
                    bestLockout = totalLockout;
                    bestPos = p;
                    bestEntry = action1;
                }
            }
            // With an align condition, the best trinket is used now only if the condition holds,
            // if waiting would cut overlap, or if holding it would not reach an equal score. One
            // spell id skips this check.
            if (bestEntry != null && temp.BuffAlignCondition != -1 && bestEntry.Spell.Json.Id != 142159)
            {
                SpellAction prevTriggerSpell = _sim.TriggerSpellValue;
                _sim.TriggerSpellValue = bestEntry.Spell;
                bool goodBuffAlign = _sim.ExecuteBoolFormula(temp.BuffAlignCondition);
                _sim.TriggerSpellValue = prevTriggerSpell;
                if (goodBuffAlign)
                {
                    return bestEntry;
                }
                //if using the worst buffalign time will improve uptime, still use it
                int worstWaitMs = 2 * Math.Max((int)Math.Ceiling(_sim.Player.GlobalCooldownSec() * 1000), _sim.Player.GcdMinMs);
                if (WillReduceTrinketOverlap(bestPos, true, temp, bestEntry,
                    _sim.CurrentTimeMs + worstWaitMs, _sim.CurrentTimeMs + worstWaitMs,
                    buffEndMs, lockouts, cds, durs))
                {
                    return bestEntry;
                }
                //check to determine whether using here instead of on cd later would hit a good buffalign time
                int startMs = _sim.CurrentTimeMs + Math.Max(worstWaitMs, cds[bestEntry]);
                int endMs = startMs + Math.Max(durs[bestEntry], 1);
                int totalUse = 0;
                if (startMs < buffEndMs)
                {
                    totalUse = Math.Min(buffEndMs, endMs) - startMs;
                }
                for (int n = 0; n < temp.List.Length; n++)
                {
                    //skip this trinket
                    if (n == bestPos)
                    {
                        continue;
                    }
                    ActionListEntry action2 = temp.List[n];
                    startMs = Math.Max(_sim.CurrentTimeMs + cds[action2],
                        _sim.CurrentTimeMs + worstWaitMs + lockouts[bestEntry]);
                    endMs = startMs + Math.Max(durs[action2], 1);
                    if (startMs < buffEndMs)
                    {
                        totalUse += Math.Min(buffEndMs, endMs) - startMs;
                    }
                }
                // An equal or better score later means the trinket is held for the align
                // condition.
                if (totalUse >= bestUse)
                {
                    //prioritize saving trinkets for the buffalign
                    return null;
                }
            }

            return bestEntry;
        }

        //checks whether the lockout of this trinket would reduce the total uptime of higher priority trinkets
        private bool WillReduceTrinketUptime(int pos, ActionListEntry temp, ActionListEntry action,
            Dictionary<ActionListEntry, int> lockouts,
            Dictionary<ActionListEntry, int> cds,
            Dictionary<ActionListEntry, int> fullCds,
            Dictionary<ActionListEntry, int> durs)
        {
            //if no extra lockout, no point to check
            if (lockouts[action] <= 0 || pos == 0) return false;
            // Compares, for each higher-priority trinket, the fight uptime from its own cooldown
            // with the uptime after this trinket's lockout. With 300000 ms left, a 120000 cooldown
            // and 20000 duration, before = 60000; a 70000 lockout leaves 230000, so after = 20000
            // + 20000 = 40000, and this returns true.
            for (int i = 0; i < temp.List.Length; i++)
            {
                if (i >= pos)
                {
                    break;
                }
                ActionListEntry other = temp.List[i];
                int d = durs[other];
                if (d == 0) d = 1;
                int beforeMs = _sim.DurationMs - (_sim.CurrentTimeMs + cds[other]);
                int beforeUsedMs = (beforeMs / fullCds[other]) * d +
                    Math.Min(d, beforeMs % fullCds[other]);
                int afterMs = _sim.DurationMs - (_sim.CurrentTimeMs + Math.Max(lockouts[action], cds[other]));
                int afterUsedMs = (afterMs / fullCds[other]) * d +
                    Math.Min(d, afterMs % fullCds[other]);
                if (afterUsedMs < beforeUsedMs)
                {
                    return true;
                }
            }
            return false;
        }

        //checks whether the lockout of this trinket would reduce the overlap of other trinkets with the next buff
        private bool WillReduceTrinketOverlap(int pos, bool onlyBetter, 
            ActionListEntry temp, ActionListEntry action,
            int useMs, int nextBuffMs, int nextBuffEndMs,
            Dictionary<ActionListEntry, int> lockouts,
            Dictionary<ActionListEntry, int> cds,
            Dictionary<ActionListEntry, int> durs)
        {
            // For other trinkets (only higher-priority ones when onlyBetter), compares their
            // overlap with the window from nextBuffMs to nextBuffEndMs when used normally and when
            // pushed past this trinket's lockout. Window 5000 to 25000 with another trinket at
            // 4000 for 20000 overlaps 19000; a 10000 lockout shifts it to 10000, leaving 15000, so
            // this is true.
            if (lockouts[action] <= 0 || pos == 0 && onlyBetter) return false;
            for (int i = 0; i < temp.List.Length; i++)
            {
                if (i == pos)
                {
                    continue;
                }
                if (onlyBetter && i > pos)
                {
                    break;
                }
                ActionListEntry other = temp.List[i];
                int cdMs = Math.Max(useMs, _sim.CurrentTimeMs + cds[other]);
                int effEndMs = cdMs + durs[other];
                if (effEndMs > nextBuffMs && cdMs < nextBuffEndMs)
                {
                    //currently uses before the lockout
                    int totalUsedMs = Math.Min(nextBuffEndMs, effEndMs) - Math.Max(nextBuffMs, cdMs);
                    cdMs = Math.Max(_sim.CurrentTimeMs + lockouts[action], cdMs);
                    effEndMs = cdMs + durs[other];
                    if (Math.Min(nextBuffEndMs, effEndMs) - Math.Max(nextBuffMs, cdMs) < totalUsedMs)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //enforce all to use same priority for AllySearchOrders that don't require a target index
        private bool ForEachAlly(ActionListEntry temp, Func<AllyTask, bool> action)
        {
            // Maps the entry's search order onto the simulator's ally iterators; the orders
            // without a type list all pass AllyTypes.None.
            switch (temp.AllySearchOrder)
            {
                case AllySearchOrders.MostInjured:
                    return _sim.AllyForEachInjured(temp.AllyTargets, AllyTypes.None, action);
                case AllySearchOrders.Closest:
                    return _sim.AllyForEachClosest(temp.AllyTargets, AllyTypes.None, action);
                case AllySearchOrders.Random:
                    return _sim.AllyForEachRandom(temp.AllyTargets, temp.AllyTargetListRandom, false, action);
                case AllySearchOrders.TypeThenInjured:
                    return _sim.AllyForEachTypeThenInjured(temp.AllyTargetList, action);
                case AllySearchOrders.TypeThenClosest:
                    return _sim.AllyForEachTypeThenClosest(temp.AllyTargetList, action);
                case AllySearchOrders.TypeThenRandom:
                    return _sim.AllyForEachRandom(temp.AllyTargets, temp.AllyTargetList, true, action);
                // Unknown search orders throw rather than silently picking no ally.
                default:
                    throw new NotImplementedException(string.Format("Ally search order {0} not yet implemented.", 
                        temp.AllySearchOrder));
            }
        }

        /// <summary>
        /// StartAllyScan checks the parts that do not depend on the ally once. The iteration
        /// callback passes the negation of TryOnAlly and the negation of ForEachAlly's result is
        /// returned. The previous ally is restored afterwards.
        /// </summary>
        private bool TryOnAllies(ActionListEntry temp, bool offGcd)
        {
            AllyTask prevTask = _sim.CurrentAllyTask;
            if (!temp.StartAllyScan(offGcd))
            {
                return false;
            }
            bool failed = ForEachAlly(temp, ally => !TryOnAlly(temp, ally, prevTask, offGcd));
            temp.StopAllyScan();
            _sim.SetAlly(prevTask);
            return !failed;
        }

        /// <summary>
        /// Skips the current ally when SkipCurrentTarget is set, dead allies, and allies failing
        /// the injured filter. Otherwise it makes the ally current and, when the spell and
        /// condition pass, binds it to the entry.
        /// </summary>
        private bool TryOnAlly(ActionListEntry temp, AllyTask task, AllyTask prevTask, bool offGcd)
        {
            if (temp.SkipCurrentTarget && task == prevTask ||
                task.IsDead || (temp.AllyInjuredFilter == AllyInjuredFilters.Injured &&
                !_sim.InjuredAllies[task.Id]) ||
                (temp.AllyInjuredFilter == AllyInjuredFilters.Uninjured && _sim.InjuredAllies[task.Id]))
            {
                return false;
            }

            _sim.SetAlly(task);
            if (temp.CanExecuteSpell(offGcd) && temp.TryCondition())
            {
                temp.Ally = task;
                temp.IsAllyCast = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the present, in-range NPC with the fewest seconds to death (the first one wins
        /// ties), tests the entry against it, and restores the target.
        /// </summary>
        private bool TryOnMostDeadTarget(ActionListEntry temp, bool offGcd)
        {
            NpcTask prevTask = _sim.CurrentNpcTask;

            NpcTask t = null;
            double currentDeath = 0;
            for (NpcTask e = _sim.FirstNpc; e != null; e = e.NextNpc)
            {
                if (e.IsPresent && e.DistanceYd <= _sim.AttackRangeYd)
                {
                    double d = e.SecRemainingUntilDeath();
                    if (t == null || d < currentDeath)
                    {
                        t = e;
                        currentDeath = d;
                    }
                }
            }

            bool found = false;
            if (t != null)
            {
                _sim.SetTarget(t);
                if (temp.CanExecuteSpell(offGcd) && temp.TryCondition())
                {
                    temp.Target = t;
                    found = true;
                }
                _sim.SetTarget(prevTask);
            }

            return found;
        }

        /// <summary>
        /// Tries every other in-range target in priority order, excluding the current one and each
        /// one that failed, until the entry passes on one. Without a current target the entry is
        /// skipped.
        /// </summary>
        private bool TryOnSecondaryTargets(ActionListEntry temp, bool offGcd)
        {
            if (_sim.CurrentNpcTask == null)
            {
                //this function is not possible to evaluate, return false so another spell is chosen
                return false;
            }

            NpcTask prevTask = _sim.CurrentNpcTask;
            bool found = false;
            HashSet<NpcTask> exclusions = new HashSet<NpcTask> { prevTask };
            while (true)
            {
                NpcTask t = ChooseTarget(_sim, _targetPriority, true, exclusions, true);
                if (t != null)
                {
                    _sim.SetTarget(t);
                    if (temp.CanExecuteSpell(offGcd) && temp.TryCondition())
                    {
                        temp.Target = t;
                        found = true;
                        break;
                    }
                    exclusions.Add(t);
                }
                else
                {
                    break;
                }
            }
            _sim.SetTarget(prevTask);

            return found;
        }

        /// <summary>
        /// Releases the delays the current source's repeaters got when a cast or channel started.
        /// </summary>
        public void CancelSpellChannelOrCast()
        {
            var repeaters = _sim.CurrentSourceTask == null ? _sim.Repeaters : _sim.CurrentSourceTask.Repeaters;
            foreach (RepeatTask repeat in repeaters)
            {
                repeat.CancelDelay();
            }
        }

        /// <summary>
        /// Delays the current source's repeaters until the cast or channel ends. During a cast,
        /// repeaters allowed while casting keep running.
        /// </summary>
        public void StartSpellChannelOrCast(int timeMs, bool isCast)
        {
            var repeaters = _sim.CurrentSourceTask == null ? _sim.Repeaters : _sim.CurrentSourceTask.Repeaters;
            foreach (RepeatTask repeat in repeaters)
            {
                if (!isCast || !repeat.CanUseWhileCasting)
                {
                    repeat.Delay(_sim.CurrentTimeMs + timeMs);
                }
            }
        }

        /// <summary>
        /// For self-chaining off-GCD spells, schedules an empty event just before the cooldown
        /// ends, minus the spell queue window plus lag. A cooldown of 800 with 400 queue and 50 lag
        /// gives now + 450. Times at or before now are skipped.
        /// </summary>
        private void ScheduleChainableOffGcdEvent(SpellAction spell)
        {
            if (spell == null || !spell.IsOffGcdAvailable || !spell.Json.ChainsWithSelf)
            {
                return;
            }
            ChainOffGcdTask task = null;
            if (!_chainOffGcdTasks.TryGetValue(spell.Name, out task))
            {
                task = _chainOffGcdTasks[spell.Name] = new ChainOffGcdTask(_sim);
            }
            int wait = spell.CooldownRemainingMs();
            if (wait > 0)
            {
                int completeMs = _sim.CurrentTimeMs + wait - _sim.SpellQueueMs + GetLagMs();
                //might evaluate true if cd lost early
                if (completeMs > _sim.CurrentTimeMs)
                {
                    _sim.ScheduleTask(task, completeMs);
                }
            }
        }

        /// <summary>
        /// Returns the first in-range NPC that lacks the DoT and passes the condition, while fewer
        /// targets have it than the goal. Failing that, it returns the first dotted NPC that
        /// passes, so the DoT is refreshed. The target of an ongoing cast of this spell is skipped.
        /// </summary>
        private NpcTask GetMultiDotTarget(ActionListEntry temp)
        {
            NpcTask prevCastingTarget = null;
            if (_sim.IsCasting(temp.Spell.Json.Name))
            {
                prevCastingTarget = _castTask.Target;
            }

            NpcTask prevTask = _sim.CurrentNpcTask;
            NpcTask target = null;

            // The goal formula is evaluated each time, so it can follow the fight; e.g. 2 dotted
            // against a goal of 3 looks for a fresh target first.
            int count = Convert.ToInt32(_sim.DotCount(temp.DotName));
            int goal = Convert.ToInt32(_sim.ExecuteDoubleFormula(temp.MultiDotCountFunc));
            NpcTask t = _sim.FirstNpc;
            if (count < goal)
            {
                while (t != null)
                {
                    if (t == prevCastingTarget)
                    {
                        t = t.NextNpc;//channels dont count towards multidot application
                        continue;
                    }
                    if (t.IsPresent && t.DistanceYd <= _sim.AttackRangeYd && !t.HasDot(temp.DotName))
                    {
                        if (temp.HasCondition)
                        {
                            _sim.SetTarget(t);
                            if (temp.TryCondition())
                            {
                                target = t;
                            }
                            _sim.SetTarget(prevTask);
                        }
                        else
                        {
                            target = t;
                        }
                        if (target != null)
                        {
                            break;
                        }
                    }
                    t = t.NextNpc;
                }
            }
            if (target == null)
            {
                //next-best time to apply dot is to refresh on anything that has it
                t = _sim.FirstNpc;
                while (t != null)
                {
                    if (t == prevCastingTarget)
                    {
                        t = t.NextNpc;//channels dont count towards multidot application
                        continue;
                    }
                    if (t.IsPresent && t.DistanceYd <= _sim.AttackRangeYd && t.HasDot(temp.DotName))
                    {
                        if (temp.HasCondition)
                        {
                            _sim.SetTarget(t);
                            if (temp.TryCondition())
                            {
                                target = t;
                            }
                            _sim.SetTarget(prevTask);
                        }
                        else
                        {
                            target = t;
                        }
                        if (target != null)
                        {
                            break;
                        }
                    }
                    t = t.NextNpc;
                }
            }
            return target;
        }

        /// <summary>
        /// Maps every leaf entry id to its label for reports; list nodes and the root are left out,
        /// as in InitializeReport.
        /// </summary>
        public Dictionary<int, string> GetActionLabels()
        {
            var ret = new Dictionary<int, string>();
            GetActionLabels(_root, ret);
            return ret;
        }

        private void GetActionLabels(ActionListEntry parent, Dictionary<int, string> ret)
        {
            if (parent.AllEntries != null)
            {
                foreach (ActionListEntry entry in parent.AllEntries)
                {
                    GetActionLabels(entry, ret);
                }
            }
            else
            {
                ret[parent.Id] = parent.Label;
            }
        }

        /// <summary>
        /// Maps target rule ids to labels; empty for lists without target rules.
        /// </summary>
        public Dictionary<int, string> GetTargetPriorityLabels()
        {
            var ret = new Dictionary<int, string>();
            if (_targetPriority != null)
            {
                foreach (TargetPriorityEntry entry in _targetPriority)
                {
                    ret[entry.Id] = entry.Label;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 when the maximum is 0; otherwise a value from min to max inclusive, since
        /// Rng.Next excludes its upper bound.
        /// </summary>
        private int GetLagMs()
        {
            if (_lagMaxMs != 0)
            {
                return _sim.Rng.Next(_lagMinMs, _lagMaxMs + 1);
            }
            return 0;
        }

        /// <summary>
        /// Reaction plus lag as one draw over the summed ranges: 100 to 300 ms reaction and 20 to
        /// 80 ms lag draw from 120 to 380 ms.
        /// </summary>
        private int GetReactionPlusLagMs()
        {
            return _sim.Rng.Next(_humanDelayMinMs + _lagMinMs, _humanDelayMaxMs + _lagMaxMs + 1);
        }

        private int GetReactionTimeMs()
        {
            return _sim.Rng.Next(_humanDelayMinMs, _humanDelayMaxMs + 1);
        }

        private int GetKeyPressDelayMs()
        {
            if (_keyPressDelayMaxMs != 0)
            {
                return _sim.Rng.Next(_keyPressDelayMinMs, _keyPressDelayMaxMs + 1);
            }
            return 0;
        }

        private int GetAnticipateMs()
        {
            if (_anticipateMaxMs != 0)
            {
                return _sim.Rng.Next(_anticipateMinMs, _anticipateMaxMs + 1);
            }
            return 0;
        }

        /// <summary>
        /// Logs a cast start from the current source, or from the player, to the current ally or
        /// NPC (0 when none), and tags the entry id.
        /// </summary>
        private void LogCastStart(SpellAction spell, bool isAllyCast, int actionId)
        {
            var log = new SpellCastStartEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = _sim.CurrentSourceTask?.Identifier.Id ?? _sim.Player.Id,
                TargetId = isAllyCast ? (_sim.CurrentAllyTask?.Id ?? 0) : (_sim.CurrentNpcTask?.Id ?? 0),
                SpellId = spell.Identifier.Id,
                Type = SpellTypes.Spell
            };
            _sim.Log.Add(log);
            if (actionId != 0)
            {
                _sim.LogInfo[_sim.Log.Count - 1] = actionId.ToString();
            }
        }

        /// <summary>
        /// Passive spells are not logged before the fight starts; other successes are logged like
        /// cast starts, optionally tagged with an entry id.
        /// </summary>
        public static void LogCastSuccess(WowSimulator sim, SpellAction spell, bool isAllyCast, int actionId)
        {
            if (spell.IsPassive && sim.CurrentTimeMs < 0)
            {
                return;
            }
            var log = new SpellCastSuccessEvent
            {
                TimeOffsetMs = sim.CurrentTimeMs,
                SourceId = sim.CurrentSourceTask?.Identifier.Id ?? sim.Player.Id,
                TargetId = isAllyCast ? (sim.CurrentAllyTask?.Id ?? 0) : (sim.CurrentNpcTask?.Id ?? 0),
                SpellId = spell.Identifier.Id,
                Type = SpellTypes.Spell
            };
            sim.Log.Add(log);
            if (actionId != 0)
            {
                sim.LogInfo[sim.Log.Count - 1] = actionId.ToString();
            }
        }

        /// <summary>
        /// Logs movement with a "+Move__" message in the log info.
        /// </summary>
        private void LogMovementEvent(SpellAction spell, string msg)
        {
            var log = new SpellEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = _sim.Player.Id,
                SpellId = spell.Identifier.Id,
                Type = SpellTypes.Spell
            };
            _sim.Log.Add(log);
            _sim.LogInfo[_sim.Log.Count - 1] = "+Move__" + msg;
        }
        
        /// <summary>
        /// Empty task used only to place a wake-up event on the timeline.
        /// </summary>
        private class ChainOffGcdTask : WowSimulatorTask
        {
            public ChainOffGcdTask(WowSimulator sim)
               : base(sim)
            {
            }

            public override void OnExecute()
            {
                //do nothing
            }

            public override void Reset()
            {
                //do nothing
            }
        }

        /// <summary>
        /// Performs an off-GCD action chosen by OffGcdCheckTask after the reaction delay, using the
        /// source, target and ally captured at choice time, then asks the check task to look again
        /// if requested.
        /// </summary>
        private class OffGcdExecuteTask : WowSimulatorTask
        {
            private ActionListTask _listTask;

            public ActionListEntry PendingAction;
            public PetInstanceTask Source;
            public NpcTask Target;
            public AllyTask AllyTarget;

            public OffGcdExecuteTask(WowSimulator sim, ActionListTask listTask)
                : base(sim)
            {
                _listTask = listTask;
                IsInsignificant = true;
            }

            public override void Reset()
            {
                PendingAction = null;
                Source = null;
                Target = null;
                AllyTarget = null;
            }

            public override void OnExecute()
            {
                PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
                NpcTask prevTargetTask = _sim.CurrentNpcTask;
                AllyTask prevAllyTask = _sim.CurrentAllyTask;

                _sim.SetSource(Source, false);
                if (Target != null)
                {
                    _sim.SetTarget(Target);
                }
                if (AllyTarget != null)
                {
                    _sim.SetAlly(AllyTarget);
                }

                // The action is checked again, because state may have changed during the delay.
                if (PendingAction.CanExecuteSpell(false))
                {
                    bool isAllyCast = PendingAction?.IsAllyCast == true ||
                        PendingAction?.Spell?.IsAllyCast == true;

                    if (_sim.IsLoggingEnabled)
                    {
                        ActionListTask.LogCastSuccess(_sim, PendingAction.Spell, isAllyCast, PendingAction.Id);
                    }
                    PendingAction.Spell.Execute();
                    _sim.ThirdLastSpellName = _sim.LastLastSpellName;
                    _sim.LastLastSpellName = _sim.LastSpellName;
                    _sim.LastSpellName = PendingAction.Spell.Json.Name;
                    // Off-GCD actions update spell history, and a self-chaining spell queues its
                    // next chained event.
                    _listTask.ScheduleChainableOffGcdEvent(PendingAction.Spell);
                }

                _sim.SetSource(prevSourceTask, false);
                _sim.SetTarget(prevTargetTask);
                _sim.SetAlly(prevAllyTask);

                if (_listTask._rescheduleOffGcdCheck)
                {
                    _listTask._rescheduleOffGcdCheck = false;
                    _sim.CancelTask(_listTask._offGcdTask);
                    _sim.ScheduleTask(_listTask._offGcdTask, _sim.CurrentTimeMs);
                }

                // Clearing the fields afterwards leaves the task empty until the next hand-off.
                Reset();
            }
        }

        /// <summary>
        /// Looks for an off-GCD action that fits before the next GCD or list run, and hands it to
        /// the execute task to be performed after a reaction delay.
        /// </summary>
        private class OffGcdCheckTask : WowSimulatorTask
        {
            private ActionListTask _listTask;
            private OffGcdExecuteTask _executeTask;

            public OffGcdCheckTask(WowSimulator sim, ActionListTask listTask)
               : base(sim)
            {
                _listTask = listTask;
                IsInsignificant = true;
                _executeTask = new OffGcdExecuteTask(sim, listTask);
            }

            /// <summary>
            /// Checks cannot start before a pending execution completes.
            /// </summary>
            public int EarliestCheckMs()
            {
                if (_executeTask.ScheduledTimeMs == NOT_SCHEDULED)
                {
                    return _sim.CurrentTimeMs;
                }
                return _executeTask.ScheduledTimeMs;
            }

            public override void OnExecute()
            {
                PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
                NpcTask prevTargetTask = _sim.CurrentNpcTask;
                _sim.SetSource(_listTask.PetTask, true);

                // An off-GCD action is picked only when the next GCD or list run is later than the
                // reaction-plus-lag time.
                int effectiveDelayedTimeMs = _sim.CurrentTimeMs + _listTask.GetReactionPlusLagMs();
                int gcdEndTimeMs = _listTask.ScheduledTimeMs;
                if (gcdEndTimeMs == NOT_SCHEDULED)
                {
                    gcdEndTimeMs = _sim.Gcd.ScheduledTimeMs;
                }
                if (gcdEndTimeMs != NOT_SCHEDULED && gcdEndTimeMs > effectiveDelayedTimeMs)
                {
                    ActionListEntry action = _listTask.ChooseAction(null, true);
                    if (action == null)
                    {
                        // With nothing usable the check runs again after the next event.
                        _sim.ScheduleAfterNext(this, 0);
                    }
                    else
                    {
                        _executeTask.PendingAction = action;
                        _executeTask.Source = _sim.CurrentSourceTask;
                        _executeTask.Target = _sim.CurrentNpcTask;
                        if (action.IsAllyCast)
                        {
                            _executeTask.AllyTarget = action.Ally;
                        }
                        // The flag makes the execute task restart this check once its action has
                        // run.
                        _listTask._rescheduleOffGcdCheck = true;
                        _sim.ScheduleTask(_executeTask, effectiveDelayedTimeMs);
                    }
                }

                _sim.SetSource(prevSourceTask, false);
                _sim.SetTarget(prevTargetTask);
            }

            public override void Reset()
            {
                _executeTask.Reset();
            }
        }

        /// <summary>
        /// Watches a running cast and breaks it off when its interrupt condition holds, or when a
        /// higher-priority action becomes usable. It can wait for the next DoT or HoT tick before
        /// breaking off.
        /// </summary>
        private class InterruptCheckTask : WowSimulatorTask
        {
            private ActionListTask _listTask;
            private bool _pending;
            private ActionListEntry _pendingAction;

            public ActionListEntry Action;
            public bool IsAllyCast;
            
            public InterruptCheckTask(WowSimulator sim, ActionListTask listTask)
                : base(sim)
            {
                _listTask = listTask;
                IsInsignificant = true;
            }

            public override void OnExecute()
            {
                PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
                NpcTask prevTargetTask = _sim.CurrentNpcTask;
                _sim.SetSource(_listTask.PetTask, true);

                // A pending interrupt was scheduled earlier and now runs.
                if (_pending)
                {
                    Interrupt(_pendingAction);
                }
                else
                {
                    ActionListEntry actionToUse = null;
                    bool interrupt = false;
                    if (_sim.CurrentNpcTask == null)
                    {
                        interrupt = true;
                    }
                    else if (Action.InterruptFunc != -1)
                    {
                        // With a formula, the cast breaks when it is true. In Immediate mode the
                        // replacement action is chosen now.
                        interrupt = _sim.ExecuteBoolFormula(Action.InterruptFunc);
                        if (interrupt && Action.InterruptMode == CastInterruptModes.Immediate)
                        {
                            actionToUse = _listTask.ChooseAction(null, false);
                        }
                    }
                    else
                    {
                        // Without a formula, the cast breaks when a higher-ranked entry than the
                        // running one is chosen.
                        actionToUse = _listTask.ChooseAction(Action, false);
                        interrupt = actionToUse != Action;
                    }

                    if (interrupt)
                    {
                        _pending = true;
                        _pendingAction = actionToUse;
                        int delayMs = _sim.CurrentTimeMs;
                        // Immediate breaks at the current time. AfterNextTick waits for the next
                        // tick of this spell's HoT on the ally or DoT on the target, when there is
                        // one.
                        switch (Action.InterruptMode)
                        {
                            case CastInterruptModes.Immediate:
                                break;
                            case CastInterruptModes.AfterNextTick:
                                if (IsAllyCast)
                                {
                                    if (_sim.CurrentAllyTask != null)
                                    {
                                        HotEffect hot = _sim.CurrentAllyTask.GetHots()
                                            .FirstOrDefault(h => Action.Spell.Effects.Any(x => x.Name == h.Name));
                                        if (hot != null)
                                        {
                                            delayMs = hot.MasterNextTickMs();
                                        }
                                    }
                                }
                                else
                                {
                                    if (_sim.CurrentNpcTask != null)
                                    {
                                        DotEffect dot = _sim.CurrentNpcTask.GetDots()
                                            .FirstOrDefault(d => Action.Spell.Effects.Any(x => x.Name == d.Name));
                                        if (dot != null)
                                        {
                                            delayMs = dot.MasterNextTickMs();
                                        }
                                    }
                                }
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                        _sim.ScheduleTask(this, delayMs);
                    }
                    else
                    {
                        //execute again later in case condition becomes true later
                        _sim.ScheduleAfterNext(this, 0);
                    }
                }

                _sim.SetSource(prevSourceTask, false);
                _sim.SetTarget(prevTargetTask);
            }

            /// <summary>
            /// Cancels the cast, channel and main global cooldown, clears list state, queues the
            /// replacement action and runs the list at once in reacting mode.
            /// </summary>
            private void Interrupt(ActionListEntry action)
            {
                _pending = false;
                _pendingAction = null;

                Action.Spell.Cancel();
                if (!_listTask._castTask.Cancel())
                {
                    _listTask.CancelSpellChannelOrCast();
                }
                _listTask._channelTask.Cancel();
                if (_listTask.PetTask == null && _listTask._isMain)
                {
                    _sim.CancelTask(_sim.Gcd);
                }
                _listTask.ClearState(false, false);
                if (action != null)
                {
                    _listTask._nextAction = action;
                }
                _listTask._reacting = true;

                //cancel running action list and schedule a new action list immediately instead
                _sim.CancelTask(_listTask);
                _listTask.Execute();

                if (_sim.IsLoggingEnabled)
                {
                    LogCancelEvent(Action.Spell);
                }
            }

            public override void Reset()
            {
                Action = null;
                IsAllyCast = false;
                _pending = false;
                _pendingAction = null;
            }

            private void LogCancelEvent(SpellAction spell)
            {
                var log = new SpellEvent
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _sim.CurrentSourceTask?.Identifier.Id ?? _sim.Player.Id,
                    SpellId = spell.Identifier.Id,
                    Type = SpellTypes.Spell
                };
                _sim.Log.Add(log);
                _sim.LogInfo[_sim.Log.Count - 1] = "-Cast__" + spell.Identifier.Name + " cancelled";
            }
        }

        /// <summary>
        /// Ends a channel: clears channelling state for the source and runs channel-end procs with
        /// the source and target of the channel.
        /// </summary>
        private class ChannelTask : WowSimulatorTask
        {
            private ActionListTask _listTask;

            public SpellAction Spell;
            public PetInstanceTask Source;
            public NpcTask Target;
            public AllyTask Ally;
            public bool IsAllyCast;

            public ChannelTask(WowSimulator sim, ActionListTask listTask)
                : base(sim)
            {
                _listTask = listTask;
            }

            public override void OnExecute()
            {
                PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
                NpcTask prevTargetTask = _sim.CurrentNpcTask;
                AllyTask prevAllyTask = _sim.CurrentAllyTask;
                _sim.SetSource(Source, true);
                if (IsAllyCast)
                {
                    _sim.SetAlly(Ally);
                }
                else
                {
                    _sim.SetTarget(Target);
                }
                ClearChannelingState();

                Spell.TryChannelEndProcs();

                _sim.SetSource(prevSourceTask, false);
                _sim.SetTarget(prevTargetTask);
                _sim.SetAlly(prevAllyTask);
            }

            public override void Reset()
            {
                Spell = null;
                Source = null;
                Target = null;
                Ally = null;
                IsAllyCast = false;
            }

            /// <summary>
            /// Cancelling a scheduled channel executes it at once, so its state is cleared and its
            /// end procs run immediately.
            /// </summary>
            public void Cancel()
            {
                if (ScheduledTimeMs != NOT_SCHEDULED)
                {
                    _sim.CancelTask(this);
                    Execute();
                }
            }

            /// <summary>
            /// Clears the per-source channelling fields and removes the spell from the channelled
            /// target's or ally's set when it is channelled on a target.
            /// </summary>
            private void ClearChannelingState()
            {
                _sim.IsInChannel = false;
                if (Source == null)
                {
                    if (Spell.ChannelOnTarget)
                    {
                        if (_sim.CurrentChannelingTarget != null)
                        {
                            _sim.CurrentChannelingTarget.ChannelingSpells.Remove(Spell);
                        }
                        if (_sim.CurrentChannelingAlly != null)
                        {
                            _sim.CurrentChannelingAlly.ChannelingSpells.Remove(Spell);
                        }
                    }
                    _sim.CurrentChannelingSpellName = null;
                    _sim.CurrentChannelingTarget = null;
                    _sim.CurrentChannelingAlly = null;
                }
                else
                {
                    if (Spell.ChannelOnTarget)
                    {
                        if (Source.CurrentChannelingTarget != null)
                        {
                            Source.CurrentChannelingTarget.ChannelingSpells.Remove(Spell);
                        }
                        if (Source.CurrentChannelingAlly != null)
                        {
                            Source.CurrentChannelingAlly.ChannelingSpells.Remove(Spell);
                        }
                    }
                    Source.CurrentChannelingSpellName = null;
                    Source.CurrentChannelingTarget = null;
                    Source.CurrentChannelingAlly = null;
                }
            }
        }

        /// <summary>
        /// Completes a cast when its time is up: clears casting state, starts channelling state
        /// when a channel follows, and executes the spell. A cast whose target is gone ends early.
        /// </summary>
        private class CastTask : WowSimulatorTask
        {
            private ActionListTask _listTask;

            public SpellAction Spell;
            public PetInstanceTask Source;
            public NpcTask Target;
            public AllyTask Ally;
            public bool IsAllyCast;
            public bool HasChannel;
            public bool NoExecute;
            public bool IsBigHealCooldown;

            public CastTask(WowSimulator sim, ActionListTask listTask)
                : base(sim)
            {
                _listTask = listTask;
            }

            public override void OnExecute()
            {
                // Plain casts end the breakable cast here; casts followed by a channel keep it for
                // the channel.
                if (!HasChannel)
                {
                    _listTask._interruptAction = null;
                }
                // When the cast target is gone, a following channel is dropped, the list is made
                // available at once, and it is rescheduled through the GCD or directly.
                if (_sim.CurrentNpcTask == null && Target != null)
                {
                    //channels can be ended early if its the last npc
                    if (HasChannel)
                    {
                        _sim.CancelTask(_listTask._channelTask);
                        if (_listTask.EarliestAvailableMs >= 0)
                        {
                            _listTask.EarliestAvailableMs = _sim.CurrentTimeMs;
                        }
                        if (_sim.Gcd.List == _listTask && _sim.Gcd.ScheduledTimeMs != NOT_SCHEDULED)
                        {
                            _sim.Gcd.UpdateRotationCheckScheduling();
                        }
                        else
                        {
                            _sim.ScheduleTask(_listTask, _sim.CurrentTimeMs);
                        }
                        if (_listTask.ScheduledTimeMs != NOT_SCHEDULED)
                        {
                            _listTask.ClearState(false, Source != null);
                            _listTask._reacting = Source == null;
                        }
                    }
                    return;
                }

                PetInstanceTask prevSourceTask = _sim.CurrentSourceTask;
                NpcTask prevTargetTask = _sim.CurrentNpcTask;
                AllyTask prevAllyTask = _sim.CurrentAllyTask;
                _sim.SetSource(Source, true);
                if (IsAllyCast)
                {
                    _sim.SetAlly(Ally);
                }
                else
                {
                    _sim.SetTarget(Target);
                }
                // Casting state is cleared before the channel starts, so both are never set at
                // once.
                ClearCastingState();

                if (_sim.IsLoggingEnabled)
                {
                    ActionListTask.LogCastSuccess(_sim, Spell, IsAllyCast, 0);
                }

                if (HasChannel)
                {
                    _sim.IsInChannel = true;
                    if (_sim.CurrentSourceTask == null)
                    {
                        _sim.CurrentChannelingSpellName = Spell.Json.Name;
                        if (IsAllyCast)
                        {
                            _sim.CurrentChannelingAlly = _sim.CurrentAllyTask;
                        }
                        else
                        {
                            _sim.CurrentChannelingTarget = _sim.CurrentNpcTask;
                        }
                    }
                    else
                    {
                        _sim.CurrentSourceTask.CurrentChannelingSpellName = Spell.Json.Name;
                        if (IsAllyCast)
                        {
                            _sim.CurrentSourceTask.CurrentChannelingAlly = _sim.CurrentAllyTask;
                        }
                        else
                        {
                            _sim.CurrentSourceTask.CurrentChannelingTarget = _sim.CurrentNpcTask;
                        }
                    }
                    if (Spell.ChannelOnTarget)
                    {
                        if (IsAllyCast)
                        {
                            if (_sim.CurrentAllyTask != null)
                            {
                                _sim.CurrentAllyTask.ChannelingSpells.Add(Spell);
                            }
                        }
                        else if (_sim.CurrentNpcTask != null)
                        {
                            _sim.CurrentNpcTask.ChannelingSpells.Add(Spell);
                        }
                    }
                }
                // noExecute casts only complete; they do not execute the spell.
                if (!NoExecute)
                {
                    Spell.Execute();
                    if (IsBigHealCooldown && _sim.SecondsUntilHealPhase(SimHealEventTypes.Aoe) == 0)
                    {
                        _sim.UseBigHealCooldown();
                    }
                }

                _sim.SetSource(prevSourceTask, false);
                _sim.SetTarget(prevTargetTask);
                _sim.SetAlly(prevAllyTask);
            }

            public override void Reset()
            {
                Spell = null;
                Source = null;
                Target = null;
                Ally = null;
                IsAllyCast = false;
                HasChannel = false;
                NoExecute = false;
                IsBigHealCooldown = false;
            }

            /// <summary>
            /// Returns true only when a scheduled cast was cancelled; it also releases repeater
            /// delays and drops any following channel.
            /// </summary>
            public bool Cancel()
            {
                if (ScheduledTimeMs != NOT_SCHEDULED)
                {
                    _sim.CancelTask(this);
                    ClearCastingState();
                    _listTask.CancelSpellChannelOrCast();
                    if (HasChannel)
                    {
                        _sim.CancelTask(_listTask._channelTask);
                    }
                    return true;
                }
                return false;
            }

            private void ClearCastingState()
            {
                _sim.IsInCast = false;
                if (Source == null)
                {
                    _sim.CurrentCastingSpellName = null;
                    _sim.CurrentCastingTarget = null;
                    _sim.CurrentCastingAlly = null;
                }
                else
                {
                    Source.CurrentCastingSpellName = null;
                    Source.CurrentCastingTarget = null;
                    Source.CurrentCastingAlly = null;
                }
            }
        }
        
        /// <summary>
        /// One node of the rotation tree: a spell, list, switch, delay, debug or trinket group,
        /// with parsed formula ids (-1 when absent) and per-run targeting state.
        /// </summary>
        private class ActionListEntry
        {
            public int Id;
            public bool Once;
            public bool Repeat;
            public bool SkipCurrentTarget;
            public bool MostDeadTarget;
            public bool IsReTarget;
            public bool IsSwitch;
            public string SwitchName;
            public bool IsDelay;
            public string DotName;
            public bool Interruptable;
            public CastInterruptModes InterruptMode;
            public SpellAction Spell;
            public DebugAction Debug;
            public string PetName;
            public bool IsCooldown;
            public bool SaveForExecute;
            public bool SaveForAoe;
            public bool HasCondition;
            public NpcTask Target;

            public bool TryOnAllies;
            public HashSet<AllyTypes> AllyTargets;
            public List<AllyTypes> AllyTargetList;
            public List<AllyTypes> AllyTargetListRandom;
            public AllySearchOrders AllySearchOrder;
            public AllyInjuredFilters AllyInjuredFilter;
            public bool IsAllyCast;
            public AllyTask Ally;

            public string Label;

            public bool IsUseTrinket;
            public SpellAction BuffSpell;

            /// <summary>
            /// AllEntries never changes after building. RunEntries loses Once and Repeat entries
            /// during the fight, and List is the array snapshot of it walked by ChooseAction.
            /// </summary>
            public List<ActionListEntry> AllEntries;

            public List<ActionListEntry> RunEntries;
            public ActionListEntry[] List;
            
            private WowSimulator _sim;

            public ActionListEntry Parent;
            public string ListName;
            public bool IsBloodlust;
            public bool IsBigHealCooldown;

            public int ConditionFunc = -1;
            public int SwitchOnFunc = -1;
            public int SwitchOnPowerFunc = -1;
            public int SwitchOffFunc = -1;
            public int SwitchOffPowerFunc = -1;
            public int DelayMsFunc = -1;
            public int MultiDotCountFunc = -1;
            public int InterruptFunc = -1;
            public int DurationMsFunc = -1;
            public int EstimatedCooldownMsFunc = -1;
            public int AoeCountFunc = -1;
            public int AoeRadiusFunc = -1;
            /// <summary>
            /// Lower numbers rank first among trinkets named in TrinketPriority; unlisted ones keep
            /// int.MaxValue.
            /// </summary>
            public int TrinketPriority = int.MaxValue;
            public int BuffAlignCondition = -1;
            public int BuffPowerFunc = -1;

            /// <summary>
            /// The ally-dependence check is computed once on the first Reset and cached.
            /// </summary>
            private bool _cacheInit;
            private bool _isConditionAllyDependent;
            private bool _scanningAllies;

            public ActionListEntry() { }

            public ActionListEntry(WowSimulator sim)
            {
                _sim = sim;
            }

            /// <summary>
            /// Deep-copies the subtree for another simulator and re-resolves spells and debugs by
            /// name. Run lists are left for Reset; the ally lists are still shared with the source.
            /// </summary>
            public ActionListEntry Clone(WowSimulator sim)
            {
                ActionListEntry entry = (ActionListEntry)MemberwiseClone();
                entry._sim = sim;
                if (Spell != null)
                {
                    entry.Spell = sim.SpellActions[Spell.Json.Name];
                }
                if (Debug != null)
                {
                    entry.Debug = sim.DebugActions[Debug.Id];
                }
                entry.RunEntries = null;
                entry.List = null;
                if (AllEntries != null)
                {
                    entry.AllEntries = AllEntries.Select(x => x.Clone(sim)).ToList();
                }
                return entry;
            }

            /// <summary>
            /// Clears targeting, rebuilds run lists from AllEntries, recurses, and on the first
            /// call records whether any of the entry's formulas depend on the current ally.
            /// </summary>
            public void Reset()
            {
                Target = null;
                Ally = null;
                IsAllyCast = false;
                if (AllEntries != null)
                {
                    RunEntries = AllEntries.ToList();
                    List = RunEntries.ToArray();
                    foreach (ActionListEntry entry in AllEntries)
                    {
                        entry.Reset();
                    }
                }
                if (!_cacheInit)
                {
                    _isConditionAllyDependent = false;
                    if (_sim.AllyDependentFuncs.Contains(ConditionFunc) ||
                        _sim.AllyDependentFuncs.Contains(DurationMsFunc) ||
                        _sim.AllyDependentFuncs.Contains(EstimatedCooldownMsFunc) ||
                        _sim.AllyDependentFuncs.Contains(Spell?.CooldownMsFunc ?? -1) ||
                        _sim.AllyDependentFuncs.Contains(AoeCountFunc) ||
                        _sim.AllyDependentFuncs.Contains(AoeRadiusFunc))
                    {
                        _isConditionAllyDependent = true;
                    }
                    _cacheInit = true;
                }
                _scanningAllies = false;
            }

            /// <summary>
            /// Runs the ally-independent checks once before scanning allies. While the scan runs,
            /// CanExecuteSpell and TryCondition skip those checks.
            /// </summary>
            public bool StartAllyScan(bool offGcd)
            {
                if (Spell != null && !Spell.IsCanExecuteAllyDependent && !CanExecuteSpell(offGcd))
                {
                    return false;
                }
                if (ConditionFunc != -1 || IsCooldown)
                {
                    if (!_isConditionAllyDependent && !TryCondition())
                    {
                        return false;
                    }
                }

                //CanExecuteSpell and TryCondition evaluate true
                _scanningAllies = true;
                return true;
            }

            public void StopAllyScan()
            {
                _scanningAllies = false;
            }

            /// <summary>
            /// List nodes pass only in normal choices. Off-GCD choices need an off-GCD spell, and
            /// during a cast or channel one usable then. Pet-named spells need exactly one live pet
            /// that is not already casting the spell.
            /// </summary>
            public bool CanExecuteSpell(bool offGcd)
            {
                if (Spell == null)//action list entry
                {
                    return !offGcd;
                }

                if (offGcd)
                {
                    if (!Spell.IsOffGcdAvailable)
                    {
                        return false;
                    }

                    if (_sim.IsInCast || _sim.IsInChannel)
                    {
                        if (!Spell.IsDuringCastAvailable)
                        {
                            return false;
                        }
                    }
                }

                if (_scanningAllies && !Spell.IsCanExecuteAllyDependent)
                {
                    return true;
                }

                if (PetName == null)
                {
                    return Spell.CanExecute(null);
                }

                HashSet<PetInstanceTask> tasks;
                if (!_sim.PetsByName.TryGetValue(PetName, out tasks) || tasks.Count == 0)
                {
                    return false;
                }
                if (tasks.Count > 1)
                {
                    throw new ChillNotImplementedException("A master can't tell a pet to do an action when more than " +
                        "one instance of that pet is active: " + PetName);
                }

                var pet = tasks.First();
                if (pet.CurrentCastingSpellName == Spell.Json.Name)
                {
                    return false;
                }
                return Spell.CanExecute(pet);
            }

            //empty actions will evaluate true
            public bool TryCondition()
            {
                // Entries without a condition or cooldown logic always pass.
                if (ConditionFunc == -1 && !IsCooldown)
                {
                    return true;
                }

                if (_scanningAllies && !_isConditionAllyDependent)
                {
                    return true;
                }

                bool? result = null;
                // A big heal cooldown fails unless an aoe heal phase is happening now and the
                // cooldown has not been used.
                if (IsBigHealCooldown)
                {
                    if (_sim.SecondsUntilHealPhase(SimHealEventTypes.Aoe) > 0 || _sim.BigHealCooldownUsed())
                    {
                        result = false;
                    }
                }

                if (IsCooldown && result == null)
                {
                    result = TryCooldown();
                }

                // When no rule decided, the condition formula decides; cooldowns with no formula
                // pass.
                if (result == null)
                {
                    result = ConditionFunc == -1 || _sim.ExecuteBoolFormula(ConditionFunc);
                }

                return result.Value;
            }

            /// <summary>
            /// Decides cooldown use from fight timing. Duration 20000 (+5000 padding) against a
            /// 180000 cooldown: use when 25000 ms or less remain. Hold when targets last under
            /// 18000 ms, when aoe comes within the cooldown, or when saving for execute and it
            /// would not come back in time. null defers to the condition.
            /// </summary>
            private bool? TryCooldown()
            {
                int durMs = 0;
                if (DurationMsFunc != -1)
                {
                    durMs = _sim.ExecuteIntFormula(DurationMsFunc) + 5000;
                }
                int cdMs = 0;
                if (EstimatedCooldownMsFunc != -1)
                {
                    cdMs = _sim.ExecuteIntFormula(EstimatedCooldownMsFunc);
                }
                else
                {
                    cdMs = _sim.ExecuteIntFormula(Spell.CooldownMsFunc);
                }

                if (durMs < cdMs)
                {
                    int leftMs = _sim.DurationMs - _sim.CurrentTimeMs;
                    if (leftMs <= durMs)
                    {
                        return true;
                    }
                    if (Convert.ToInt32((_sim.SecondsUntilNoTarget() * 1000)) <
                        (durMs - 5000) * 0.9)
                    {
                        return false;
                    }
                    // 6000000 acts as "no aoe expected"; only values below it, above 0 and within
                    // the cooldown hold the cooldown.
                    int excludeLaterWaveMs = 6000000;
                    if (SaveForAoe)
                    {
                        int aoeCapacity = _sim.ExecuteIntFormula(AoeCountFunc);
                        double aoeRadiusYd = _sim.ExecuteDoubleFormula(AoeRadiusFunc);
                        if (aoeCapacity > 0 && aoeRadiusYd > 0)
                        {
                            excludeLaterWaveMs = Convert.ToInt32(_sim.SecondsUntilAoe(
                                aoeCapacity, aoeRadiusYd) * 1000);
                            if (excludeLaterWaveMs < 6000000 && excludeLaterWaveMs > 0 &&
                                excludeLaterWaveMs <= cdMs)
                            {
                                return false;
                            }
                        }
                    }

                    if (SaveForExecute)
                    {
                        if (!SaveForAoe || excludeLaterWaveMs >= 6000000)
                        {
                            //means there are no more waves... dont worry about excludeLaterWaveMs
                            if (!_sim.BossNpcTask.InExecuteRange &&
                                leftMs < cdMs + durMs)
                            {
                                return false;
                            }
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// True only for a non-cooldown entry whose condition is a constant formula that
            /// evaluates false, so it could never pass.
            /// </summary>
            public bool CanNeverUse()
            {
                return !IsCooldown && ConditionFunc != -1 && _sim.IsConstantFormula(ConditionFunc) &&
                    !_sim.ExecuteBoolFormula(ConditionFunc);
            }
        }

        /// <summary>
        /// A named or filtered target rule with an id for report counts and a label.
        /// </summary>
        public class TargetPriorityEntry
        {
            public int Id;
            public string Name;
            public string Label;

            public int FilterFunc = -1;

            public TargetPriorityEntry Clone()
            {
                return (TargetPriorityEntry)MemberwiseClone();
            }
        }
    }
}
