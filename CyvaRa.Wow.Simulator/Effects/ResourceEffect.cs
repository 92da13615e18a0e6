/*
 * Adds a formula-computed amount of the configured resource to each unit picked by the unit mode.
 * A non-null unit is a pet and gets power directly. A null unit stands for the player, whose
 * alternate power is changed when the resource matches the player's alternate power type, and
 * whose primary power is changed otherwise. After each change the gain or consume proc list is
 * tried with the absolute amount, and the simulator's source and NPC target are put back. Player
 * gains feed a lazily fetched resource report row in thousandths, with the lost part kept apart.
 * Procs are registered through AddProc, and the first reset sorts each list once.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ResourceEffect : SpellEffectBase
    {
        private PowerTypes _resource;
        /// <summary>
        /// Parser handle for the amount formula, evaluated once per execution by
        /// ExecuteDoubleFormula.
        /// </summary>
        private int        _funcAmount;
        private UnitModes  _unitMode;
        private HashSet<string> _unitNames;
        /// <summary>
        /// Set only in PetConditional mode; in other modes it keeps its default of 0 and is passed
        /// to GetUnitModeUnits as is.
        /// </summary>
        private int        _unitPetCondFunc;

        /// <summary>
        /// These four lists stay null until AddProc fills them, and TryProcs skips a null list.
        /// </summary>
        private Proc[] _consumePowerProcs;
        private Proc[] _gainPowerProcs;
        private Proc[] _consumeAltPowerProcs;
        private Proc[] _gainAltPowerProcs;

        /// <summary>
        /// Makes the proc sorting in OnReset happen on the first reset only.
        /// </summary>
        private bool       _init;
        /// <summary>
        /// Cached report row, cleared on every reset and refetched on next use.
        /// </summary>
        private FightReportRow _row;

        public ResourceEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            Identifier.PowerType = Json.Resource;
            _resource = Json.Resource;
            _funcAmount = _sim.Parser
                .ParseDoubleFormula(Spell?.Json.Name, "ResourceAmount", Json.ResourceAmount, null, false, false);
            _unitMode = Json.Unit;
            _unitNames = Json.UnitNames;
            // The pet condition formula is parsed only when the unit mode needs it.
            if (_unitMode == UnitModes.PetConditional)
            {
                _unitPetCondFunc = _sim.Parser.ParseBooleanFormula(Spell?.Json.Name, "UnitPetCondition", Json.UnitPetCondition, false);
            }
        }

        /// <summary>
        /// Routes a proc to one of the four lists by trigger type; any other type throws, so an
        /// unsupported trigger fails while the effect is being set up.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.PowerConsumed:      AddProc(proc, ref _consumePowerProcs); break;
                case ProcTriggerTypes.AlternatePowerConsumed: AddProc(proc, ref _consumeAltPowerProcs); break;
                case ProcTriggerTypes.PowerGained:        AddProc(proc, ref  _gainPowerProcs); break;
                case ProcTriggerTypes.AlternatePowerGained:   AddProc(proc, ref _gainAltPowerProcs); break;
                default: throw new ChillFormatException("The specified proc trigger type is not implemented for spell resource effects: " + type);
            }
        }

        /// <summary>
        /// Before each proc, sets the trigger power and spell values and restores them afterwards.
        /// A proc that overwrites them therefore cannot change what the next proc or the caller
        /// sees.
        /// </summary>
        private void TryProcs(Proc[] procs, double power)
        {
            if (procs == null) return;

            double oldPr = _sim.TriggerPowerValue;
            var oldS = _sim.TriggerSpellValue;

            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerPowerValue = power;
                _sim.TriggerSpellValue = Spell;
                procs[i].TryEffects(null, this, Identifier.Name);

                _sim.TriggerPowerValue = oldPr;
                _sim.TriggerSpellValue = oldS;
            }
        }

        protected override void OnExecute()
        {
            var oldSource  = _sim.CurrentSourceTask;
            var oldNpc     = _sim.CurrentNpcTask;

            // Evaluated once before the loop, so every selected unit receives the same amount.
            var amt = _sim.ExecuteDoubleFormula(_funcAmount);

            var units = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);
            foreach (var unit in units)
            {
                // Makes the unit the current source while its power changes and its procs run; the
                // old source and target are restored at the end of each pass.
                _sim.SetSource(unit, true);

                Proc[] procs = null;
                if (unit != null)
                {
                    unit.AddPower(amt);
                    // A negative amount selects the consume list, and zero or more selects the
                    // gain list; zero amounts fire nothing anyway (see below).
                    procs = amt < 0 ? _consumePowerProcs : _gainPowerProcs;
                }
                else
                {
                    double wasted = 0;
                    double powerBefore = 0;
                    // The power before the change is read only when reporting needs it.
                    if (IsReportEnabled)
                    {
                        powerBefore = _resource == _sim.Player.AlternatePowerType
                            ? _sim.Player.AlternatePower()
                            : _sim.Player.Power();
                    }

                    if (_resource == _sim.Player.AlternatePowerType)
                    {
                        _sim.Player.AddAltPower(amt);
                        procs = amt < 0 ? _consumeAltPowerProcs : _gainAltPowerProcs;
                    }
                    else
                    {
                        wasted = _sim.Player.AddPower(amt);
                        procs = amt < 0 ? _consumePowerProcs : _gainPowerProcs;
                    }

                    // Only gains reach the report; consumption (negative amounts) leaves the row
                    // unchanged.
                    if (IsReportEnabled && amt >= 0)
                    {
                        double powerAfter = _resource == _sim.Player.AlternatePowerType
                            ? _sim.Player.AlternatePower()
                            : _sim.Player.Power();

                        ReportRow.Hit++;
                        // Runic power relies on the lost amount returned by AddPower; other
                        // resources compare the power before and after the change.
                        if (_resource == PowerTypes.RunicPower)
                        {
                            // Example: amt 15 with 5 lost adds 10000 to Total and 5000 to
                            // NormalTotal.
                            ReportRow.Total += Convert.ToInt64((amt - wasted) * 1000);
                            if (wasted > 0)
                            {
                                ReportRow.NormalTotal += Convert.ToInt64(wasted * 1000);
                            }
                        }
                        else
                        {
                            // Example: amt 20 with power going from 90 to 100 gives actualGained
                            // 10000 against fullAmt 20000, so NormalTotal grows by 10000.
                            long actualGained = Convert.ToInt64((powerAfter - powerBefore) * 1000);
                            ReportRow.Total += actualGained;
                            int fullAmt = Convert.ToInt32(amt * 1000);
                            if (actualGained < fullAmt)
                            {
                                ReportRow.NormalTotal += (fullAmt - actualGained);
                            }
                        }
                    }
                }

                if (_sim.IsLoggingEnabled)
                {
                    LogEnergize(unit, amt);
                }

                // Zero amounts fire no procs, and procs receive the magnitude, so consume procs
                // see a positive value.
                if (amt != 0)
                {
                    TryProcs(procs, Math.Abs(amt));
                }

                _sim.SetSource(oldSource, false);
                _sim.SetTarget(oldNpc);
            }

        }

        /// <summary>
        /// The procs are sorted on the first reset, after AddProc has filled the lists.
        /// </summary>
        protected override void OnReset()
        {
            _row = null;

            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_consumeAltPowerProcs);
                Proc.SortProcs(_consumePowerProcs);
                Proc.SortProcs(_gainAltPowerProcs);
                Proc.SortProcs(_gainPowerProcs);

            }
        }

        /// <summary>
        /// Looked up by the effect's identifier id on first access after a reset.
        /// </summary>
        private FightReportRow ReportRow
        {
            get
            {
                if (_row == null)
                {
                    _row = _sim.Data.GetResourceRow(Identifier.Id);
                }
                return _row;
            }
        }

        /// <summary>
        /// Logs the unit's resulting power total. The amount is scaled by 10 into an int, so 2.5 is
        /// logged as 25. The target is the pet's id, or the player's id for a null unit.
        /// </summary>
        private void LogEnergize(PetInstanceTask unit, double amt)
        {
            double total;
            if (unit != null)
            {
                total = unit.Power();
            }
            else if (_resource == _sim.Player.AlternatePowerType)
            {
                total = _sim.Player.AlternatePower();
            }
            else
            {
                total = _sim.Player.Power();
            }
            LogEvent(new SpellEnergizeEvent { PowerType = _resource, Amount = Convert.ToInt32(amt * 10) },
                -1, unit != null ? unit.Identifier.Id : _sim.Player.Id, SpellTypes.None, $"{total:F1} {_resource}");
        }
    }
}
