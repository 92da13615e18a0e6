/*
 * Spreads a heal-over-time effect from the current ally to other allies within a radius.
 * Candidates whose copy of the hot has less healing remaining than the source copy are kept. They
 * are ordered best-first or shuffled, and up to a formula-given number receive the spread. Each
 * spread sets the simulator's current ally, and the original ally is restored at the end.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;
    using System;
    using System.Collections.Generic;
    using CyvaRa.OpenSource;

    internal class SpreadHotEffect : ModifyHotEffectBase
    {
        private int _funcMaxTargets;
        private int _funcRadiusYd;
        private DotSpreadModes _spreadMode;
        private DotSpreadActions _spreadAction;
        private bool _canSpreadToSource;

        public SpreadHotEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _spreadMode = Json.SpreadMode;
            _spreadAction = Json.SpreadAction;
            _canSpreadToSource = Json.CanSpreadToSource;

            // A missing MaxTargets falls back to the formula "1", so one ally is the default.
            if (Json.MaxTargets?.Formula?.Trim() == "-1")
            {
                _funcMaxTargets = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.MaxTargets), Json.MaxTargets);
            }
            else
            {
                _funcMaxTargets = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.MaxTargets), Json.MaxTargets ?? new FormulaJson { Formula = "1" });
            }

            _funcRadiusYd = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Json.RadiusYd), Json.RadiusYd);
        }

        protected override void OnReset()
        {
            base.OnReset();
        }

        protected override void DoAction(HotEffect effect)
        {
            var currentTarget = _sim.CurrentAllyTask;

            var allies = AlliesInRadius();

            int maxTargets = (int)_sim.ExecuteDoubleFormula(_funcMaxTargets);
            // A negative count means every ally in range; otherwise it is capped at the number of
            // allies found.
            if (maxTargets < 0)
            {
                maxTargets = allies.Count;
            }
            else
            {
                maxTargets = Math.Min(maxTargets, allies.Count);
            }

            int actor = CurrentActorUniqueId();
            double currentHealingRemaining = effect.HealingRemaining();

            var valids = new List<AllyTask>();
            foreach (var ally in allies)
            {
                if (!_canSpreadToSource && ally == currentTarget) continue;

                var hot = ally.GetHot(actor, effect.Name);
                // CustomValue is -1 only when this actor's hot is absent from the ally. Unlike the
                // dot spread, there is no separate check for presence by name.
                ally.CustomValue = hot == null ? -1 : hot.HealingRemaining();

                if (_canSpreadToSource || ally.CustomValue < currentHealingRemaining)
                {
                    valids.Add(ally);
                }
            }

            if (_spreadMode == DotSpreadModes.Best)
            {
                valids.Sort((a, b) =>
                {
                    int result = a.CustomValue.CompareTo(b.CustomValue);
                    // Ties on remaining healing go to the ally whose distance is closest to the
                    // current ally's distance, then to the lower Id.
                    if (result == 0) result = Math.Abs(a.DistanceYd - currentTarget.DistanceYd).CompareTo(Math.Abs(b.DistanceYd - currentTarget.DistanceYd));
                    if (result == 0) result = a.Id.CompareTo(b.Id);
                    return result;
                });
            }
            else if (_spreadMode == DotSpreadModes.Random)
            {
                _sim.Rng.Shuffle(valids);
            }
            else
            {
                // Only the Best and Random modes are handled for hots; any other mode throws.
                throw new ChillFormatException($"HoT spread mode {_spreadMode} has not been implemented for HoTs.");
            }

            for (int i = 0; i < maxTargets; i++)
            {
                if (i >= valids.Count) break;

                var ally = valids[i];
                _sim.SetAlly(ally);
                // The configured spread action is used unchanged, because no mode here overrides
                // it.
                effect.Spread(ally, _spreadAction);
            }

            _sim.SetAlly(currentTarget);
        }

        private List<AllyTask> AlliesInRadius()
        {
            double yd = _sim.ExecuteDoubleFormula(_funcRadiusYd);
            return _sim.GetAlliesInRadius(yd, false);
        }
    }
}
