/*
 * Shared setup for heal effects. It marks the identifier as a heal and compiles the max-target and
 * radius formulas that subclasses use to pick allies. CreateMaxTargetsFunction is static and
 * public, so other effect types can build the same max-target formula.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class HealEffectBase : BuffableEffectBase
    {
        protected int _funcMaxTargets;
        protected int _funcRadiusYd;

        public HealEffectBase(WowSimulator sim, Input.EffectJson json, SpellAction spell) : base(sim, json, spell)
        {

        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // The identifier is flagged as a heal before any formulas are compiled.
            Identifier.IsHeal = true;
            _funcMaxTargets = CreateMaxTargetsFunction(_sim, Json, this);
            _funcRadiusYd = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(Input.EffectJson.RadiusYd), Json.RadiusYd);
        }

        protected override void OnReset()
        {
            base.OnReset();
        }

        public static int CreateMaxTargetsFunction(WowSimulator sim, Input.EffectJson json, SpellEffectBase effect)
        {
            // A literal "-1" is parsed as given, without the max-targets stat extra being added.
            if (json.MaxTargets?.Formula?.Trim() == "-1")
                return sim.Parser.ParseDoubleFormula(effect?.Spell?.Json.Name, nameof(Input.EffectJson.MaxTargets), json.MaxTargets);

            // Without a MaxTargets formula the default is 1. The extra attachment adds
            // StatExtra(MaxTargetsMod), read from this effect's entry in the simulator's
            // HealEffects, to the result. Example: a base of 5 plus an extra of 1 gives 6.
            return sim.Parser.ParseDoubleFormula(effect?.Spell?.Json.Name, nameof(Input.EffectJson.MaxTargets), json.MaxTargets ?? new Input.FormulaJson { Formula = "1" }, extraAttachments: (ret, locals, calls) =>
            {
                var actions = new List<Expression>();
                if (effect != null)
                {
                    var heals = Expression.PropertyOrField(locals["__sim"], nameof(WowSimulator.HealEffects));
                    var eff = Expression.Property(heals, "Item", Expression.Constant(effect.Name));
                    var statExprMethod = typeof(BuffableEffectBase).GetMethod(nameof(BuffableEffectBase.StatExtra));
                    var statExprArgs = new List<Expression> { Expression.Constant(WowStats.MaxTargetsMod) };
                    Expression statExpr = Expression.Call(eff, statExprMethod, statExprArgs);
                    calls.Add(new KeyValuePair<string, List<Expression>>(nameof(BuffableEffectBase.StatExtra), statExprArgs));
                    statExpr = Expression.Add(ret, statExpr);
                    statExpr = Expression.Assign(ret, statExpr);
                    actions.Add(statExpr);
                }
                return actions;
            }, identifier: $"{nameof(HealEffectBase)}_{nameof(CreateMaxTargetsFunction)}_{effect?.Name}");
        }

        /// <summary>
        /// The radius formula is evaluated on every call, so changes in its inputs take effect
        /// right away.
        /// </summary>
        public virtual List<AllyTask> AlliesInRadius(bool centerOnSelf)
        {
            var radiusYd = _sim.ExecuteDoubleFormula(_funcRadiusYd);
            return _sim.GetAlliesInRadius(radiusYd, centerOnSelf);
        }
    }
}
