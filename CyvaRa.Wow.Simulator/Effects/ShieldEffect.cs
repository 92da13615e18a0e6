/*
 * Absorb shields placed on allies. The master instance built from JSON holds no absorb itself: its
 * Execute fans out over the target allies and delegates to one clone per (ally, source) pair,
 * created on demand and kept in _childInstances. A clone's Apply rolls for a crit, computes the
 * absorb amount, registers itself with the ally and schedules a RemoveShieldTask for when its
 * duration ends. AbsorbDamage uses up the amount and removes the shield once it reaches zero, and
 * RemoveInternal reports the unused remainder as overheal. Applied, absorbed and removed procs
 * read the amounts from the simulator's trigger heal values, and resetting the master also resets
 * every clone.
 */
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Log.Events;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ShieldEffect : BuffableEffectBase, IShield
    {
        public ShieldTypes ShieldType { get; private set; }
        public bool IsSingleUse { get; private set; }
        public double AmountRemaining { get { return _amountRemaining; } }
        public bool IsStagger { get { return Name == "Stagger"; } }
        public bool IsGuard { get { return Spell?.Json?.Id == 115295; } }
        public string CodeName { get { return Name; } }

        private int _funcCritChance;
        private int _funcAmount;
        private int _funcCritHealMultiplier;
        private int _funcExtraCritHealMultiplier;
        private int _funcDurationMs;

        /// <summary>
        /// Removal task scheduled at _finishMs; each clone gets its own task.
        /// </summary>
        private RemoveShieldTask _durationTask;
        /// <summary>
        /// _appliedMs and _finishMs are -1 while the shield is inactive.
        /// </summary>
        private int _appliedMs;
        private int _finishMs;

        private bool _crit;
        private Proc[] _appliedProcs;
        private Proc[] _removedProcs;
        private Proc[] _absorbProcs;

        private bool _init;

        /// <summary>
        /// Absorb left on the shield; it is 0 while inactive.
        /// </summary>
        private double _amountRemaining;

        private TargetModeInfo _targetInfo;

        /// <summary>
        /// Clones keyed by ally id in the low bits and source id shifted left by 30.
        /// </summary>
        private readonly Dictionary<ulong, ShieldEffect> _childInstances = new Dictionary<ulong, ShieldEffect>();
        private bool _isMaster;
        private bool _isTank;
        private FightReportRow _row;

        public ShieldEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone gets its own removal task; otherwise scheduling
        /// or cancelling it would also move the master's task. Reset then clears the live state
        /// copied from the master.
        /// </summary>
        private ShieldEffect Clone()
        {
            var clone = (ShieldEffect)MemberwiseClone();
            CloneBase(clone);
            clone._isMaster = false;
            clone._durationTask = new RemoveShieldTask(_sim, clone);
            clone.Reset();
            return clone;
        }


        protected override void OnInitialize()
        {
            _isTank = _sim.Character.SubSpec.IsTank();
            _isMaster = true;
            ShieldType = Json.ShieldType;
            IsSingleUse = Json.IsSingleUseShield;

            // When JSON leaves out these formulas, each falls back to a default total-stat
            // formula.
            _funcCritChance = CreateCritChanceFunction();
            _funcCritHealMultiplier = CreateCritHealFunction();
            _funcExtraCritHealMultiplier = CreateExtraCritHealFunction();


            _funcAmount = _sim.Parser
                .ParseDoubleFormula(Spell?.Json.Name, "Healing", Json.Healing, null, false, false);
            _funcDurationMs = _sim.Parser.
                ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec, null, null, null);

            _durationTask = new RemoveShieldTask(_sim, this);

            // Decides which allies the master fans out to on Execute.
            _targetInfo = TargetModeInfo.CreateForTarget(Spell, Json, _sim);

        }

        private int CreateCritChanceFunction()
        {
            var json = Json.CritChance;
            if (json == null)
            {
                json = new FormulaJson();
                json.Formula = "TotalCriticalStrike";
            }

            return _sim.Parser.ParseDoubleFormula(Spell?.Name, "CritChance", json, null, false, false);
        }

        private int CreateCritHealFunction()
        {
            var json = Json.CritHealing;
            if (json == null)
            {
                json = new FormulaJson();
                json.Formula = "TotalCritHealingMultiplier";
            }

            return _sim.Parser.ParseDoubleFormula(Spell?.Name, "CritHealing", json, null, false, false);
        }

        private int CreateExtraCritHealFunction()
        {
            var json = Json.ExtraCritHealing;
            if (json == null)
            {
                json = new FormulaJson();
                json.Formula = "TotalExtraCritHealingMultiplier";
            }

            return _sim.Parser.ParseDoubleFormula(Spell?.Name, "ExtraCritHealing", json, null, false, false);
        }

        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.ShieldApplied: AddProc(proc, ref _appliedProcs); break;
                case ProcTriggerTypes.ShieldRemoved: AddProc(proc, ref _removedProcs); break;
                case ProcTriggerTypes.ShieldAbsorbed: AddProc(proc, ref _absorbProcs); break;
                default: throw new ChillFormatException("The specified proc trigger type is not implemented for shield effects: " + type);
            }
        }

        /// <summary>
        /// Sets the trigger heal, effective heal and spell values before each proc and restores
        /// them afterwards, as ResourceEffect does.
        /// </summary>
        private void TryProcs(Proc[] procs, double heal, double effective)
        {
            if (procs == null) return;

            double oldHeal = _sim.TriggerHealValue;
            double oldEff = _sim.TriggerEffHealValue;
            SpellAction oldSpell = _sim.TriggerSpellValue;

            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerHealValue = heal;
                _sim.TriggerEffHealValue = effective;
                _sim.TriggerSpellValue = Spell;
                procs[i].TryEffects(null, this, Identifier.Name);

                _sim.TriggerHealValue = oldHeal;
                _sim.TriggerEffHealValue = oldEff;
                _sim.TriggerSpellValue = oldSpell;
            }
        }

        protected override void OnReset()
        {
            base.OnReset();

            // Only the master walks _childInstances; clones share the master's dictionary through
            // the shallow copy but skip this step.
            if (_isMaster)
            {
                foreach (var effect in _childInstances.Values)
                {
                    effect.Reset();
                }
            }

            _appliedMs = -1;
            _finishMs = -1;
            _amountRemaining = 0;
            _crit = false;
            _row = null;
            _durationTask.Reset();

            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_absorbProcs);
                Proc.SortProcs(_appliedProcs);
                Proc.SortProcs(_removedProcs);
            }
        }

        /// <summary>
        /// Example key: ally id 5 with source player id 2 gives 5 | (2 &lt;&lt; 30) = 2147483653.
        /// Source and AllyTarget are set only when the clone is first created.
        /// </summary>
        private ShieldEffect GetAllyShield(PetInstanceTask source, AllyTask ally)
        {
            int sourceId = source == null ? _sim.Player.Id : source.Id;
            ulong key = ((ulong)(uint)(ally.Id)) | (((ulong)(uint)sourceId) << 30);

            if (!_childInstances.TryGetValue(key, out var effect))
            {
                effect = _childInstances[key] = this.Clone();
                effect.Source = source;
                effect.AllyTarget = ally;
            }

            return effect;
        }

        public override void Execute()
        {
            // The master never applies a shield itself; each target ally gets the clone for the
            // current source.
            if (_isMaster)
            {
                _targetInfo.ForEachAlly(_sim.CurrentAllyTask,
                    (ally) => GetAllyShield(_sim.CurrentSourceTask, ally).Execute());
                return;
            }

            base.Execute();
        }

        protected override void OnExecute()
        {
            Apply();
        }


        /// <summary>
        /// Refreshing an active shield first removes the old one without removed procs. On the buff
        /// row, CritTotal counts refreshes and NormalTotal counts fresh applications.
        /// </summary>
        public void Apply()
        {
            if (IsActive)
            {
                RemoveInternal(false, true);

                if (IsReportEnabled)
                {
                    ReportRow.CritTotal++;
                }
            }
            else if (IsReportEnabled)
            {
                ReportRow.NormalTotal++;
            }

            IsActive = true;
            // The roll is drawn before the chance is evaluated, and a roll at or below the chance
            // is a crit.
            var chance = _sim.Rng.NextDouble();

            // FormulaEffect is set only while this effect's formulas run and is cleared right
            // after.
            _sim.FormulaEffect = this;
            var chanceToCrit = _sim.ExecuteDoubleFormula(_funcCritChance);
            _sim.FormulaEffect = null;

            _crit = chance <= chanceToCrit;

            _sim.FormulaEffect = this;
            double heal = _sim.ExecuteDoubleFormula(_funcAmount);
            _sim.FormulaEffect = null;

            if (_crit)
            {
                double m;
                if (_sim.CurrentSourceTask == null)
                {
                    _sim.FormulaEffect = this;
                    // For a player source the multiplier is 1 + (2c − 1)·e. For example, c = 1.05
                    // and e = 1.1 give 1 + 1.1·1.1 = 2.21; pet sources use a flat 2.
                    m = 1 + ((2 * _sim.ExecuteDoubleFormula(_funcCritHealMultiplier) - 1)
                                          * _sim.ExecuteDoubleFormula(_funcExtraCritHealMultiplier));
                    _sim.FormulaEffect = null;
                }
                else
                {
                    m = 2;
                }
                heal *= m;
            }

            _amountRemaining = heal;
            AllyTarget.AddShield(this);
            _appliedMs = _sim.CurrentTimeMs;
            // The removal task fires at _finishMs and is cancelled if the shield is removed
            // earlier.
            _finishMs = _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcDurationMs);
            _sim.ScheduleTask(_durationTask, _finishMs);

            if (IsReportEnabled)
            {
                int iHeal = Convert.ToInt32(heal);
                var sourceId = CurrentReportActorId(true);
                var row = _sim.Data.GetHealingRow(sourceId, AllyTarget.Id, Identifier.Id);
                row.Hit++;
                row.Total += iHeal;
                if (_crit)
                {
                    row.Crit++;
                    row.CritTotal += iHeal;

                    // A minimum of 0 is treated as unset, so the first crit always sets it.
                    if (iHeal < row.CritMin || row.CritMin == 0)
                    {
                        row.CritMin = iHeal;
                    }

                    if (iHeal > row.CritMax)
                    {
                        row.CritMax = iHeal;
                    }
                }
                else
                {
                    row.Normal++;
                    row.NormalTotal += iHeal;

                    if (iHeal < row.NormalMin || row.NormalMin == 0)
                    {
                        row.NormalMin = iHeal;
                    }

                    if (iHeal > row.NormalMax)
                    {
                        row.NormalMax = iHeal;
                    }
                }

                // The buff row's Hit counts every application.
                ReportRow.Hit++;
            }

            if (_sim.IsLoggingEnabled)
            {
                var playerHealth = _sim.Player.Health();
                var playerMaxHealth = _sim.Player.MaxHealth();

                LogInfoEvent("+Shield", heal.ToString("F0")
                    + " remaining, Health: " + playerHealth.ToString("F0") + ", " + (playerHealth / playerMaxHealth).ToString("P2"), -1, 0);
            }
            TryProcs(_appliedProcs, heal, heal);
        }

        public void Remove()
        {
            RemoveInternal(false);
        }

        /// <summary>
        /// fromExecute is true when the removal task itself calls this, so there is nothing to
        /// cancel. noProcs suppresses removed procs during a refresh.
        /// </summary>
        private void RemoveInternal(bool fromExecute, bool noProcs = false)
        {
            if (!IsActive) return;

            if (!fromExecute)
            {
                _sim.CancelTask(_durationTask);
            }

            double remaining = AmountRemaining;

            // Unused absorb is reported as overheal.
            if (IsReportEnabled)
            {
                int iRemaining = Convert.ToInt32(remaining);
                var row = _sim.Data.GetHealingRow(CurrentReportActorId(true), AllyTarget.Id, Identifier.Id);
                row.OverhealTotal += iRemaining;
                if (_crit)
                {
                    row.CritOverhealTotal += iRemaining;
                }
                else
                {
                    row.NormalOverhealTotal += iRemaining;
                }

                if (IsReportEnabled && _appliedMs != -1)
                {
                    // Uptime in ms from application to removal is added to the buff row.
                    ReportRow.Total += _sim.CurrentTimeMs - _appliedMs;
                }
            }
            IsActive = false;
            _amountRemaining = 0;
            _crit = false;
            _appliedMs = -1;
            _finishMs = -1;
            AllyTarget.RemoveShield(this);
            if (!noProcs)
            {
                TryProcs(_removedProcs, remaining, remaining);
            }
            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent("-Shield", remaining.ToString("F0") + " remaining", -1, 0);
            }
        }

        /// <summary>
        /// Absorbs up to the remaining amount and returns it; the caller subtracts it from the
        /// damage. For example, with 300 remaining, 1000 damage returns 300 and leaves 0. The
        /// absorbed amount counts as healing for both the simulator and the ally.
        /// </summary>
        public double AbsorbDamage(double dmg)
        {
            var abs = Math.Min(dmg, AmountRemaining);
            _amountRemaining -= abs;
            TryProcs(_absorbProcs, abs, abs);

            _sim.Healing += abs;
            AllyTarget.Healing += abs;

            if (IsReportEnabled)
            {
                int iAbs = Convert.ToInt32(abs);
                // Only for tanks is the absorbed amount reported to the boss's row.
                if (_isTank)
                {
                    var nopeRow = _sim.Data.GetNopeRow(_sim.BossNpcTask.Id, Identifier.Id);
                    nopeRow.Total += iAbs;
                    nopeRow.Hit++;

                    if (_crit)
                    {
                        nopeRow.Crit++;
                        nopeRow.CritTotal += iAbs;
                    }
                }
            }

            if (_sim.IsLoggingEnabled)
            {
                LogHeal((int)abs);
            }

            // Math.Min returns exactly the remainder when damage covers it, so the subtraction
            // reaches exactly 0 and the shield is removed, firing removed procs with 0 remaining.
            if (AmountRemaining == 0)
            {
                RemoveInternal(false);
            }

            return abs;
        }

        private void LogHeal(int heal)
        {
            // The source is the clone's pet when set, otherwise the player.
            LogEvent(new SpellHealEvent { Amount = heal, Critical = _crit },
                Source?.Identifier.Id ?? _sim.Player.Id, AllyTarget.Id, SpellTypes.None, null);
        }

        /// <summary>
        /// One buff row per ally and identifier, fetched lazily after each reset.
        /// </summary>
        private FightReportRow ReportRow
        {
            get
            {
                if (_row == null)
                {
                    _row = _sim.Data.GetBuffRow(AllyTarget.Id, Identifier.Id);
                }
                return _row;
            }
        }

        /// <summary>
        /// Runs at the shield's end time. It swaps in the clone's slot, source and ally, removes
        /// the shield, then restores the simulator's previous state.
        /// </summary>
        private class RemoveShieldTask : WowSimulatorTask
        {
            private ShieldEffect _effect;

            public RemoveShieldTask(WowSimulator sim, ShieldEffect effect)
                : base(sim)
            {
                _effect = effect;
                _unpredictable = true;
            }

            public override void OnExecute()
            {
                var oldSourceTask = _sim.CurrentSourceTask;
                var oldNpcTask = _sim.CurrentNpcTask;
                var oldAllyTask = _sim.CurrentAllyTask;
                var oldSlot = _sim.SpellSlotValue;

                _sim.SpellSlotValue = _effect._slot;
                _sim.SetSource(_effect.Source, true);
                _sim.SetAlly(_effect.AllyTarget);

                _effect.RemoveInternal(true);

                _sim.SetSource(oldSourceTask, false);
                _sim.SetTarget(oldNpcTask);
                _sim.SetAlly(oldAllyTask);
                _sim.SpellSlotValue = oldSlot;
            }

            public override void Reset()
            {
            }
        }
    }
}
