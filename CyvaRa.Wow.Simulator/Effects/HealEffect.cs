/*
 * Turns one heal effect into per-ally heal events and applies them, either at once or later
 * through pooled missile tasks. DoHeal is the entry point: it rolls heal amount and crit for each
 * ally chosen by the target mode, now or at impact. It then either calls ExecuteHeal directly or
 * schedules a MissileTask that calls it on arrival. ExecuteHeal changes ally or player health,
 * adds to healing totals, report rows and the log, and fires the proc lists. Many steps set
 * simulator-wide context (current ally, source, trigger values) and restore it afterwards, so the
 * order of set, use and restore matters.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class HealEffect : HealEffectBase
    {
        /// <summary>
        /// Result for one ally. Heal is the final rounded amount, and a negative value is applied
        /// as damage. BaseHeal is the amount before any crit.
        /// </summary>
        private class HealState
        {
            public AllyTask Ally;
            public double Heal;
            public double BaseHeal;
            public bool IsCrit;
        }

        /// <summary>
        /// A delayed heal that is scheduled on the simulator and reused from _missilePool once it
        /// lands. Evts is used when heals were rolled at cast, and BaseHeal when they are rolled at
        /// impact.
        /// </summary>
        private class MissileTask : WowSimulatorTask
        {
            private HealEffect _effect;
            public PetInstanceTask Source;
            public AllyTask Ally;
            public List<HealState> Evts;
            public double BaseHeal;


            public MissileTask(WowSimulator sim, HealEffect effect) : base(sim)
            {
                _effect = effect;
                _unpredictable = false;
            }

            public override void Execute()
            {
                // Balances the +1 added to MissilesInFlight when the missile was scheduled in
                // DoHeal.
                _sim.MissilesInFlight.IncrementItem(_effect.Name, -1);
                base.Execute();
            }

            public override void OnExecute()
            {
                // The cast-time source, ally and spell slot are put back as context for the
                // duration of the heal. The current context is saved first and restored
                // afterwards, so the task that was running is unaffected.
                var prevSource = _sim.CurrentSourceTask;
                var prevTarget = _sim.CurrentNpcTask;
                var prevAlly = _sim.CurrentAllyTask;
                var slot = _sim.SpellSlotValue;

                _sim.SetSource(Source, true);
                _sim.SetAlly(Ally);
                _sim.SpellSlotValue = _effect._slot;

                if (_effect._calculateOnImpact)
                {
                    var evts = _effect.CalculateHeal(BaseHeal);
                    if (evts.Count > 0)
                        _effect.ExecuteHeal(evts);
                }
                else
                {
                    _effect.ExecuteHeal(Evts);
                }

                _sim.SetSource(prevSource, false);
                _sim.SetTarget(prevTarget);
                _sim.SetAlly(prevAlly);
                _sim.SpellSlotValue = slot;
                // Returned to the pool only after landing, so DoHeal can reuse it for a later
                // missile.
                _effect._missilePool.Push(this);
            }

            public override void Reset()
            {
                return;
            }
        }

        /// <summary>
        /// A value of -1 means the formula is absent. DoHeal and GetMissileTimeMs use these two
        /// fields to choose between an instant heal, travel time from speed and distance, or a
        /// fixed travel time.
        /// </summary>
        private int _funcMissileTimeMs = -1;
        private int _funcMissileSpeed = -1;
        private int _funcCritChance;
        private CritChanceTypes _critChanceType;
        private int _funcHeal;
        private int _funcCritHealMultiplier;
        private int _funcExtraCritHealMultiplier;
        /// <summary>
        /// Both flags are only read from the JSON when a missile formula exists. Without a missile
        /// they stay false, so DoHeal always rolls heals before calling ExecuteHeal.
        /// </summary>
        private bool _calculateOnImpact;
        private bool _distinctMissiles;
        /// <summary>
        /// Landed missiles are stored here, and DoHeal pops one before allocating a new
        /// MissileTask.
        /// </summary>
        private readonly Stack<MissileTask> _missilePool = new Stack<MissileTask>();
        private Proc[] _hitProcs;
        private Proc[] _critProcs;
        private Proc[] _missileFiredProcs;
        private Proc[] _receivedProcs;
        private Proc[] _allyReceivedProcs;
        private Proc[] _overhealProcs;
        private bool _init;
        private bool _splitHeal;
        private bool _isTank;
        private TargetModeInfo _targetInfo;

        public bool IsPeriodic;

        public int HealFunc => _funcHeal;

        public AoeModes AoeMode => _targetInfo.AoeMode;

        public HealEffect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _critChanceType = Json.CritChanceType;
            _splitHeal = Json.SplitsHealing;
            _isTank = _sim.Player.IsTank();
            _targetInfo = TargetModeInfo.Create(Spell, Json, _funcMaxTargets, _funcRadiusYd, _sim);
            _funcCritChance = CreateCritChanceFunction();
            _funcCritHealMultiplier = CreateCritHealFunction();
            _funcExtraCritHealMultiplier = CreateExtraCritHealFunction();
            _funcHeal = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.Healing), Json.Healing);

            if (Json.MissileSpeed != null)
            {
                _funcMissileSpeed = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.MissileSpeed), Json.MissileSpeed);
                _calculateOnImpact = Json.CalculateOnImpact;
                _distinctMissiles = Json.DistinctMissiles;
            }
            else if (Json.MissileTimeSec != null)
            {
                _funcMissileTimeMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(Json.MissileTimeSec), Json.MissileTimeSec);
                _calculateOnImpact = Json.CalculateOnImpact;
                _distinctMissiles = Json.DistinctMissiles;
            }
        }

        /// <summary>
        /// Each supported trigger type goes to its own array. Any other type throws, so the error
        /// surfaces while configuration is being loaded rather than as a silently ignored proc.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.MissileFired: AddProc(proc, ref _missileFiredProcs); return;
                case ProcTriggerTypes.HealReceived: AddProc(proc, ref _receivedProcs); return;
                case ProcTriggerTypes.AllyHealReceived: AddProc(proc, ref _allyReceivedProcs); return;
                case ProcTriggerTypes.SpellOverheal: AddProc(proc, ref _overhealProcs); return;
                default: throw new ChillFormatException("The specified proc trigger type is not implemented for heal effects: " + type);
            }
        }

        /// <summary>
        /// The same proc may go into both lists. ExecuteHeal tries only the crit list on a crit and
        /// only the hit list otherwise.
        /// </summary>
        public void AddProc(Proc proc, bool hits, bool crits)
        {
            if (hits)
                AddProc(proc, ref _hitProcs);

            if (crits)
                AddProc(proc, ref _critProcs);
        }

        /// <summary>
        /// The trigger values are set again before every proc and restored after it. Each proc
        /// therefore sees this heal's values even if an earlier proc changed them, and the caller's
        /// values come back at the end.
        /// </summary>
        private void TryProcs(Proc[] procs, double heal, double effective)
        {
            if (procs == null) return;

            var oldHeal = _sim.TriggerHealValue;
            var eff = _sim.TriggerEffHealValue;
            var spell = _sim.TriggerSpellValue;
            for (int i = 0, length = procs.Length; i < length; i++)
            {
                _sim.TriggerHealValue = heal;
                _sim.TriggerEffHealValue = effective;
                _sim.TriggerSpellValue = Spell;
                procs[i].TryEffects(null, this, Identifier.Name);
                _sim.TriggerHealValue = oldHeal;
                _sim.TriggerEffHealValue = eff;
                _sim.TriggerSpellValue = spell;
            }
        }

        protected override void OnReset()
        {
            base.OnReset();

            // The proc lists are sorted only on the first reset, after every AddProc call for this
            // effect has been made.
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_allyReceivedProcs);
                Proc.SortProcs(_critProcs);
                Proc.SortProcs(_hitProcs);
                Proc.SortProcs(_missileFiredProcs);
                Proc.SortProcs(_overhealProcs);
                Proc.SortProcs(_receivedProcs);
            }
        }

        protected override void OnExecute()
        {
            DoHeal(0);
        }

        /// <summary>
        /// When eventBaseHeal is 0, each ally's amount comes from the heal formula, with this
        /// effect exposed through FormulaEffect. Otherwise the passed amount is used as is. Crit
        /// applies when a uniform roll is at or below the crit-chance formula. Example: with a crit
        /// multiplier of 1.1 and an extra multiplier of 1, 1000 × (1 + (2×1.1−1)×1) = 2200.
        /// </summary>
        private List<HealState> CalculateHeal(double eventBaseHeal)
        {
            var ret = new List<HealState>();
            _targetInfo.ForEachAlly(_sim.CurrentAllyTask, ally =>
            {
                var evt = new HealState { Ally = ally };
                ret.Add(evt);

                if (eventBaseHeal == 0)
                {
                    _sim.FormulaEffect = this;
                    evt.Heal = _sim.ExecuteDoubleFormula(_funcHeal);
                    _sim.FormulaEffect = null;
                }
                else
                    evt.Heal = eventBaseHeal;

                evt.BaseHeal = evt.Heal;
                _sim.FormulaEffect = this;
                var chance = _sim.ExecuteDoubleFormula(_funcCritChance);
                _sim.FormulaEffect = null;
                var rng = _sim.Rng.NextDouble();
                if (rng <= chance)
                {
                    evt.IsCrit = true;
                    // The formula-based multiplier is used only when no pet source is set. A pet
                    // source simply doubles the heal.
                    if (_sim.CurrentSourceTask == null)
                    {
                        _sim.FormulaEffect = this;
                        evt.Heal *= 1 + (2 * _sim.ExecuteDoubleFormula(_funcCritHealMultiplier) - 1) * _sim.ExecuteDoubleFormula(_funcExtraCritHealMultiplier);
                        _sim.FormulaEffect = null;
                    }
                    else
                    {
                        // Stupid hack for pets
                        evt.Heal *= 2;
                    }
                }

                evt.Heal = Math.Round(evt.Heal);
            });

            // Splitting happens after rounding and crits. Example: three allies rolling 1000 each
            // become Math.Round(333.33) = 333 each.
            if (_splitHeal)
            {
                foreach (var evt in ret)
                {
                    evt.Heal = Math.Round(evt.Heal / ret.Count);
                }
            }

            return ret;
        }

        /// <summary>
        /// The current ally is switched to each event's ally so that reports, logs and procs see
        /// it, then restored once all events are handled.
        /// </summary>
        private void ExecuteHeal(List<HealState> evts)
        {
            var prevAlly = _sim.CurrentAllyTask;
            foreach (var evt in evts)
            {
                var ally = evt.Ally;
                _sim.SetAlly(ally);
                double healed = 0;
                double overheal = 0;
                FightReportRow row = null;

                // A tank only heals itself; that healing is recorded against the tank's own health.
                if (_isTank)
                {
                    // In tank mode, allies other than Self get no health change, but the report,
                    // totals and procs below still run with healed = 0. The tank hit is recorded
                    // with the negated amount so that it counts as healing.
                    if (ally.Type == AllyTypes.Self)
                    {
                        var before = _sim.Player.Health();
                        _sim.Player.AddHealth(evt.Heal);
                        healed = _sim.Player.Health() - before;
                        overheal = Math.Round(evt.Heal - healed);
                        _sim.RecordTankHit(-healed, before, _sim.Player.MaxHealth());

                        if (IsReportEnabled)
                        {
                            // This row sits apart from the healing row and is keyed by the boss
                            // NPC and this effect.
                            var dummy = _sim.Data.GetNopeRow(_sim.BossNpcTask.Id, Identifier.Id);
                            dummy.Total += (long)healed;
                            dummy.Hit++;
                            if (evt.IsCrit)
                            {
                                dummy.Crit++;
                                dummy.CritTotal += (long)healed;
                            }
                        }
                    }
                }
                else if (evt.Heal >= 0 && ally.Type == AllyTypes.Self)
                {
                    var before = _sim.Player.Health();
                    _sim.Player.AddHealth(evt.Heal);
                    healed = _sim.Player.Health() - before;
                    overheal = evt.Heal >= 0 ? Math.Round(evt.Heal - healed) : 0;
                    // The player's health is changed directly here, so the ally record is updated
                    // to match it.
                    ally.SyncWithPlayer(); 
                }
                else
                {
                    if (evt.Heal < 0)
                    {
                        // A negative heal is applied as damage. healed becomes negative and there
                        // is no overheal.
                        healed = -ally.Hurt(-evt.Heal, true);
                        overheal = 0;
                    }
                    else
                    {
                        // Heal returns the overheal, so the effective amount is the requested
                        // amount minus it. Example: 800 requested with 300 overheal gives 500
                        // healed.
                        overheal = ally.Heal(evt.Heal);
                        healed = evt.Heal - overheal;
                    }
                }


                if (IsReportEnabled)
                {
                    // Fetched after SetAlly because the row is keyed by the current ally's id.
                    row = ReportRow();
                    row.Hit++;
                }

                // Set healing done
                if (evt.Heal < 0)
                {
                    _sim.Healing += evt.Heal;
                    ally.Healing += evt.Heal;
                }
                else
                {
                    _sim.Healing += healed;
                    ally.Healing += healed;
                }

                if (IsReportEnabled)
                {
                    var heal = evt.Heal < 0 ? Convert.ToInt32(evt.Heal) : Convert.ToInt32(healed);
                    var over = Convert.ToInt32(overheal);
                    row.Total += heal;
                    row.OverhealTotal += over;
                    if (evt.IsCrit)
                    {
                        row.Crit++;
                        row.CritTotal += heal;
                        row.CritOverhealTotal += over;
                        // A minimum of 0 means "not set yet", so the first event always sets it.
                        if (heal < row.CritMin || row.CritMin == 0)
                            row.CritMin = heal;
                        if (heal > row.CritMax)
                            row.CritMax = heal;
                    }
                    else
                    {
                        row.Normal++;
                        row.NormalTotal += heal;
                        row.NormalOverhealTotal += over;
                        if (heal < row.NormalMin || row.NormalMin == 0)
                            row.NormalMin = heal;
                        if (heal > row.NormalMax)
                            row.NormalMax = heal;
                    }
                }

                if (_sim.IsLoggingEnabled)
                {
                    if (evt.Heal >= 0)
                        LogHeal(healed, overheal, evt.IsCrit);
                    else
                        LogDamage(-healed, evt.IsCrit);
                }

                // The overheal procs receive the overheal amount as their heal value. The received
                // procs fire only when the target is the player's own ally entry.
                if (evt.Heal >= 0)
                {
                    var procs = evt.IsCrit ? _critProcs : _hitProcs;
                    TryProcs(procs, evt.Heal, healed);

                    if (overheal > 0) TryProcs(_overhealProcs, overheal, healed);
                    if (ally.Type == AllyTypes.Self) TryProcs(_receivedProcs, evt.Heal, healed);
                    TryProcs(_allyReceivedProcs, evt.Heal, healed);
                }
                else
                {
                    // Damage from a negative heal goes to the simulator's damage-taken procs, with
                    // the dealt and requested amounts as positive values.
                    _sim.TryAllyDamageTakenProcs(ProcTriggerTypes.DamageTaken, -healed, -evt.Heal, Spell?.Name);
                }
            }
            _sim.SetAlly(prevAlly);
        }

        /// <summary>
        /// An eventBaseHeal of 0 means "use the heal formula". When calculating at impact, evts
        /// stays null and the missile carries eventBaseHeal instead.
        /// </summary>
        public void DoHeal(double eventBaseHeal)
        {
            List<HealState> evts = null;
            if (!_calculateOnImpact)
            {
                evts = CalculateHeal(eventBaseHeal);
                if (evts.Count == 0)
                    return;
            }

            if (_funcMissileSpeed != -1 || _funcMissileTimeMs != -1)
            {
                // A missile needs a current ally to fly to. Without one, nothing is scheduled and
                // no heal happens.
                if (_sim.CurrentAllyTask == null) return;

                // One missile is scheduled per ally event, each with travel time to that ally. The
                // current ally is switched for each one and restored after the loop.
                if (_distinctMissiles && !_calculateOnImpact)
                {
                    var ally = _sim.CurrentAllyTask;
                    for (int i = 0, size = evts.Count; i < size; i++)
                    {
                        var evt = evts[i];
                        var missile = _missilePool.Count == 0 ? new MissileTask(_sim, this) : _missilePool.Pop();
                        missile.Source = _sim.CurrentSourceTask;
                        missile.Ally = evt.Ally;
                        missile.Evts = new List<HealState> { evt };
                        _sim.SetAlly(evt.Ally);
                        _sim.ScheduleTask(missile, _sim.CurrentTimeMs + GetMissileTimeMs(evt.Ally));
                        _sim.MissilesInFlight.IncrementItem(Name, 1);
                        TryProcs(_missileFiredProcs, evt.Heal, evt.Heal);
                    }
                    _sim.SetAlly(ally);

                }
                else
                {
                    // A single missile carries all events, or just the base heal, and its travel
                    // time is measured to the current ally only.
                    var missile = _missilePool.Count == 0 ? new MissileTask(_sim, this) : _missilePool.Pop();
                    missile.Source = _sim.CurrentSourceTask;
                    missile.Ally = _sim.CurrentAllyTask;
                    if (_calculateOnImpact)
                        missile.BaseHeal = eventBaseHeal;
                    else
                        missile.Evts = evts;
                    _sim.ScheduleTask(missile, _sim.CurrentTimeMs + GetMissileTimeMs(_sim.CurrentAllyTask));
                    _sim.MissilesInFlight.IncrementItem(Name, 1);
                    // At impact-time calculation the heal is not known yet, so the missile-fired
                    // procs receive 0.
                    if (_calculateOnImpact)
                        TryProcs(_missileFiredProcs, 0, 0);
                    else
                        TryProcs(_missileFiredProcs, evts[0].Heal, evts[0].Heal);

                }
            }
            else
            {
                ExecuteHeal(evts);
            }
        }

        /// <summary>
        /// Speed takes priority over fixed time. Example: 30 yd at 20 yd/s gives 30/20×1000 = 1500
        /// ms. A null ally counts as 0 yd, which means instant arrival. Without either formula, the
        /// result is 0.
        /// </summary>
        public int GetMissileTimeMs(AllyTask ally)
        {
            var missileTime = 0;
            if (_funcMissileSpeed != -1)
            {
                var missileSpeed = _sim.ExecuteDoubleFormula(_funcMissileSpeed);
                if (missileSpeed == 0)
                    throw new ChillFormatException("Missile speed formula for " + Name + " returned 0. This is not allowed.");
                missileTime = Convert.ToInt32((ally?.DistanceYd ?? 0) / missileSpeed * 1000);
            }
            else if (_funcMissileTimeMs != -1)
                missileTime = _sim.ExecuteIntFormula(_funcMissileTimeMs);
            return missileTime;
        }

        /// <summary>
        /// When the JSON omits these formulas, each falls back to a default formula built from a
        /// player stat name.
        /// </summary>
        private int CreateCritHealFunction()
        {
            var json = Json.CritHealing ?? new FormulaJson { Formula = "TotalCritHealingMultiplier" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(Json.CritHealing), json);
        }

        private int CreateExtraCritHealFunction()
        {
            var json = Json.ExtraCritHealing ?? new FormulaJson { Formula = "TotalExtraCritHealingMultiplier" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(Json.ExtraCritHealing), json);
        }

        private int CreateCritChanceFunction()
        {
            var json = Json.CritChance ?? new FormulaJson { Formula = "TotalCriticalStrike" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(Json.CritChance), json);
        }

        private FightReportRow ReportRow()
        {
            // Keyed by the reporting actor, the current ally and this effect, so it needs SetAlly
            // to have run first.
            return _sim.Data.GetHealingRow(CurrentReportActorId(false), _sim.CurrentAllyTask.Id, Identifier.Id);
        }

        private void LogHeal(double heal, double over, bool crit)
        {
            LogEvent(new SpellHealEvent
            {
                Amount = Convert.ToInt32(heal),
                Overheal = Convert.ToInt32(over),
                Critical = crit
            }, -1, _sim.CurrentAllyTask.Id, IsPeriodic ? SpellTypes.Periodic : SpellTypes.Spell);
            // The last log entry gets a health summary attached. In tank mode this is the player's
            // health, and otherwise the current ally's health plus the overheal.
            if (_isTank)
            {
                var health = _sim.Player.Health();
                var max = _sim.Player.MaxHealth();
                _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / max:P2}";
            }
            else
            {
                var health = _sim.CurrentAllyTask.Health();
                var max = _sim.CurrentAllyTask.MaxHealth();
                _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / max:P2}, over: {over:F0}";
            } 
        }

        /// <summary>
        /// Mirrors LogHeal for negative heals, with no overheal in the summary.
        /// </summary>
        private void LogDamage(double dmg, bool crit)
        {
            LogEvent(new SpellDamageEvent
            {
                Amount = Convert.ToInt32(dmg),
                Critical = crit
            }, -1, _sim.CurrentAllyTask.Id, IsPeriodic ? SpellTypes.Periodic : SpellTypes.Spell);
            if (_isTank)
            {
                var health = _sim.Player.Health();
                var max = _sim.Player.MaxHealth();
                _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / max:P2}";
            }
            else
            {
                var health = _sim.CurrentAllyTask.Health();
                var max = _sim.CurrentAllyTask.MaxHealth();
                _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / max:P2}";
            }
        }
    }
}
