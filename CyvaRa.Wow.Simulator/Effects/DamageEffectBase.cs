/*
 * Shared base for damage effects. It marks the effect's identifier as damage, copies the weapon
 * flags, and parses the max-target and radius formulas that subclasses use to pick targets. Unless
 * the max-targets formula is exactly -1, its compiled form adds the effect's MaxTargetsMod stat
 * extra, looked up by effect name each time it is evaluated.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class DamageEffectBase : BuffableEffectBase
    {
        protected int _funcMaxTargets;
        protected int _funcRadiusYd;
        public bool IsOffHand;
        public bool IsAutoAttack;
        public bool IsWeaponAttack;

        public DamageEffectBase(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            Identifier.IsDamage = true;

            IsOffHand = Json.IsOffHand;
            IsAutoAttack = Json.IsAutoAttack;
            IsWeaponAttack = Json.IsWeaponAttack;

            _funcMaxTargets = CreateMaxTargetsFunction(_sim, Json, this);
            _funcRadiusYd = _sim.Parser.ParseDoubleFormula(Spell?.Json.Name, nameof(EffectJson.RadiusYd), Json.RadiusYd);
        }

        protected override void OnReset()
        {
            base.OnReset();
        }

        public static int CreateMaxTargetsFunction(WowSimulator sim, EffectJson json, SpellEffectBase effect)
        {
            // A formula of exactly -1 is parsed as given, without the stat-extra addition, so
            // max-target modifiers cannot change it.
            if (json.MaxTargets?.Formula?.Trim() == "-1")
            {
                return sim.Parser.ParseDoubleFormula(effect?.Spell?.Json.Name, nameof(EffectJson.MaxTargets), json.MaxTargets);
            }

            // A missing MaxTargets defaults to 1. The callback appends ret = ret +
            // DamageEffects[name].StatExtra(MaxTargetsMod), so a formula of 3 with a +2 extra
            // yields 5.
            return sim.Parser.ParseDoubleFormula(effect?.Spell?.Json.Name, nameof(EffectJson.MaxTargets), json.MaxTargets ?? new FormulaJson { Formula = "1" }, null, false, false, (ret, locals, calls) =>
                {
                    // Include "+ StatExtra(MaxTargets)"
                    var exprs = new List<Expression>();

                    // Without an effect there is no name to look up, so nothing is appended and
                    // the plain formula result stands.
                    if (effect != null)
                    {
                        var item = Expression.Property(Expression.PropertyOrField(locals["__sim"], nameof(sim.DamageEffects)), "Item", Expression.Constant(effect.Name));
                        Expression expr;
                        var getStatExtraMi = typeof(BuffableEffectBase).GetMethod(nameof(StatExtra));
                        var statExtraParams = new List<Expression> { Expression.Constant(WowStats.MaxTargetsMod) };
                        expr = Expression.Call(item, getStatExtraMi, statExtraParams);
                        // Records the StatExtra call and its argument list in the parser's call
                        // list next to the built expression.
                        calls.Add(new KeyValuePair<string, List<Expression>>(nameof(StatExtra), statExtraParams));
                        expr = Expression.Add(ret, expr);
                        expr = Expression.Assign(ret, expr);
                        exprs.Add(expr);
                    }

                    return exprs;
                }, "DamageEffectBase_CreateMaxTargetsFunction_" + effect?.Name);
        }

        /// <summary>
        /// Creates a NpcTask for each NPC within the effect's radius of Spell's target.
        /// </summary>
        /// <returns>List of created NpcTasks</returns>
        public virtual List<NpcTask> TargetsInRadius()
        {
            // The radius is re-evaluated on every call, so a changed radius applies to the next
            // lookup.
            var radius = _sim.ExecuteDoubleFormula(_funcRadiusYd);
            return _sim.GetTargetsInRadius(radius);
        }
    }
}
