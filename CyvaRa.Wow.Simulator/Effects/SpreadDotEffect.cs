/*
 * Spreads a damage-over-time effect from the current NPC target to other NPCs within a radius. It
 * gathers candidates whose copy of the dot has less damage remaining than the source copy. It then
 * orders or filters them by the configured mode and spreads to up to a formula-given number of
 * them. Each spread runs with that NPC set as the simulator's target, and the original target is
 * restored at the end.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Simulator.Input;
    using System;
    using System.Collections.Generic;
    using CyvaRa.OpenSource;

    internal class SpreadDotEffect : ModifyDotEffectBase
    {
        private int _funcMaxTargets;
        private int _funcRadiusYd;
        private DotSpreadModes _spreadMode;
        private DotSpreadActions _spreadAction;
        private bool _canSpreadToSource;

        public SpreadDotEffect(WowSimulator sim, EffectJson json, SpellAction spell)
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

            // Both branches parse MaxTargets. A missing MaxTargets falls back to the formula "1",
            // so the default spreads to one target.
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

        protected override void DoAction(DotEffect effect)
        {
            var currentTarget = _sim.CurrentNpcTask;

            var npcs = TargetsInRadius();

            int maxTargets = (int)_sim.ExecuteDoubleFormula(_funcMaxTargets);
            // A negative count means every NPC in the radius; otherwise the count is capped at the
            // radius count. For example, with 5 NPCs in range, 3 gives 3 and -1 gives 5.
            if (maxTargets < 0)
            {
                maxTargets = npcs.Count;
            }
            else
            {
                maxTargets = Math.Min(maxTargets, npcs.Count);
            }

            int actor = CurrentActorUniqueId();
            double currentDamageRemaining = effect.DamageRemaining();

            var valids = new List<NpcTask>();
            foreach (var npc in npcs)
            {
                // The current target is excluded unless spreading to the source is allowed.
                if (!_canSpreadToSource && npc == currentTarget) continue;

                var dot = npc.GetDot(actor, effect.Name);
                // CustomValue is -1 when the NPC has no copy of this dot from this actor, and
                // otherwise the damage it still has to deal. It drives both the filter and the
                // sort.
                npc.CustomValue = dot == null || !npc.HasDot(effect.Name) ? -1 : dot.DamageRemaining();

                // Without CanSpreadToSource, only NPCs with less remaining damage qualify. For
                // example, if the source has 1000 remaining, an NPC at 400 qualifies and one at
                // 1200 does not. An NPC without the dot qualifies whenever the source has any
                // damage remaining.
                if (_canSpreadToSource || npc.CustomValue < currentDamageRemaining)
                {
                    valids.Add(npc);
                }
            }

            var spreadAction = _spreadAction;

            if (_spreadMode == DotSpreadModes.Best)
            {
                // Ascending order puts NPCs without the dot first, then those with the least
                // remaining. Distance and then Id break ties, so the order is deterministic.
                valids.Sort((a, b) =>
                {
                    int result = a.CustomValue.CompareTo(b.CustomValue);
                    if (result == 0) result = a.DistanceYd.CompareTo(b.DistanceYd);
                    if (result == 0) result = a.Id.CompareTo(b.Id);
                    return result;
                });
            }
            else if (_spreadMode == DotSpreadModes.Random)
            {
                _sim.Rng.Shuffle(valids);
            }
            else if (_spreadMode == DotSpreadModes.ClearOrStack)
            {
                var clear = new List<NpcTask>();
                foreach (var npc in valids)
                {
                    if (npc.CustomValue == -1)
                    {
                        clear.Add(npc);
                    }
                }

                // When every candidate already has the dot, no spread happens. The current
                // target's dot gains one stack instead, and the target is set back first.
                if (clear.Count == 0)
                {
                    _sim.SetTarget(currentTarget);
                    effect.AddStacks(1);
                    return;
                }
                else
                {
                    valids = clear;
                }
            }
            else if (_spreadMode == DotSpreadModes.ClearOrRefresh)
            {
                var clear = new List<NpcTask>();
                foreach (var npc in valids)
                {
                    if (npc.CustomValue == -1)
                    {
                        clear.Add(npc);
                    }
                }

                // When no candidate is clear, the weakest copies come first and the action is
                // forced to Apply for this call only.
                if (clear.Count == 0)
                {
                    valids.Sort((a, b) =>
                    {
                        int result = a.CustomValue.CompareTo(b.CustomValue);
                        if (result == 0) result = a.DistanceYd.CompareTo(b.DistanceYd);
                        if (result == 0) result = a.Id.CompareTo(b.Id);
                        return result;
                    });
                    spreadAction = DotSpreadActions.Apply;
                }
                else
                {
                    valids = clear;
                }
            }
            else
            {
                throw new ChillFormatException($"DoT spread mode {_spreadMode} has not been implemented for DoTs.");
            }

            // The loop is bounded by both the capped count and the number of valid candidates,
            // since filtering can leave fewer than maxTargets.
            for (int i = 0; i < maxTargets; i++)
            {
                if (i >= valids.Count) break;

                var npc = valids[i];
                _sim.SetTarget(npc);
                effect.Spread(npc, spreadAction);
            }

            // Restores the original target so that effects run after this one act on it.
            _sim.SetTarget(currentTarget);
        }

        private List<NpcTask> TargetsInRadius()
        {
            double yd = _sim.ExecuteDoubleFormula(_funcRadiusYd);
            return _sim.GetTargetsInRadius(yd);
        }
    }
}
