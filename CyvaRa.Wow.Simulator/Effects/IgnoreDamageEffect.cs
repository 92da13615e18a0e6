/*
 * Makes target NPCs ignore damage for a duration given by a formula, while tallying what was
 * ignored. OnExecute adds the effect to each target NPC's IgnoreDamageEffects list and schedules
 * an EndTask. Ignore adds one hit's damage to the running total and fires the hit or crit procs.
 * When the task runs, Remove takes the effect off those same NPCs and fires the removal procs with
 * the total. Procs read the damage and spell through simulator trigger values, which TryProcs sets
 * and restores around each proc.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Effects
{
    class IgnoreDamageEffect : MultiUnitEffectBase
    {
        int _funcDurationMs;

        /// <summary>
        /// A single end task is created at initialization and rescheduled on each execution.
        /// </summary>
        EndTask _endTask;
        double _dmg;

        Proc[] _hitProcs;
        Proc[] _critProcs;
        Proc[] _removeProcs;
        bool _init;

        public IgnoreDamageEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }
        protected override void OnInitialize()
        {
            base.OnInitialize();

            _endTask = new EndTask(_sim, this);
            _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec",
                Json.DurationSec, null, null, null);
        }
        protected override void OnReset()
        {
            _endTask.Reset();
            _dmg = 0;

            // Registers under Name on every reset, replacing any earlier entry with that key.
            _sim.IgnoreDamageEffects[Name] = this;

            // Proc lists are sorted only on the first reset.
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_critProcs);
                Proc.SortProcs(_hitProcs);
                Proc.SortProcs(_removeProcs);
            }
        }
        public void AddProc(Proc proc, ProcTriggerTypes type, bool hits, bool crits)
        {
            // The removal trigger goes to the removal list. Any other trigger is added to the hit
            // list, the crit list or both, following the flags.
            if (type == ProcTriggerTypes.IgnoreDamageRemoved)
            {
                AddProc(proc, ref _removeProcs);
            }
            else
            {
                if (hits) AddProc(proc, ref _hitProcs);
                if (crits) AddProc(proc, ref _critProcs);
            }
        }
        void TryProcs(SpellAction spell, Proc[] procs, double dmg, double baseDmg)
        {
            if (procs == null) return;

            // The trigger values are saved and put back after each proc, so whatever the
            // surrounding code had set survives.
            var oldDmg = _sim.TriggerDamageValue;
            var oldBaseDmg = _sim.TriggerBaseDamageValue;
            var oldSpell = _sim.TriggerSpellValue;

            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerDamageValue = dmg;
                _sim.TriggerBaseDamageValue = baseDmg;
                _sim.TriggerSpellValue = spell;
                procs[i].TryEffects(null, this, Identifier.Name);
                _sim.TriggerDamageValue = oldDmg;
                _sim.TriggerBaseDamageValue = oldBaseDmg;
                _sim.TriggerSpellValue = oldSpell;
            }
        }
        protected override void OnExecute()
        {
            // Each execution restarts the ignored-damage total.
            _dmg = 0;

            var npc = _sim.CurrentNpcTask;
            // The NPC sequence is materialised so that the end task removes the effect from
            // exactly the NPCs it was added to.
            var npcs = _targetInfo.GetNpcs(npc).ToList();

            _sim.SetTarget(npc);
            foreach (var npc2 in npcs) npc2.IgnoreDamageEffects.Add(this);
            _endTask.Npcs = npcs;
            // The duration formula is evaluated now, and the result is added to the current time.
            _sim.ScheduleTask(_endTask, _sim.CurrentTimeMs + _sim.ExecuteIntFormula(_funcDurationMs));

            if (_sim.IsLoggingEnabled) LogInfoEvent("+Ignore", null);
        }

        public void Ignore(DamageEffect effect, double dmg, double baseDmg, bool crit, bool multi)
        {
            _dmg += dmg;

            if (_sim.IsLoggingEnabled) LogInfoEvent(Convert.ToInt32(dmg).ToString(), "ignored " + effect.Identifier.Name + (crit ? " crit" : multi ? " multi" : ""), targetId: _sim.CurrentNpcTask.Id);

            // A crit fires only the crit procs, and any other hit fires the hit procs.
            var procs = crit ? _critProcs : _hitProcs;
            // The argument order is dmg then baseDmg, as TryProcs expects.
            TryProcs(effect.Spell, procs, dmg, baseDmg);
        }
        public void Remove(List<NpcTask> npcs)
        {
            foreach (var npc in npcs) npc.IgnoreDamageEffects.Remove(this);

            if (_sim.IsLoggingEnabled) LogInfoEvent("-Ignore", null);

            // The accumulated total is passed as both the damage and the base damage.
            TryProcs(Spell, _removeProcs, _dmg, _dmg);
        }
        public double TotalDamage()
        {
            return _dmg;
        }
        class EndTask : WowSimulatorTask
        {
            public List<NpcTask> Npcs;
            IgnoreDamageEffect _effect;
            public EndTask(WowSimulator sim, IgnoreDamageEffect effect) : base(sim)
            {
                _effect = effect;
                _unpredictable = true;
            }
            public override void OnExecute()
            {
                _effect.Remove(Npcs);
            }
            public override void Reset()
            {
            }
        }
    }
}
