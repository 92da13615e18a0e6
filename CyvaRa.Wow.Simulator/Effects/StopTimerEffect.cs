/*
 * Stops timer effects belonging to spells selected by the affected-spells filter. On first reset
 * it collects matching timers into unit, target and ally groups. On execute it cancels each group
 * for the units, NPCs or allies chosen by the effect's unit and target settings. The simulator's
 * source and target are switched per unit and set back after each cancel.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class StopTimerEffect : MultiUnitEffectBase
    {
        private Timer2Effect[] _unitTimers;
        private Timer2Effect[] _targetTimers;
        private Timer2Effect[] _allyTimers;
        private Func<WowSimulator, bool> _affectedSpellsCondition;

        public StopTimerEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _affectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, nameof(Json.AffectedSpells.Condition), Json.AffectedSpells.Condition, true);
        }

        protected override void OnReset()
        {
            // The timer groups are built only once and reused on later resets.
            if (_unitTimers == null)
            {
                // Hash sets drop timers reached through more than one spell. Sorting by UniqueId
                // then fixes the order in which they are cancelled.
                var unitTimers = new HashSet<Timer2Effect>();
                var targetTimers = new HashSet<Timer2Effect>();
                var allyTimers = new HashSet<Timer2Effect>();

                foreach (var spellAction in _sim.SpellActions.Values.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, _affectedSpellsCondition, _sim)))
                {
                    foreach (var effect in spellAction.Effects.Where(x => Json.AffectedSpells.Passes(x, _sim.Character.SubSpec)))
                    {
                        if (effect is Timer2Effect timerEffect)
                        {
                            // A timer attached to a target goes to the target group, and one
                            // attached to an ally goes to the ally group. Any other timer goes to
                            // the unit group.
                            if (timerEffect.AttachToTarget)
                            {
                                targetTimers.Add(timerEffect);
                            }
                            else if (timerEffect.AttachToAlly)
                            {
                                allyTimers.Add(timerEffect);
                            }
                            else
                            {
                                unitTimers.Add(timerEffect);
                            }
                        }
                    }
                }

                _unitTimers = unitTimers.OrderBy(x => x.UniqueId).ToArray();
                _targetTimers = targetTimers.OrderBy(x => x.UniqueId).ToArray();
                _allyTimers = allyTimers.OrderBy(x => x.UniqueId).ToArray();
            }
        }

        protected override void OnExecute()
        {
            var prevUnit = _sim.CurrentSourceTask;
            var prevTarget = _sim.CurrentNpcTask;
            var prevAlly = _sim.CurrentAllyTask;

            // The actor is read before any source switch, so every cancel is made on behalf of the
            // unit that ran this effect.
            int actor = CurrentActorUniqueId();

            if (_unitTimers.Length > 0)
            {
                var units = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);
                foreach (var timer in _unitTimers)
                {
                    foreach (var unit in units)
                    {
                        // Each unit becomes the source for its cancel. Source and target are
                        // restored after every cancel, since switching the source may also change
                        // the target.
                        _sim.SetSource(unit, true);
                        timer.MasterCancel(actor, unit);
                        _sim.SetSource(prevUnit);
                        _sim.SetTarget(prevTarget);
                    }
                }
            }

            if (_targetTimers.Length > 0)
            {
                var targets = _targetInfo.GetNpcs(prevTarget);
                foreach (var timer in _targetTimers)
                {
                    foreach (var target in targets)
                    {
                        _sim.SetTarget(target);
                        timer.MasterCancel(actor, target: target);
                        _sim.SetTarget(prevTarget);
                    }
                }
            }

            if (_allyTimers.Length > 0)
            {
                _targetInfo.ForEachAlly(prevAlly, ally =>
                {
                    foreach (var timer in _allyTimers)
                    {
                        timer.MasterCancel(actor, ally: ally);
                    }
                });
            }
        }
    }
}
