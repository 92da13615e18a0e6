/*
 * Deals damage to one or more NPC targets. CalculateDamage rolls miss, damage, crit and block for
 * each target chosen by the target-mode info. ExecuteDamage adds the amounts to the simulator and
 * target totals, updates the report row, logs, and fires hit or crit procs. DoDamage runs this at
 * once, or schedules pooled MissileTask objects that either carry the precomputed results or roll
 * them when they land. Simulator context such as the current source, target, slot and trigger
 * values is saved and restored around each step that changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class DamageEffect : DamageEffectBase
    {
        private int _funcCritChance;
        private CritChanceTypes _critChanceType;
        private int _funcMissChance;
        private int _funcDamage;
        private int _funcCritDamageMultiplier;
        private int _funcExtraCritDamageMultiplier;
        /// <summary>
        /// When true, rolls happen when the missile lands rather than at cast. It is only set when
        /// a missile speed or time formula exists.
        /// </summary>
        private bool _calculateOnImpact;
        /// <summary>
        /// With precomputed results, each target gets its own missile and its own flight time
        /// instead of one missile to the current target.
        /// </summary>
        private bool _distinctMissiles;
        /// <summary>
        /// Divides each target's damage by the number of targets rolled, misses included; for
        /// example, 900 over three targets gives 300 each.
        /// </summary>
        private bool _splitDamage;
        private TargetModeInfo _targetInfo;
        private Proc[] _hitProcs;
        private Proc[] _critProcs;
        private Proc[] _missileFiredProcs;
        private bool _init;
        /// <summary>
        /// Blocking applies only when the JSON allows it and the character's sub-spec is a tank.
        /// </summary>
        private bool _canBeBlocked;
        /// <summary>
        /// Selects the periodic spell type for logged damage events.
        /// </summary>
        public bool IsPeriodic;

        /// <summary>
        /// Per-target result of one damage roll, built by CalculateDamage and used by
        /// ExecuteDamage, possibly after a missile flight.
        /// </summary>
        private class DamageState
        {
            public NpcTask Target;
            public double Dmg;
            /// <summary>
            /// Damage before crit, block and split scaling, passed to procs and ignore-damage
            /// effects.
            /// </summary>
            public double BaseDmg;
            public bool IsMiss;
            public bool IsCrit;
            public double Blocked;
        }

        public int DamageFunc
        {
            get
            {
                return _funcDamage;
            }
        }

        /// <summary>
        /// -1 means no formula. At most one of the two is set, and missile speed takes precedence
        /// in OnInitialize.
        /// </summary>
        private int _funcMissileTimeMs = -1;
        private int _funcMissileSpeed = -1;

        /// <summary>
        /// Missile tasks return here after impact, and DoDamage reuses them before it creates new
        /// ones.
        /// </summary>
        private readonly Stack<MissileTask> _missilePool = new Stack<MissileTask>();
        /// <summary>
        /// Scheduled task for a projectile in flight. It holds the source, the target, and either
        /// precomputed results or a base damage for impact-time rolls.
        /// </summary>
        private class MissileTask : WowSimulatorTask
        {
            private DamageEffect _effect;
            public PetInstanceTask Source;
            public NpcTask Target;
            public List<DamageState> Evts;
            public double BaseDamage;

            public MissileTask(WowSimulator sim, DamageEffect effect)
                : base(sim)
            {
                _effect = effect;
                _unpredictable = false;
            }

            public override void Execute()
            {
                // The in-flight counter is decremented before the validity check, so a missile
                // whose target is no longer valid still stops counting as in flight.
                _sim.MissilesInFlight.IncrementItem(_effect.Name, -1);

                if (!Target.IsValid()) return;

                base.Execute();
            }

            public override void OnExecute()
            {
                // The task runs later than the cast, so the current context is saved and replaced
                // with the source, target and slot captured at launch.
                var sourceBak = _sim.CurrentSourceTask;
                var targetBak = _sim.CurrentNpcTask;
                var slotBak = _sim.SpellSlotValue;
                _sim.SetSource(Source, false);
                _sim.SetTarget(Target);
                _sim.SpellSlotValue = _effect._slot;

                var bakDist = Target.DistanceYd;
                // The target's distance is set to the attack range while damage is applied and
                // restored afterwards.
                Target.SetDistance(_sim.AttackRangeYd);
                if (_effect._calculateOnImpact)
                {
                    var evts = _effect.CalculateDamage(BaseDamage);

                    if (evts.Count > 0)
                    {
                        _effect.ExecuteDamage(evts);
                    }
                }
                else
                {
                    _effect.ExecuteDamage(Evts);
                }

                Target.SetDistance(bakDist);
                _sim.SetSource(sourceBak, false);
                _sim.SetTarget(targetBak);
                _sim.SpellSlotValue = slotBak;

                // The task returns itself to the pool only after the context is restored, so the
                // next DoDamage can reuse it.
                _effect._missilePool.Push(this);
            }

            public override void Reset()
            {
                // We call SetSource in OnExecute
            }
        }

        public DamageEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _critChanceType = Json.CritChanceType;
            _splitDamage = Json.SplitsDamage;
            _canBeBlocked = Json.CanBeBlocked && _sim.Character.SubSpec.IsTank();
            _targetInfo = TargetModeInfo.Create(Spell, Json, _funcMaxTargets, _funcRadiusYd, _sim);
            _funcCritChance = CreateCritChanceFunction();
            _funcCritDamageMultiplier = CreateCritDamageFunction();
            _funcExtraCritDamageMultiplier = CreateExtraCritDamageFunction();
            _funcDamage = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(EffectJson.Damage), Json.Damage);
            _funcMissChance = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(EffectJson.MissChance), Json.MissChance);
            // Missile settings, including impact-time rolls and distinct missiles, are read only
            // when a speed or a fixed time is given; otherwise damage is instant.
            if (Json.MissileSpeed != null)
            {
                _funcMissileSpeed = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(EffectJson.MissileSpeed), Json.MissileSpeed);
                _calculateOnImpact = Json.CalculateOnImpact;
                _distinctMissiles = Json.DistinctMissiles;
            }
            else if (Json.MissileTimeSec != null)
            {
                _funcMissileTimeMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, nameof(EffectJson.MissileTimeSec), Json.MissileTimeSec);
                _calculateOnImpact = Json.CalculateOnImpact;
                _distinctMissiles = Json.DistinctMissiles;
            }
        }

        /// <summary>
        /// Only the MissileFired trigger type is accepted here; any other type throws.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            if (type == ProcTriggerTypes.MissileFired)
            {
                AddProc(proc, ref _missileFiredProcs);
            }
            else
            {
                throw new ChillFormatException("The specified proc trigger type is not implemented for damage effects: " + type);
            }
        }

        /// <summary>
        /// A proc can be registered for hits, crits or both. ExecuteDamage uses exactly one list
        /// per target, so a crit fires only the crit procs.
        /// </summary>
        public void AddProc(Proc proc, bool hits, bool crits)
        {
            if (hits)
            {
                AddProc(proc, ref _hitProcs);
            }

            if (crits)
            {
                AddProc(proc, ref _critProcs);
            }
        }

        private void TryProcs(Proc[] procs, double dmg, double baseDmg)
        {
            if (procs == null) return;

            // Remember trigger values
            var triggerDamageValueBak = _sim.TriggerDamageValue;
            var triggerBaseDamageValueBak = _sim.TriggerBaseDamageValue;
            var triggerSpellValueBak = _sim.TriggerSpellValue;

            // Trigger values are set before and restored after every single proc, so one proc
            // changing them does not affect the next proc or the caller.
            for (int i = 0; i < procs.Length; i++)
            {
                // Set trigger values
                _sim.TriggerDamageValue = dmg;
                _sim.TriggerBaseDamageValue = baseDmg;
                _sim.TriggerSpellValue = Spell;

                procs[i].TryEffects(null, this, Identifier?.Name);

                // Restore trigger values
                _sim.TriggerDamageValue = triggerDamageValueBak;
                _sim.TriggerBaseDamageValue = triggerBaseDamageValueBak;
                _sim.TriggerSpellValue = triggerSpellValueBak;
            }
        }

        protected override void OnExecute()
        {
            // A base damage of zero tells CalculateDamage to evaluate the damage formula itself.
            DoDamage(0);
        }

        private List<DamageState> CalculateDamage(double eventBaseDmg)
        {
            var evts = new List<DamageState>();

            // Targets come from the target-mode info relative to the current NPC. An empty result
            // makes DoDamage return without any effect.
            foreach (NpcTask target in _targetInfo.GetNpcs(_sim.CurrentNpcTask))
            {
                var evt = new DamageState { Target = target };
                evts.Add(evt);

                // One roll serves both checks: the top missChance share of the range misses, and
                // with the Hit crit type the crit threshold is scaled by (1 - missChance). For
                // example, with miss 0.1 and crit 0.3, rand above 0.9 misses and rand at or below
                // 0.27 crits.
                double rand = _sim.Rng.NextDouble();
                double missChance = target.DisableMiss ? 0d : _sim.ExecuteDoubleFormula(_funcMissChance);
                if (missChance > 0 && rand > (1 - missChance))
                {
                    evt.IsMiss = true;
                }
                else
                {
                    // Calculate damage
                    if (eventBaseDmg == 0)
                    {
                        // FormulaEffect points formula evaluation at this effect only for the
                        // duration of the call and is cleared right after.
                        _sim.FormulaEffect = this;
                        evt.Dmg = _sim.ExecuteDoubleFormula(_funcDamage);
                        _sim.FormulaEffect = null;
                    }
                    else
                    {
                        // A nonzero base damage from the caller replaces the damage formula.
                        evt.Dmg = eventBaseDmg;
                    }

                    evt.BaseDmg = evt.Dmg;

                    // Calculate critical hit
                    _sim.FormulaEffect = this;
                    double critChance = _sim.ExecuteDoubleFormula(_funcCritChance);
                    _sim.FormulaEffect = null;

                    if (_critChanceType == CritChanceTypes.Hit)
                    {
                        evt.IsCrit = rand <= (critChance * (1 - missChance));
                    }
                    else
                    {
                        evt.IsCrit = rand <= critChance;
                    }

                    // Low-variance mode scales damage by the expected crit value instead of the
                    // rolled crit; for example, crit chance 0.25 with multiplier 2 gives 1.25
                    // times the damage. IsCrit is still set from the roll for reporting and procs,
                    // and no block is rolled.
                    if (_sim.IsLowVariance)
                    {
                        double critMultiplier = 2;
                        // When no source task is set, the multiplier is 1 + (2m - 1) * e from the
                        // crit formulas; m = 1.1 and e = 1 gives 2.2. A set source task uses a
                        // flat 2.
                        if (_sim.CurrentSourceTask == null)
                        {
                            _sim.FormulaEffect = this;
                            critMultiplier = 1 + ((2 * _sim.ExecuteDoubleFormula(_funcCritDamageMultiplier) - 1) * _sim.ExecuteDoubleFormula(_funcExtraCritDamageMultiplier));
                            _sim.FormulaEffect = null;
                        }

                        // Crit chance is clamped to 0..1 so the factor stays between 1 and the
                        // multiplier.
                        critChance = Math.Max(Math.Min(critChance, 1.0), 0.0);
                        evt.Dmg *= (1 - critChance) + critMultiplier * critChance;
                    }
                    else
                    {
                        if (evt.IsCrit)
                        {
                            // Same multiplier rule as low-variance mode: the formulas apply when
                            // no source task is set, and a flat 2 applies otherwise.
                            if (_sim.CurrentSourceTask == null)
                            {
                                _sim.FormulaEffect = this;
                                evt.Dmg *= 1 + ((2 * _sim.ExecuteDoubleFormula(_funcCritDamageMultiplier) - 1) * _sim.ExecuteDoubleFormula(_funcExtraCritDamageMultiplier));
                                _sim.FormulaEffect = null;
                            }
                            else
                            {
                                evt.Dmg *= 2;
                            }
                        }

                        // A 7.5% roll removes 30% of the damage and records it as blocked; for
                        // example, 1000 becomes 700 with 300 blocked.
                        if (_canBeBlocked && _sim.Rng.NextDouble() <= 0.075)
                        {
                            evt.Blocked = evt.Dmg * 0.3;
                            evt.Dmg *= 0.7;
                        }
                    }
                }
            }

            if (_splitDamage)
            {
                foreach (var evt in evts)
                {
                    evt.Dmg /= evts.Count;
                }
            }

            return evts;
        }

        private void ExecuteDamage(List<DamageState> evts)
        {
            // Each target is made current in turn so the report row and the log refer to it. The
            // original current NPC is restored at the end.
            var source = _sim.CurrentNpcTask;
            foreach (var evt in evts)
            {
                var target = evt.Target;
                // Targets that died before the damage landed are skipped and not counted as hits.
                if (target.IsDead) continue;

                // When the target has ignore-damage effects, the damage is handed to them instead
                // of being added to totals, report sums or the damage log. Hit and crit counts and
                // procs still happen.
                bool ignoreDamageEffect = target.IgnoreDamageEffects.Count > 0;

                _sim.SetTarget(target);

                FightReportRow row = null;
                if (IsReportEnabled)
                {
                    row = ReportRow();
                }

                if (IsReportEnabled)
                {
                    // Every live target counts as a hit attempt, misses included.
                    row.Hit++;
                }

                if (evt.IsMiss)
                {
                    if (IsReportEnabled)
                    {
                        row.Miss++;
                    }

                    if (_sim.IsLoggingEnabled)
                    {
                        LogMiss(false);
                    }
                }
                else
                {
                    // Deal damage
                    if (!ignoreDamageEffect)
                    {
                        _sim.Damage += evt.Dmg;
                        target.Damage += evt.Dmg;
                    }

                    if (IsReportEnabled)
                    {
                        // Report sums use rounded integer damage. A min of 0 is treated as unset,
                        // so the first recorded value becomes the min.
                        int damage = Convert.ToInt32(evt.Dmg);

                        if (!ignoreDamageEffect)
                        {
                            row.Total += damage;
                        }

                        if (evt.IsCrit)
                        {
                            row.Crit++;

                            if (!ignoreDamageEffect)
                            {
                                row.CritTotal += damage;
                                if (damage < row.CritMin || row.CritMin == 0)
                                {
                                    row.CritMin = damage;
                                }

                                if (damage > row.CritMax)
                                {
                                    row.CritMax = damage;
                                }
                            }
                        }
                        else
                        {
                            row.Normal++;
                            if (!ignoreDamageEffect)
                            {
                                row.NormalTotal += damage;
                                if (damage < row.NormalMin || row.NormalMin == 0)
                                {
                                    row.NormalMin = damage;
                                }

                                if (damage > row.NormalMax)
                                {
                                    row.NormalMax = damage;
                                }
                            }
                        }
                    }

                    if (ignoreDamageEffect)
                    {
                        // Ignore damage (e.g. Mage's Shield)
                        foreach (var ignoreDmgEffect in target.IgnoreDamageEffects)
                        {
                            ignoreDmgEffect.Ignore(this, evt.Dmg, evt.BaseDmg, evt.IsCrit, false);
                        }
                    }
                    else
                    {
                        // Log damage
                        if (_sim.IsLoggingEnabled)
                        {
                            LogDamage(evt.Dmg, evt.IsCrit, evt.Blocked);
                        }
                    }

                    // Proc handling
                    var procs = evt.IsCrit ? _critProcs : _hitProcs;
                    TryProcs(procs, evt.Dmg, evt.BaseDmg);
                }
            }

            _sim.SetTarget(source);
        }

        public void DoDamage(double eventBaseDmg)
        {
            // Stays null when results are rolled on impact.
            List<DamageState> evts = null;

            if (!_calculateOnImpact)
            {
                // Precomputed rolls happen at cast time. If no targets were rolled, nothing fires,
                // not even missile procs.
                evts = CalculateDamage(eventBaseDmg);

                if (evts.Count == 0)
                {
                    return;
                }
            }

            if (_funcMissileSpeed != -1 || _funcMissileTimeMs != -1)
            {
                // A missile needs a current NPC to fly to; without one the cast does nothing.
                if (_sim.CurrentNpcTask == null)
                {
                    return;
                }

                // Distinct missiles send one missile per target, each timed to that target's
                // distance and carrying only that target's result.
                if (_distinctMissiles && !_calculateOnImpact)
                {
                    var targetBak = _sim.CurrentNpcTask;
                    for (int i = 0; i < evts.Count; i++)
                    {
                        var evt = evts[i];

                        var missileTask = _missilePool.Count == 0 ? new MissileTask(_sim, this) : _missilePool.Pop();
                        missileTask.Source = _sim.CurrentSourceTask;
                        missileTask.Target = evt.Target;
                        missileTask.Evts = new List<DamageState> { evt };
                        // Each target is made current while its flight time and missile-fired
                        // procs are computed, and the original target is restored after the loop.
                        _sim.SetTarget(evt.Target);
                        _sim.ScheduleTask(missileTask, _sim.CurrentTimeMs + GetMissileTimeMs(evt.Target));

                        // MissilesInFlight is counted per effect name and decremented when the
                        // task executes.
                        _sim.MissilesInFlight.IncrementItem(Name, 1);

                        // Null is used as the target parameter to TryEffects because the original target may not exist at proc-time
                        TryProcs(_missileFiredProcs, evt.Dmg, evt.BaseDmg);
                    }

                    _sim.SetTarget(targetBak);
                }
                else
                {
                    var missileTask = _missilePool.Count == 0 ? new MissileTask(_sim, this) : _missilePool.Pop();
                    missileTask.Source = _sim.CurrentSourceTask;
                    missileTask.Target = _sim.CurrentNpcTask;
                    // Impact-time missiles carry only the base damage. Results are rolled when the
                    // task runs, against the targets found from the missile's target at that time.
                    if (_calculateOnImpact)
                    {
                        missileTask.BaseDamage = eventBaseDmg;
                    }
                    else
                    {
                        missileTask.Evts = evts;
                    }

                    _sim.ScheduleTask(missileTask, _sim.CurrentTimeMs + GetMissileTimeMs(_sim.CurrentNpcTask));
                    _sim.MissilesInFlight.IncrementItem(Name, 1);

                    // Null is used as the target parameter to TryEffects because the original target may not exist at proc-time
                    if (_calculateOnImpact)
                    {
                        // Missile-fired procs see zero damage here because nothing has been rolled
                        // yet. Otherwise they see the first target's result.
                        TryProcs(_missileFiredProcs, 0, 0);
                    }
                    else
                    {
                        TryProcs(_missileFiredProcs, evts[0].Dmg, evts[0].BaseDmg);
                    }
                }
            }
            else
            {
                // With no missile formula, damage is applied immediately.
                ExecuteDamage(evts);
            }
        }

        /// <summary>
        /// In speed mode, time is distance / speed converted to ms, so 30 yd at 20 yd/s gives 1500
        /// ms. A null target counts as distance 0, and a speed of 0 throws. In fixed-time mode the
        /// ms formula is evaluated, and with neither mode the time is 0.
        /// </summary>
        public int GetMissileTimeMs(NpcTask target)
        {
            int missileTimeMs = 0;
            if (_funcMissileSpeed != -1)
            {
                var missileSpeed = _sim.ExecuteDoubleFormula(_funcMissileSpeed);
                if (missileSpeed == 0)
                {
                    throw new ChillFormatException("Missile speed formula for " + Name + " returned 0. This is not allowed.");
                }
                missileTimeMs = System.Convert.ToInt32(((target?.DistanceYd ?? 0d) / missileSpeed) * 1000);
            }
            else if (_funcMissileTimeMs != -1)
            {
                missileTimeMs = _sim.ExecuteIntFormula(_funcMissileTimeMs);
            }

            // For Fury warriors the flight time is capped at 750 ms.
            if (_sim.Character.SubSpec == SubSpecs.WarriorFury)
            {
                missileTimeMs = Math.Min(missileTimeMs, 750);
            }

            return missileTimeMs;
        }

        protected override void OnReset()
        {
            base.OnReset();

            // The proc lists are sorted only on the first reset.
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_critProcs);
                Proc.SortProcs(_hitProcs);
                Proc.SortProcs(_missileFiredProcs);
            }
        }

        private int CreateCritDamageFunction()
        {
            // Without a CritDamage formula the multiplier defaults to the
            // TotalCritDamageMultiplier formula. The extra multiplier and the crit chance below
            // default the same way.
            var json = Json.CritDamage ?? new FormulaJson { Formula = "TotalCritDamageMultiplier" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(EffectJson.CritDamage), json);
        }

        private int CreateExtraCritDamageFunction()
        {
            var json = Json.ExtraCritDamage ?? new FormulaJson { Formula = "TotalExtraCritDamageMultiplier" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(EffectJson.ExtraCritDamage), json);
        }

        private int CreateCritChanceFunction()
        {
            var json = Json.CritChance ?? new FormulaJson { Formula = "TotalCriticalStrike" };
            return _sim.Parser.ParseDoubleFormula(Spell?.Name, nameof(EffectJson.CritChance), json);
        }

        private FightReportRow ReportRow()
        {
            // The row is keyed by the reporting actor, the first unit id of the current NPC and
            // the effect identifier, so the current target must already be set.
            return _sim.Data.GetDamageRow(CurrentReportActorId(), _sim.NpcToFirstUnitId[_sim.CurrentNpcTask.NpcId], Identifier.Id);
        }

        private void LogMiss(bool multi)
        {
            LogEvent(new SpellMissEvent { Multistrike = multi, MissType = SpellMissEnum.Miss });
        }

        private void LogDamage(double dmg, bool crit, double blocked)
        {
            // Amounts are rounded to integers. When the blocked amount is positive, it is also
            // passed as text such as "300 blocked".
            LogEvent(new SpellDamageEvent
            {
                Amount = Convert.ToInt32(dmg),
                Critical = crit,
                Blocked = Convert.ToInt32(blocked),
            },
            -1,
            -1,
            IsPeriodic ? SpellTypes.Periodic : SpellTypes.Spell,
            blocked > 0 ? blocked.ToString("F0") + " blocked" : null);
        }
    }
}
