/*
 * Applies formula-computed damage to the player. For a tank, non-virtual damage first runs
 * before-damage procs and the self ally's shields. Lethal damage then either triggers death
 * prevention, which zeroes it, or kills the tank; any remaining damage lowers health, leaving at
 * least 1 HP, and is reported and recorded as a tank hit. For other players, the damage left after
 * shields is subtracted from health. Virtual damage skips procs, shields and death prevention.
 */
using System;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class SelfDamageEffect : SpellEffectBase
    {
        /// <summary>
        /// Fixed when the effect is initialized, from the player's tank check.
        /// </summary>
        private bool _isTank;
        private bool _isVirtual;
        private int _funcValue;
        private bool _init;

        private Proc[] _beforeDmgProcs;
        private Proc[] _dmgProcs;

        public SelfDamageEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            _isTank = _sim.Player.IsTank();
            _isVirtual = Json.IsVirtual;
            _funcValue = _sim.Parser
                .ParseDoubleFormula(Spell?.Json.Name, "Value", Json.Value, null, false, false);
        }

        protected override void OnReset()
        {
            if (!_init)
            {
                _init = true;

                Proc.SortProcs(_beforeDmgProcs);
                Proc.SortProcs(_dmgProcs);
            }
        }

        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.BeforeDamageTaken: AddProc(proc, ref _beforeDmgProcs); break;
                case ProcTriggerTypes.DamageTaken:       AddProc(proc, ref _dmgProcs); break;
            }
        }

        protected override void OnExecute()
        {
            // A tank takes no self damage while the current time is at or before the boss task's
            // DeadUntilMs.
            if (_isTank && _sim.CurrentTimeMs <= _sim.BossTask.DeadUntilMs)
            {
                return;
            }
            var dmg = _sim.ExecuteDoubleFormula(_funcValue);
            // Keeps the amount before shields, which is passed to procs and to death prevention
            // next to the reduced value.
            var oldVal = dmg;

            if (!_isVirtual)
            {
                if (_isTank)
                {
                    _sim.BossTask.TryProcs(_beforeDmgProcs, null, oldVal, dmg, Identifier.Name);
                }

                // The amount absorbed by the self ally's shields is removed; for example, 1000
                // damage with 300 absorbed leaves 700.
                var av = _sim.ClosestAlly[AllyTypes.Self].TryShields(dmg, false, _sim);
                dmg -= av;
            }
            if (_isTank)
            {
                double maxHp = -1;
                double hp = _sim.Player.Health();
                if (dmg > 0)
                {
                    // When the hit is lethal and death is not prevented, KillTank receives the
                    // overkill; for example, 500 HP and 700 damage pass 200.
                    if ((hp - dmg) <= 0)
                    {
                        if (!_isVirtual && _sim.BossTask.TryPreventDeath(dmg, oldVal, hp, null, Identifier.Name))
                        {
                            dmg = 0;
                        }
                        else
                        {
                            _sim.BossTask.KillTank(dmg - hp, IsReportEnabled);
                        }
                    }

                    if (dmg > 0)
                    {
                        maxHp = _sim.Player.MaxHealth();
                        hp = _sim.Player.Health();
                        // The loss is capped at current health minus one. With 500 HP and 700
                        // damage, only 499 is removed.
                        _sim.Player.AddHealth(-System.Math.Min(hp - 1, dmg));
                        // Keeps the self ally's view of the player in step with the new health.
                        _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();
                        _sim.BossTask.ReportMaxHealthBenefit(dmg, maxHp, IsReportEnabled);

                        if (!_isVirtual)
                        {
                            _sim.BossTask.TryProcs(_dmgProcs, null, dmg, oldVal, Identifier.Name);
                        }
                    }
                }


                if (IsReportEnabled)
                {
                    var row = _sim.Data.GetNopeRow(_sim.BossNpcTask.Id, Identifier.Id);
                    // Damage is stored as a negative total, and a prevented hit adds 0 but still
                    // counts.
                    row.Total += -(long)dmg;
                    row.Hit++;
                }

                // -1 marks that max health was not read above.
                if (maxHp == -1)
                {
                    maxHp = _sim.Player.MaxHealth();
                }
                _sim.RecordTankHit(dmg, hp, maxHp);
            }
            else
            {
                if (dmg > 0)
                {
                    // Unlike the tank path, this subtraction has no cap.
                    _sim.Player.AddHealth(-dmg);
                    _sim.ClosestAlly[AllyTypes.Self].SyncWithPlayer();
                }
            }


            if (_sim.IsLoggingEnabled)
            {
                // Logs the damage after shields and death prevention.
                LogEvent(new SpellDamageEvent { Amount = Convert.ToInt32(dmg) }, -1, _sim.Player.Id, SpellTypes.None, null);
            }
        }
    }
}
