/*
 * Simulates one boss damage rule against the ally group. Reset rebuilds the run state, including
 * the merged on/off windows taken from NPC heal-event intervals. Start then schedules the first
 * hit and, if targets are cycled, the task that rotates them. Each OnExecute updates the window
 * state, picks targets and casts on them, then reschedules itself through NextMs. Cast either
 * deals damage at once or arms a per-ally KillaDotTask that ticks through DoDamage. Many steps
 * change the simulator's current ally so formulas are evaluated against that ally, and callers put
 * the original back afterwards.
 */
using MathNet.Numerics.LinearAlgebra.Factorization;
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;
using static CyvaRa.Wow.Simulator.WowSimulator;

namespace CyvaRa.Wow.Simulator
{
    class KillaTask : WowSimulatorTask
    {
        /// <summary>
        /// Flattened start/end pairs of the merged windows, e.g. [0,15000,20000,30000]; null when
        /// the rule has no NPC or interval-type filter.
        /// </summary>
        private int[] _intervals;
        private int _intervalPos;
        /// <summary>
        /// True while outside a window; each boundary that is passed flips it, so even positions
        /// open a window and odd positions close it.
        /// </summary>
        private bool _off;
        private HashSet<string> _npcs;
        private HashSet<SimHealEventTypes> _intervalTypes;
        private int[] _timesMs;
        private int _timePos;
        private bool _relative;
        private int _uses;
        private int _lastMs;
        private int _maxUses;
        private List<AllyTypes> _allyTargets;
        private List<AllyTask> _targetCycle;
        private int _targetCyclePos;
        private ScheduleActionTask _targetCycleTask;
        private SpellIdentifier _spell;
        private string _debuffName;
        /// <summary>
        /// The _func fields hold values returned by the simulator's formula parser and later passed
        /// to its Execute methods; -1 marks a rule field that was not given.
        /// </summary>
        private int _funcStartMs = -1;
        private int _funcFreqMs = -1;
        private int _funcUses = -1;
        private int _funcDamage;
        private int _funcTargetCondition = -1;
        private int _funcTargetCount = -1;
        private int _funcTargetCycleFreqMs = -1;
        private int _funcDurationMs = -1;
        private int _funcIntervalMs = -1;
        private int _funcMaxStack = -1;
        /// <summary>
        /// One reusable dot task per ally, keyed by ally Id, so a recast refreshes and stacks on
        /// the existing debuff.
        /// </summary>
        private Dictionary<int, KillaDotTask> _debuffs = new Dictionary<int, KillaDotTask>();
        private int _funcMaxTargets = -1;
        private int _funcRadiusYd = -1;
        private int _funcAoeCondition = -1;
        private AoeModes _aoeMode;
        /// <summary>
        /// Fraction of max health per hit is multiplied by this; it stays 1 for static rules.
        /// </summary>
        private double _dmgMult = 1;
        private bool _isHealAbsorb;
        public KillaTask(WowSimulator sim,
            WowSimulatorParameters parameters,
            BossJson boss,
            BossDamageRuleJson rule)
            : base(sim)
        {
            Initialize(parameters, boss, rule);
        }
        private void Initialize(WowSimulatorParameters parameters, BossJson boss, BossDamageRuleJson rule)
        {
            _npcs = rule.Npcs;
            _intervalTypes = rule.IntervalTypes;
            _relative = rule.RelativeToInterval;
            string name = rule.Name;
            // The identifier key always carries the prefix, while _debuffName below keeps the bare
            // rule name.
            if (!name.StartsWith("AiDmg"))
            {
                name = "AiDmg" + name;
            }
            _spell = CreateIdentifier(name, _sim.GetNextAllyHealSpellId(), rule.Title, "spell_arcane_arcane01");
            _debuffName = rule.Name;
            if (rule.StartSec != null)
            {
                _funcStartMs = _sim.Parser.ParseSecFormulaAsMs(null, "StartSec", rule.StartSec);
            }
            if (rule.FrequencySec != null)
            {
                _funcFreqMs = _sim.Parser.ParseSecFormulaAsMs(null, "FrequencySec", rule.FrequencySec);
            }
            if (rule.UseCount != null)
            {
                _funcUses = _sim.Parser.ParseDoubleFormula(null, "UseCount", rule.UseCount);
            }
            if (rule.TimesSec != null)
            {
                // Seconds are scaled to milliseconds, so 1.5 becomes 1500.
                _timesMs = rule.TimesSec.InOrder().Select(x => Convert.ToInt32(x * 1000)).ToArray();
            }
            if (rule.AllyTargets != null)
            {
                _allyTargets = rule.AllyTargets.InOrder().ToList();
            }
            if (rule.TargetCondition != null)
            {
                _funcTargetCondition = _sim.Parser.ParseBooleanFormula(null, "TargetCondition", rule.TargetCondition);
            }
            if (rule.TargetCount != null)
            {
                _funcTargetCount = _sim.Parser.ParseDoubleFormula(null, "TargetCount", rule.TargetCount);
            }
            if (rule.TargetCycleFrequencySec != null)
            {
                _funcTargetCycleFreqMs = _sim.Parser.ParseSecFormulaAsMs(null, "TargetCycleFrequencySec", rule.TargetCycleFrequencySec);
            }
            _funcDamage = _sim.Parser.ParseDoubleFormula(null, "DamagePercent", rule.DamagePercent);
            // Radius, AoE mode and AoE condition are only read when MaxTargets is given, so a rule
            // without MaxTargets hits one ally.
            if (rule.MaxTargets != null)
            {
                _funcMaxTargets = _sim.Parser.ParseDoubleFormula(null, "MaxTargets", rule.MaxTargets);
                _funcRadiusYd = _sim.Parser.ParseDoubleFormula(null, "RadiusYd", rule.RadiusYd);
                _aoeMode = rule.AoeMode;
                if (_aoeMode == AoeModes.Conditional)
                {
                    _funcAoeCondition = _sim.Parser.ParseBooleanFormula(null, "AoeCondition", rule.AoeCondition);
                }
            }
            if (rule.DurationSec != null)
            {
                _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(null, "DurationSec", rule.DurationSec);
            }
            if (rule.IntervalSec != null)
            {
                _funcIntervalMs = _sim.Parser.ParseSecFormulaAsMs(null, "IntervalSec", rule.IntervalSec);
            }
            if (rule.MaxStack != null)
            {
                _funcMaxStack = _sim.Parser.ParseDoubleFormula(null, "MaxStack", rule.MaxStack);
            }
            if (!rule.IsStatic)
            {
                _dmgMult = parameters.NpcDamageMultiplier;
                // A non-positive boss item level falls back to the healer default.
                int bossItemLevel = boss.BaseItemLevel <= 0 ? HealerTask.DEFAULT_BASE_ILVL : boss.BaseItemLevel;
                if (parameters.AllyItemLevel != bossItemLevel)
                {
                    double bossMaxHealth = AllyTask.CalculateMaxHealth(bossItemLevel, false, _sim);
                    double allyMaxHealth = AllyTask.CalculateMaxHealth(parameters.AllyItemLevel, false, _sim);
                    // Scaling by bossMax/allyMax keeps absolute damage as it was tuned at the boss
                    // item level: with boss health 200000 and ally health 250000 the ratio is
                    // 1.25, so a multiplier of 1.0 becomes 0.8, and 0.8 × 250000 = 200000.
                    _dmgMult /= allyMaxHealth / bossMaxHealth;
                }
            }
            _isHealAbsorb = rule.IsHealAbsorb;
        }
        private SpellIdentifier CreateIdentifier(string key, int spellId, string name, string icon)
        {
            // Rules sharing a key share one SpellIdentifier; a new one gets a fresh log Id and is
            // registered both by Id and by key.
            if (!_sim.UniqueSpells.TryGetValue(key, out SpellIdentifier ident))
            {
                ident = new SpellIdentifier
                {
                    Id = _sim.GetNextSpellId(),
                    Name = name,
                    SpellId = spellId,
                    School = (int)SpellSchools.Arcane,
                    Icon = icon
                };
                _sim.Spells[ident.Id] = _sim.UniqueSpells[key] = ident;
            }
            return ident;
        }
        public override void Reset()
        {
            _off = false;
            _intervalPos = 0;
            _timePos = 0;
            _uses = 0;
            // Only UpdateTimingState lowers this, and only when a window opens in relative mode,
            // so UseCount has no effect otherwise.
            _maxUses = int.MaxValue;
            _lastMs = NOT_SCHEDULED;
            _targetCyclePos = 0;
            if (_targetCycleTask != null)
            {
                _targetCycleTask.Reset();
            }
            // Only rules filtered by NPC or heal-event type are gated by windows; others run from
            // the start.
            if (_intervalTypes?.Count > 0 || _npcs?.Count > 0)
            {
                List<int[]> intervalList = new List<int[]>();
                foreach (NpcTask npc in _sim.AllNpcs)
                {
                    // On-demand NPCs are skipped; an empty or null name set accepts every NPC.
                    if (!npc.OnDemand && (!(_npcs?.Count > 0) || _npcs.Contains(npc.Json.Name)))
                    {
                        // With no interval types given, every heal-event type counts.
                        foreach (SimHealEventTypes type in _intervalTypes?.Count > 0 ? _intervalTypes : new HashSet<SimHealEventTypes>(TrEnum.GetValues<SimHealEventTypes>()))
                        {
                            int[] npcIntervals = npc.GetIntervalsOfHealEventType(type);
                            if (npcIntervals.Length > 0)
                            {
                                // The NPC returns flat start/end pairs, so the loop steps by two.
                                for (int i = 0; i < npcIntervals.Length; i += 2)
                                {
                                    intervalList.Add(new int[] { npcIntervals[i], npcIntervals[i + 1] });
                                }
                            }
                        }
                    }
                }
                // Sorting by start lets a single pass merge overlaps: [0,10],[5,15],[20,30]
                // becomes [0,15,20,30], and a start equal to the previous end also joins.
                intervalList.Sort((a, b) => a[0].CompareTo(b[0]));
                List<int> mergedIntervals = new List<int>();
                foreach (int[] npcInterval in intervalList)
                {
                    if (mergedIntervals.Count == 0)
                    {
                        mergedIntervals.AddRange(npcInterval);
                    }
                    else if (npcInterval[0] <= mergedIntervals[mergedIntervals.Count - 1])
                    {
                        mergedIntervals[mergedIntervals.Count - 1] = Math.Max(mergedIntervals[mergedIntervals.Count - 1], npcInterval[1]);
                    }
                    else
                    {
                        mergedIntervals.AddRange(npcInterval);
                    }
                }
                _intervals = mergedIntervals.ToArray();
                // Starts off, so the first boundary passed, the earliest window start, switches
                // the rule on.
                _off = true;
            }
            else
            {
                _intervals = null;
            }
            foreach (KillaDotTask debuff in _debuffs.Values)
            {
                debuff.Reset();
            }
        }
        /// <summary>
        /// Must run after Reset, since NextMs reads the interval state Reset builds.
        /// </summary>
        public void Start() // variation but basically an override
        {
            int ms = NextMs();
            if (ms != NOT_SCHEDULED)
            {
                _sim.ScheduleTask(this, ms);
            }
            if (_funcTargetCycleFreqMs != -1)
            {
                _targetCycle = new List<AllyTask>();
                // An empty type set below means allies of any type qualify.
                HashSet<AllyTypes> allyTypes = new HashSet<AllyTypes>(_allyTargets.If());
                // The cycle list is capped by TargetCount, or unlimited without it.
                int count = _funcTargetCount == -1 ? int.MaxValue : Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTargetCount));
                AllyTask original = _sim.CurrentAllyTask;
                foreach (AllyTask ally in _sim.AllAllies)
                {
                    if (allyTypes.Count <= 0 || allyTypes.Contains(ally.Type))
                    {
                        // The target condition is evaluated against the current ally, so each
                        // candidate is set first and the original restored after the loop.
                        _sim.SetAlly(ally);
                        if (_funcTargetCondition == -1 || _sim.ExecuteBoolFormula(_funcTargetCondition))
                        {
                            _targetCycle.Add(ally);
                            if (_targetCycle.Count >= count)
                            {
                                break;
                            }
                        }
                    }
                }
                _sim.SetAlly(original);
                if (_targetCycleTask == null)
                {
                    _targetCycleTask = new ScheduleActionTask(CycleTarget, _sim);
                }
                int freq = _sim.ExecuteIntFormula(_funcTargetCycleFreqMs);
                // The evaluated frequency itself is passed as the time here, while CycleTarget
                // adds it to the current time.
                _sim.ScheduleTask(_targetCycleTask, freq);
            }
        }
        public override void OnExecute()
        {
            UpdateTimingState();
            // Window state is updated before the check, so an execution landing exactly on a
            // window boundary already sees the new on/off state.
            if (!_off && _uses < _maxUses) // If we aren't completely sleeping and we're not done...
            {
                // TargetCount defaults to one target per execution.
                int targets = _funcTargetCount == -1 ? 1 : Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcTargetCount));
                AllyTask ally = _sim.CurrentAllyTask;
                if (_funcTargetCycleFreqMs != -1)
                {
                    // In cycle mode only the ally at the cycle position is tried, so at most one
                    // cast happens whatever TargetCount says.
                    AllyTask nextAlly = _targetCycle.Count > 0 ? _targetCycle[_targetCyclePos] : null;
                    if (nextAlly != null && TryOnAlly(nextAlly))
                    {
                        Cast(nextAlly);
                        targets--;
                    }
                }
                else if (_allyTargets?.Count > 0)
                {
                    // Types are shuffled first, then members within each type, and the loop stops
                    // once enough living allies that pass the condition have been hit.
                    foreach (AllyTypes type in _sim.Rng.ShuffleIterate(_allyTargets))
                    {
                        if (_sim.AlliesByTypeRandom.TryGetValue(type, out List<AllyTask> members))
                        {
                            foreach (AllyTask member in _sim.Rng.ShuffleIterate(members))
                            {
                                if (TryOnAlly(member))
                                {
                                    Cast(member);
                                    if (--targets <= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        if (targets <= 0)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    foreach (AllyTask curr in _sim.Rng.ShuffleIterate(_sim.AlliesRandom))
                    {
                        if (TryOnAlly(curr))
                        {
                            Cast(curr);
                            if (--targets <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
                // Cast and TryOnAlly change the current ally; this restores it.
                _sim.SetAlly(ally);
                // A use is counted even if no ally qualified.
                _uses++;
            }
            // Recorded even while off, so in relative mode a newly opened window clears it to get
            // a fresh start time.
            _lastMs = _sim.CurrentTimeMs;
            int ms = NextMs();
            if (ms != NOT_SCHEDULED)
            {
                _sim.ScheduleTask(this, ms);
            }
        }
        private void Cast(AllyTask ally)
        {
            _sim.SetAlly(ally);
            if (_sim.IsLoggingEnabled)
            {
                LogCastSuccess(ally);
            }
            // Without an interval the hit is dealt once at cast time at stack 1; the dot then only
            // tracks the debuff and removes it at the end.
            if (_funcIntervalMs == -1)
            {
                DoDamage(ally, 1);
            }
            if (_funcDurationMs != -1)
            {
                int durationMs = _sim.ExecuteIntFormula(_funcDurationMs);
                int intervalMs;
                if (_funcIntervalMs != -1)
                {
                    intervalMs = _sim.ExecuteIntFormula(_funcIntervalMs);
                }
                else
                {
                    // Without an interval the single tick falls on the duration, so the dot only
                    // expires and removes the debuff.
                    intervalMs = durationMs;
                }
                if (durationMs == 0 || intervalMs == 0)
                {
                    throw new ChillFormatException($"The duration or interval for ally damage rule {_spell.Name} returned zero.");
                }
                if (!_debuffs.TryGetValue(ally.Id, out KillaDotTask debuff))
                {
                    debuff = _debuffs[ally.Id] = new KillaDotTask(this, _sim);
                }
                if (_funcMaxStack != -1)
                {
                    int maxStack = Convert.ToInt32(_sim.ExecuteDoubleFormula(_funcMaxStack));
                    if (maxStack < 1)
                    {
                        maxStack = 1;
                    }
                    // Each recast adds one stack up to the cap, and a cap below 1 is raised to 1;
                    // without MaxStack the stack is always reset to 1.
                    debuff.Stack = Math.Min(maxStack, debuff.Stack + 1);
                }
                else
                {
                    debuff.Stack = 1;
                }
                debuff.Ally = ally;
                // A recast refreshes the end time and schedules the next tick from now.
                debuff.FinishMs = _sim.CurrentTimeMs + durationMs;
                _sim.ScheduleTask(debuff, _sim.CurrentTimeMs + intervalMs);
                ally.AddAllyDebuff(_debuffName);
            }
        }
        private void DoDamage(AllyTask mainAlly, int stack)
        {
            // Setting the main ally first makes the radius lookup and the radius formula centre on
            // that ally.
            _sim.SetAlly(mainAlly);
            IEnumerable<AllyTask> allies;
            if (_funcMaxTargets != -1)
            {
                // With no radius formula the radius is 0.
                double radius = _funcRadiusYd == -1 ? 0 : _sim.ExecuteDoubleFormula(_funcRadiusYd);
                allies = _sim.GetAlliesInRadius(radius);
                if (_aoeMode == AoeModes.Random)
                {
                    allies = _sim.Rng.ShuffleIterate(allies.ToList());
                }
            }
            else
            {
                allies = new[] { mainAlly };
            }
            int targets = 0;
            // A non-AoE rule hits only the main ally; an AoE formula result of -1 means no cap.
            int targetMax = _funcMaxTargets == -1 ? 1 : (int)_sim.ExecuteDoubleFormula(_funcMaxTargets);
            if (targetMax == -1)
            {
                targetMax = int.MaxValue;
            }
            foreach (AllyTask ally in allies)
            {
                // Dead allies and allies that fail the AoE condition are skipped and do not count
                // against the cap.
                if (!ally.IsDead)
                {
                    _sim.SetAlly(ally);
                    if (_aoeMode != AoeModes.Conditional || _sim.ExecuteBoolFormula(_funcAoeCondition))
                    {
                        // The damage formula gives a fraction of max health: 0.1 at stack 2 with
                        // multiplier 1.5 is 0.3, so an ally with 100000 max health takes 30000.
                        double damage = (_sim.ExecuteDoubleFormula(_funcDamage) * stack) * _dmgMult;
                        // The self ally uses the player's max health for scaling.
                        double maxHealth = ally.Type == AllyTypes.Self ? _sim.Player.MaxHealth() : ally.MaxHealth();
                        damage = maxHealth * damage;
                        if (_isHealAbsorb)
                        {
                            ally.AddHealAbsorb(damage);
                        }
                        else
                        {
                            double damageTaken = ally.Hurt(damage, false);
                            if (_sim.IsLoggingEnabled)
                            {
                                LogDamage(ally, damageTaken, false, ally.Health(), ally.MaxHealth());
                            }
                            // Procs only fire when some damage actually landed after Hurt.
                            if (damageTaken > 0)
                            {
                                _sim.TryAllyDamageTakenProcs(ProcTriggerTypes.DamageTaken, damageTaken, damage, _spell.Name);
                            }
                        }
                        if (++targets >= targetMax)
                        {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Side effect: when a target condition exists, the ally is left as the current ally.
        /// </summary>
        private bool TryOnAlly(AllyTask ally)
        {
            if (ally.IsDead)
            {
                return false;
            }
            if (_funcTargetCondition == -1)
            {
                return true;
            }
            _sim.SetAlly(ally);
            return _sim.ExecuteBoolFormula(_funcTargetCondition);
        }
        private void UpdateTimingState()
        {
            // Only one boundary is passed per call, so a call landing beyond several boundaries
            // advances just one step.
            if (_intervals != null && _intervalPos < _intervals.Length)
            {
                if (_sim.CurrentTimeMs >= _intervals[_intervalPos])
                {
                    _intervalPos++;
                    _off = !_off;
                    // Opening a window in relative mode restarts uses, the start time and the
                    // specific-time list, so each window replays the pattern.
                    if (!_off && _relative) // If we are now turning on and we use relative
                    {
                        _uses = 0;
                        if (_funcUses != -1)
                        {
                            _maxUses = (int)_sim.ExecuteDoubleFormula(_funcUses);
                        }
                        _lastMs = NOT_SCHEDULED;
                        if (_timesMs != null)
                        {
                            _timePos = 0;
                        }
                    }
                }
            }
        }
        private void CycleTarget()
        {
            _targetCyclePos++;
            // The position wraps, so the cycle rotates through the list without end.
            if (_targetCyclePos >= _targetCycle.Count)
            {
                _targetCyclePos = 0;
            }
            int freq = _sim.ExecuteIntFormula(_funcTargetCycleFreqMs);
            if (freq == 0)
            {
                throw new ChillFormatException("Target cycle frequency returned zero. Don't do that.");
            }
            _sim.ScheduleTask(_targetCycleTask, _sim.CurrentTimeMs + freq);
        }
        /// <summary>
        /// Determines next execution time schedule
        /// </summary>
        private int NextMs()
        {
            // Later steps index _intervals with the current position, so the state must be current
            // first.
            UpdateTimingState(); // Probably updated already; make sure anyway
            if (_off && _intervalPos >= _intervals.Length) // If we're off and we're done forever
            {
                return NOT_SCHEDULED;
            }
            int relativeOffset = 0;
            if (_relative)
            {
                // The offset is the start of the current window when on, or of the next window
                // while off: with [10000,20000,30000,40000], on at position 1 gives 10000, and off
                // at position 2 gives 30000.
                relativeOffset = _intervals[_off ? _intervalPos : _intervalPos - 1];
            }
            if (_timesMs != null) // There are specific times we trigger at
            {
                if (_timePos < _timesMs.Length) // If we haven't hit the last time yet
                {
                    // At most one specific time is passed per call; times are measured from the
                    // offset.
                    if (_sim.CurrentTimeMs - relativeOffset >= _timesMs[_timePos]) // If we're past the current specific time
                    {
                        _timePos++;
                    }
                }
            }
            int ms = int.MaxValue; // Maximum possible duration sim can be
            if (_lastMs == NOT_SCHEDULED) // If this is the first execution of this interval
            {
                if (_funcStartMs != -1) // If we have a start time
                {
                    // Example: offset 10000 and start 5000 give a first hit at 15000; later hits
                    // add the frequency to the last hit, so a frequency of 3000 gives 18000.
                    ms = relativeOffset + _sim.ExecuteIntFormula(_funcStartMs);
                }
                else if (_funcFreqMs != -1) // If we don't have a start time BUT we have a freq, so standard
                {
                    ms = relativeOffset + _sim.ExecuteIntFormula(_funcFreqMs);
                }
            }
            else if (_funcFreqMs != -1) // If this is not the first execution of this interval
            {
                ms = (_lastMs == NOT_SCHEDULED ? relativeOffset : _lastMs) + _sim.ExecuteIntFormula(_funcFreqMs);
            }
            if (_timesMs != null)
            {
                if (_timePos < _timesMs.Length) // If we haven't hit the last time yet
                {
                    // The next specific time wins if it comes before the frequency-based time.
                    ms = Math.Min(ms, relativeOffset + _timesMs[_timePos]);
                }
            }
            // With no start, frequency or remaining specific time, the task is not rescheduled.
            return ms == int.MaxValue ? NOT_SCHEDULED : ms;
        }
        private void LogDamage(AllyTask ally, double amount, bool crit, double health, double maxHealth)
        {
            _sim.Log.Add(new SpellDamageEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = _sim.BossNpcTask.Id,
                TargetId = ally.Id,
                SpellId = _spell.Id,
                Type = SpellTypes.Spell,
                Amount = Convert.ToInt32(amount),
                Critical = crit
            });
            // The info text is attached to the event just added, by its index in the log.
            _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / maxHealth:P2}";
        }

        private void LogCastSuccess(AllyTask ally)
        {
            _sim.Log.Add(new SpellCastSuccessEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = _sim.BossNpcTask.Id,
                TargetId = ally.Id,
                SpellId = _spell.Id,
                Type = SpellTypes.Spell
            });
        }

        #region Dot - Generic dot task
        /// <summary>
        /// Ticks damage on one ally until FinishMs, then removes the debuff by the rule's bare
        /// name.
        /// </summary>
        private class KillaDotTask : WowSimulatorTask
        {
            public AllyTask Ally;
            public int FinishMs;
            public int Stack;
            private KillaTask _killa;
            public KillaDotTask(KillaTask killa, WowSimulator sim) : base(sim)
            {
                _killa = killa;
            }
            public override void OnExecute()
            {
                AllyTask original = _sim.CurrentAllyTask;
                _sim.SetAlly(Ally);
                int nextMs = NOT_SCHEDULED;
                // Ticks only when the rule has an interval and the end time is not yet past; the
                // stack scales every tick.
                if (_killa._funcIntervalMs != -1 && _sim.CurrentTimeMs <= FinishMs)
                {
                    _killa.DoDamage(Ally, Stack);
                    nextMs = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_killa._funcIntervalMs);
                    // A next tick past the end stops the dot now: with duration 10000 and interval
                    // 3000 cast at 0, ticks land at 3000, 6000 and 9000, and the debuff is removed
                    // right after the tick at 9000, because 12000 is past 10000.
                    if (nextMs > FinishMs)
                    {
                        nextMs = NOT_SCHEDULED;
                    }
                }
                if (nextMs == NOT_SCHEDULED)
                {
                    Ally.RemoveAllyDebuff(_killa._debuffName);
                    // A zero stack means the next Cast starts counting again from 1.
                    Stack = 0;
                }
                else
                {
                    _sim.ScheduleTask(this, nextMs);
                }
                _sim.SetAlly(original);
            }
            public override void Reset()
            {
                Ally = null;
                // FinishMs is -1 until the next Cast sets it.
                FinishMs = -1;
                Stack = 0;
            }
        }
        #endregion
    }
}
