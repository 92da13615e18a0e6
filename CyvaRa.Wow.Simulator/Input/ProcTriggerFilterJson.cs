/*
 * Restricts which spell actions and effects can fire a proc trigger, adding hand, weapon-attack,
 * item-class and unit options to the shared spell filter. There are two parallel paths.
 * IsDisplayMatch works on the input SpellJson and EffectJson definitions, and Passes works on the
 * simulator's SpellAction and SpellEffectBase objects at run time. Both run the same checks in the
 * same order: first the base filter, then acceptance of anything whitelisted by Spells, and
 * otherwise acceptance if at least one effect passes the per-effect checks.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
	using CyvaRa;
    using CyvaRa.Wow.Simulator.Effects;
    using CyvaRa.Wow.Simulator.Input.Metadata;

    public class ProcTriggerFilterJson : SpellFilterJson
    {
		/// <summary>
		/// Property list used to describe and edit this filter. It combines shared entries such as
		/// IsActiveMetadata, which are declared outside this class, with six new entries whose
		/// Names match the six public fields declared below.
		/// </summary>
		public static readonly ObjectMetadata TriggerMetadata = new ObjectMetadata
        {
            Title = "Proc Trigger Filter",
            Description = "Describes a filter on a proc trigger, which limits when it triggers.",
            Type = typeof(ProcTriggerFilterJson),

            Properties = new List<PropertyMetadata>
            {
                IsActiveMetadata,
                IsPassiveMetadata,
                ExcludeItemsAndEnchantsMetadata,
                SchoolMetadata,
                SchoolInclusiveMetadata,
                HasPowerCostMetadata,
                HasAlternatePowerCostMetadata,
                OnlyHelpfulMetadata,
                OnlyPeriodicMetadata,
                ExcludePeriodicMetadata,
                IsAutoAttackMetadata,
                ExcludeAutoAttacksMetadata,

                new PropertyMetadata
                {
                    Name = "IsMainHand",
                    DisplayName = "Only Main Hand?",
                    Description = "If true, will only trigger from damage or periodic damage effects that are not flagged as off hand.",
                    Type = typeof(bool),
                },
                new PropertyMetadata
                {
                    Name = "IsOffHand",
                    DisplayName = "Only Off Hand?",
                    Description = "If true, will only trigger from damage or periodic damage effects that are flagged as off hand.",
                    Type = typeof(bool),
                },
                new PropertyMetadata
                {
                    Name = "IsWeaponAttack",
                    DisplayName = "Only Weapon Attacks?",
                    Description = "If true, will only trigger from damage or periodic damage effects that are flagged as weapon attacks.",
                    Type = typeof(bool),
                },
                new PropertyMetadata
                {
                    Name = "OnlyItemSpells",
                    DisplayName = "Only Item Spells?",
                    Description = "Used only for items. If true and the player is a non-caster, only triggers on effects explicitly flagged as triggering caster items.",
                    Type = typeof(bool),
                },
                new PropertyMetadata
                {
                    Name = "OnlyItemRanged",
                    DisplayName = "Only Item Ranged?",
                    Description = "Used only for items. If true and the player is melee, only triggers on effects explicitly flagged as triggering ranged items.",
                    Type = typeof(bool),
                },
                new PropertyMetadata
                {
                    Name = "Units",
                    DisplayName = "Units",
                    Description = "Only trigger from effects initiated by the specified units. The default value is Player, meaning triggers only fire when the current actor is the player.",
                    Type = typeof(ProcTriggerUnitFilters),
                },

                SpellsMetadata,
                ExcludedSpellsMetadata,
				ConditionMetadata,
            },
        };

        /// <summary>
        /// All flags default to false, so a newly constructed filter adds no trigger-specific
        /// restriction. HasTriggerDamageOptions reads the five booleans to tell whether any of them
        /// is set.
        /// </summary>
        public bool IsMainHand;
        public bool IsOffHand;
        public bool IsWeaponAttack;
        public bool OnlyItemSpells;
        public bool OnlyItemRanged;
        public ProcTriggerUnitFilters Units;

        public ProcTriggerFilterJson()
		{
		}
		public override IEnumerable<string> ValidateAll(bool create)
		{
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);
		}
		public override string ToString()
		{
			return "";
		}
        /// <summary>
        /// A spell matches at once if its own name, or any of its effects' names, is in Spells.
        /// Otherwise it matches only if at least one effect passes the per-effect overload, so a
        /// spell whose effects yield nothing and that is not whitelisted returns false.
        /// </summary>
        public override bool IsDisplayMatch(SpellJson spell, SubSpecs subspec)
        {
            if (!base.IsDisplayMatch(spell, subspec))
                return false;

            var effects = spell.Effects.If();
            if (Spells != null)
            {
                if (Spells.Contains(spell.Name) || effects.Any(x => Spells.Contains(x.Name)))
                    return true;
            }

            foreach (var effect in effects)
            {
                if (IsDisplayMatch(spell, effect, subspec))
                    return true;
            }

            return false;
        }

		/// <summary>
		/// Run-time counterpart of the display match. After the base filter, a whitelisted action
		/// passes without looking at its effects; otherwise a single passing effect is enough for
		/// the whole action to pass.
		/// </summary>
		internal override bool Passes(SpellAction action, SubSpecs subspec, Func<WowSimulator, bool> funcCondition, WowSimulator sim)
		{
			if (!base.Passes(action, subspec, funcCondition, sim))
				return false;
            if (IsWhitelisted(action))
                return true;

            foreach (var effect in action.Effects)
            {
                if (Passes(effect, subspec))
                    return true;
            }
            return false;
		}

        public override bool IsDisplayMatch(SpellJson spell, EffectJson effect, SubSpecs subspec)
        {
            if (!base.IsDisplayMatch(spell, effect, subspec))
                return false;

            // When Spells is set, an effect with no Name counts as whitelisted, so unnamed effects
            // are accepted whenever any whitelist exists. When Spells is null, nothing is
            // whitelisted here.
            var whitelisted = Spells != null && (effect.Name == null || Spells.Contains(effect.Name));
            if(whitelisted)
                return true;
            // An effect marked DisableProcs can only fire the trigger through the whitelist above.
            if (effect.DisableProcs && !whitelisted)
                return false;

            // Hand and weapon restrictions apply only to direct and periodic damage; other effect
            // types skip them. Setting both IsMainHand and IsOffHand rejects every damage effect,
            // because one of the two checks always fails.
            if (effect.Type == EffectTypes.Damage || effect.Type == EffectTypes.PeriodicDamage)
            {
                if (IsMainHand && effect.IsOffHand)
                    return false;
                if (IsOffHand && !effect.IsOffHand)
                    return false;
                if (IsWeaponAttack && !effect.IsWeaponAttack)
                    return false;
            }

            // The result depends on the subspec. For example, with OnlyItemSpells set, a caster
            // subspec passes whatever the effect, while a non-caster passes only if the effect has
            // CanTriggerSpellItems. OnlyItemRanged does the same for melee subspecs using
            // CanTriggerRangedItems.
            if (OnlyItemSpells && !subspec.IsCaster() && !effect.CanTriggerSpellItems)
                return false;
            if (OnlyItemRanged && subspec.IsMelee() && !effect.CanTriggerRangedItems)
                return false;

            return true;
        }

        /// <summary>
        /// Mirrors the EffectJson overload on simulator effects, reading DisableProcs and the item
        /// flags from the effect's Json definition.
        /// </summary>
        internal override bool Passes(SpellEffectBase effect, SubSpecs subspec)
		{
			if (!base.Passes(effect, subspec))
				return false;
            var whitelisted = IsWhitelisted(effect);
            if (whitelisted)
                return true;
            if (effect.Json.DisableProcs && !whitelisted)
                return false;

            // A DoT is judged by its TickEffect, so periodic damage follows the same hand and
            // weapon rules as direct damage. Any other effect type leaves damage null and skips
            // those checks.
            DamageEffect damage = null;
            if (effect is DamageEffect)
                damage = effect as DamageEffect;
            else if (effect is DotEffect)
                damage = (effect as DotEffect).TickEffect;

            if (damage != null)
            {
                if (IsMainHand && damage.IsOffHand)
                    return false;
                if (IsOffHand && !damage.IsOffHand)
                    return false;
                if (IsWeaponAttack && !damage.IsWeaponAttack)
                    return false;
            }

            if (OnlyItemSpells && !subspec.IsCaster() && !effect.Json.CanTriggerSpellItems)
                return false;
            if (OnlyItemRanged && subspec.IsMelee() && !effect.Json.CanTriggerRangedItems)
                return false;

            return true;
		}

        /// <summary>
        /// Counts the filter as having options if the base filter reports any or if any of the five
        /// trigger booleans is true.
        /// </summary>
        public override bool HasOptions(bool excludeCondition = false)
        {
            return base.HasOptions(excludeCondition) || HasTriggerDamageOptions();
        }
        private bool HasTriggerDamageOptions()
        {
            return IsMainHand || IsOffHand || IsWeaponAttack || OnlyItemSpells || OnlyItemRanged;
        }
    }
}
