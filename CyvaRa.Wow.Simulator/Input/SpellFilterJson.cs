/*
 * Describes a configurable spell filter and decides whether a whole spell or a single effect
 * matches it. The IsDisplayMatch overloads judge static SpellJson and EffectJson data. The Passes
 * overloads judge runtime SpellAction and SpellEffectBase objects, and the action overload can
 * also run a compiled condition against the simulator. Every check first settles the whitelist
 * through HasOptions, then applies the rejecting flags, and tests the damage and heal flags last.
 * The static metadata describes each field and is what ValidateAll validates against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class SpellFilterJson : IValidatedEntity
    {
        /// <summary>
        /// Each descriptor ties a field, by nameof, to its display name, description and type;
        /// Metadata gathers them into one object description.
        /// </summary>
        public static readonly PropertyMetadata IsActiveMetadata = new PropertyMetadata
        {
            Name = nameof(IsActive),
            DisplayName = "Active?",
            Description = "If true, will only match active spells.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata IsPassiveMetadata = new PropertyMetadata
        {
            Name = nameof(IsPassive),
            DisplayName = "Passive?",
            Description = "If true, will only match passive spells.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata ExcludeItemsAndEnchantsMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludeItemsAndEnchants),
            DisplayName = "Exclude Items/Enchants?",
            Description = "If true, will not match spells associated to an equipped item, enchant or a consumable.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata SchoolMetadata = new PropertyMetadata
        {
            Name = nameof(School),
            DisplayName = "Spell School",
            Description =
                "If set to something other than None, only spells and effects that match this spell school will pass the filter. It must be an exact match unless the School Inclusive option is used.",
            Type = typeof(SpellSchools),
        };

        public static readonly PropertyMetadata SchoolInclusiveMetadata = new PropertyMetadata
        {
            Name = nameof(SchoolInclusive),
            DisplayName = "School Inclusive?",
            Description =
                "Usually the spell school filter must be an exact match (e.g. Astral would only match Astral spells). When Inclusive is checked, any Astral, Nature, or Arcane spell will match.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata HasPowerCostMetadata = new PropertyMetadata
        {
            Name = nameof(HasPowerCost),
            DisplayName = "Costs Power?",
            Description = "If true, will only match spells with a power cost defined.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata HasAlternatePowerCostMetadata = new PropertyMetadata
        {
            Name = nameof(HasAlternatePowerCost),
            DisplayName = "Costs Alternate Power?",
            Description = "If true, will only match spells with an alternate power cost defined.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata OnlyHelpfulMetadata = new PropertyMetadata
        {
            Name = nameof(OnlyHelpful),
            DisplayName = "Only Helpful?",
            Description = "If true, will only match spells with at least one helpful effect (heal or ally buff).",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata OnlyPeriodicMetadata = new PropertyMetadata
        {
            Name = nameof(OnlyPeriodic),
            DisplayName = "Only Periodic?",
            Description =
                "If true, will only match spells with at least one periodic effect, and will only match periodic effects if targeted at an effect directly.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata ExcludePeriodicMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludePeriodic),
            DisplayName = "Exclude Periodic?",
            Description =
                "If true, will only match spells that have no periodic effects, and will only match periodic effects if targeted at an effect directly.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata IsAutoAttackMetadata = new PropertyMetadata
        {
            Name = nameof(IsAutoAttack),
            DisplayName = "Only Auto Attacks?",
            Description =
                "If true, will only match spells with at least one damage effect that is flagged as an auto attack, and only damage effects flagged as auto attack if targeted at an effect directly.",
            Type = typeof(bool),
        };

        public static readonly PropertyMetadata ExcludeAutoAttacksMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludeAutoAttacks),
            DisplayName = "Exclude Auto Attacks?",
            Description = "If true, will only match spells that have no effects flagged as auto attacks.",
            Type = typeof(bool),
        };

        /// <summary>
        /// Both lists are flagged as string lists of spell or effect names typed as
        /// HashSet&lt;string&gt;, matching the Spells and ExcludedSpells fields below.
        /// </summary>
        public static readonly PropertyMetadata SpellsMetadata = new PropertyMetadata
        {
            Name = nameof(Spells),
            DisplayName = "Whitelist",
            Description =
                "List of spell or effect Code Names. ONLY these spells or effects will pass the filter if this is the only filter. Otherwise these spells will pass IN ADDITION to spells that pass all of the other filters.",
            IsStringList = true,
            Autocomplete = "Spell",
            Type = typeof(HashSet<string>),
        };

        public static readonly PropertyMetadata ExcludedSpellsMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludedSpells),
            DisplayName = "Blacklist",
            Description = "List of spell or effect Code Names. These spells or effects will NOT pass the filter.",
            IsStringList = true,
            Autocomplete = "Spell",
            Type = typeof(HashSet<string>),
        };

        public static readonly PropertyMetadata ConditionMetadata = new PropertyMetadata
        {
            Name = nameof(Condition),
            DisplayName = "Condition",
            Description =
                "A custom filter condition called for each spell, return true to allow the spell. The name of the spell being checked is accessible via TriggerSpell. This is only evaluated once when the simulation starts, so only use static quantities like HasTalent, etc.",
            Type = typeof(FormulaJson),
            FormulaEvaluation = FormulaEvaluationTypes.Initialize,
            IsSingleLineFormula = true
        };

        /// <summary>
        /// Lists fifteen property descriptors, and this is the object description handed to
        /// InputJsonUtility.ValidateObject by ValidateAll.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Spell Filter",
            Description = "Describes a filter that chooses a subset of spells.",
            Type = typeof(SpellFilterJson),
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
                SpellsMetadata,
                ExcludedSpellsMetadata,
                ConditionMetadata
            },
        };

        /// <summary>
        /// The filter's settings are public fields. Every bool defaults to false, School defaults
        /// to its zero value, and the sets and Condition default to null, meaning the option is
        /// off.
        /// </summary>
        public bool IsActive;
        public bool IsPassive;
        public bool ExcludeItemsAndEnchants;
        public bool HasPowerCost;
        public bool HasAlternatePowerCost;
        public SpellSchools School;
        public bool SchoolInclusive;
        public bool SchoolAny;
        public bool OnlyHelpful;
        public bool OnlyPeriodic;
        public bool ExcludePeriodic;
        public bool IsAutoAttack;
        public bool ExcludeAutoAttacks;
        /// <summary>
        /// A null whitelist means no whitelist at all. A non-null but empty set still counts as
        /// present, so with no other options it rejects every action in Passes.
        /// </summary>
        public HashSet<string> Spells;
        public HashSet<string> ExcludedSpells;
        /// <summary>
        /// The formula itself is never evaluated here; Passes receives an already-built delegate
        /// instead. Whether it is null still changes HasOptions.
        /// </summary>
        public FormulaJson Condition;

        /// <summary>
        /// Yields exactly one result, whatever ValidateObject returns for this filter checked
        /// against Metadata.
        /// </summary>
        public virtual IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        public override string ToString()
        {
            return "";
        }

        /// <summary>
        /// Static counterpart of Passes for a whole spell. It reads only SpellJson data, so it
        /// never runs the condition.
        /// </summary>
        public virtual bool IsDisplayMatch(SpellJson spell, SubSpecs subspec)
        {
            var spellEffects = spell.Effects.If();
            // Passing true leaves Condition out of the option count, because this method cannot
            // evaluate it. A filter whose only option is a Condition is therefore treated here as
            // option-free, which makes its whitelist exclusive.
            bool hasOptions = HasOptions(true);
            // A spell counts as whitelisted if its own name or any of its effects' names is in
            // Spells.
            bool whitelisted = Spells != null && (Spells.Contains(spell.Name) ||
                                                  spellEffects.Any(x => Spells.Contains(x.Name)));
            // Like Passes, a whitelisted spell returns early here once any option is set.
            if (hasOptions && whitelisted) return true;
            // With no options set, a present whitelist is exclusive. For example, if Spells holds
            // only "X" and every flag is off, a spell named "Y" with no effect named "X" is
            // rejected here.
            if (!hasOptions && Spells != null && !whitelisted) return false;
            // The blacklist is reached only when the whitelist did not already accept the spell.
            // With options set, a spell in both lists therefore passes.
            if (ExcludedSpells != null && ExcludedSpells.Contains(spell.Name)) return false;
            if (IsActive && !spell.IsActive) return false;
            if (IsPassive && !spell.IsPassive) return false;
            // Set bonuses are rejected alongside items and enchants through their category.
            if (ExcludeItemsAndEnchants)
            {
                if (spell.IsItem || spell.IsEnchant || spell.Category == SpellCategories.SetBonus)
                {
                    return false;
                }
            }

            if (HasPowerCost && spell.PowerCost == null) return false;
            if (HasAlternatePowerCost && spell.AlternatePowerCost == null) return false;
            // Helpful means heal, periodic heal or shield effects, or buffs marked as ally buffs;
            // a single such effect is enough.
            if (OnlyHelpful)
            {
                if (!spellEffects.Any(x => x.Type == EffectTypes.Heal ||
                                           x.Type == EffectTypes.PeriodicHeal ||
                                           x.Type == EffectTypes.Shield ||
                                           (x.Type == EffectTypes.Buff && x.IsAllyBuff)))
                {
                    return false;
                }
            }

            // Only the effects' schools are tested here. Each effect's school comes from
            // GetSchool, given the spell's school as its argument.
            if (School != SpellSchools.None)
            {
                if (!SchoolInclusive)
                {
                    // Exact mode needs some effect whose school equals School exactly.
                    if (!spellEffects.Any(x => x.GetSchool(spell.GetSchool()) == School))
                    {
                        return false;
                    }
                }
                else
                {
                    // Inclusive mode uses a bitwise overlap. If School combines two flags, an
                    // effect carrying just one of them passes.
                    if (!spellEffects.Any(x => (x.GetSchool(spell.GetSchool()) & School) != 0))
                    {
                        return false;
                    }
                }
            }



            // When any damage or heal flag is set, at least one effect must survive the loop
            // below.
            if (HasDmgHealEffectOptions())
            {
                // Effects are tested in order, and the first one not skipped decides the result.
                foreach (var effect in spellEffects)
                {
                    if (effect.Type == EffectTypes.Damage || effect.Type == EffectTypes.PeriodicDamage)
                    {
                        if (IsAutoAttack && !effect.IsAutoAttack) continue;
                        if (ExcludeAutoAttacks && effect.IsAutoAttack) continue;
                        bool periodic = effect.Type == EffectTypes.PeriodicDamage;
                        if (OnlyPeriodic && !periodic) continue;
                        if (ExcludePeriodic & periodic) continue;
                    }
                    else if (effect.Type == EffectTypes.Heal || effect.Type == EffectTypes.PeriodicHeal)
                    {
                        // Heals are never auto attacks, so requiring auto attacks skips every heal
                        // effect. ExcludeAutoAttacks has no bearing on heals.
                        if (IsAutoAttack) continue;
                        bool periodic = effect.Type == EffectTypes.PeriodicHeal;
                        if (OnlyPeriodic && !periodic) continue;
                        if (ExcludePeriodic & periodic) continue;
                    }

                    // Any effect reaching this line is accepted, including effect types that no
                    // branch above names, such as a buff.
                    return true;
                }

                // No effect survived, which includes a spell with no effects at all.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runtime check for a spell action. funcCondition may be null, and sim is only touched
        /// when it is not.
        /// </summary>
        internal virtual bool Passes(SpellAction action, SubSpecs subspec, Func<WowSimulator, bool> funcCondition,
            WowSimulator sim)
        {
            // Unlike the display check, a non-null Condition counts as an option here, so a
            // Condition-only filter makes the whitelist additive.
            bool hasOptions = HasOptions();
            bool whitelisted = IsWhitelisted(action);
            // With options set, the whitelist is additive: a whitelisted action passes immediately
            // and skips every check below, including the blacklist and the condition.
            if (hasOptions && whitelisted) return true;
            if (!hasOptions && Spells != null && !whitelisted) return false;
            // Only the action's own name is blacklisted here; effect names are not checked at this
            // level.
            if (ExcludedSpells != null && ExcludedSpells.Contains(action.Json.Name)) return false;
            if (IsActive && !action.Json.IsActive) return false;
            if (IsPassive && !action.Json.IsPassive) return false;
            if (ExcludeItemsAndEnchants)
            {
                if (action.Json.IsItem || action.Json.IsEnchant || action.Json.Category == SpellCategories.SetBonus)
                {
                    return false;
                }
            }

            // Power costs are asked of the runtime action through HasPowerCost and
            // HasAlternatePowerCost, not read from the JSON cost fields.
            if (HasPowerCost && !action.HasPowerCost()) return false;
            if (HasAlternatePowerCost && !action.HasAlternatePowerCost()) return false;
            if (OnlyHelpful)
            {
                // Helpful is judged by runtime effect classes, and a BuffEffect counts only if its
                // JSON marks it as an ally buff.
                if (!action.Effects.Any(x =>
                    x is HealEffect ||
                    x is HotEffect ||
                    x is ShieldEffect ||
                    (x is BuffEffect && x.Json.IsAllyBuff)))
                {
                    return false;
                }
            }

            if (School != SpellSchools.None)
            {
                if (!SchoolInclusive)
                {
                    // In exact mode the action passes if either the spell's own school or any
                    // effect's school equals School.
                    if (action.Json.GetSchool() != School && !action.Effects.Any(x => x.Json.GetSchool(action.Json.GetSchool()) == School))
                    {
                        return false;
                    }
                }
                else
                {
                    // In inclusive mode the action passes if the spell school or any effect school
                    // shares at least one flag with School.
                    if ((action.Json.GetSchool() & School) == SpellSchools.None && !action.Effects.Any(x => (x.Json.GetSchool(action.Json.GetSchool()) & School) != 0))
                    {
                        return false;
                    }
                }
            }

            // The condition runs only after the cheaper checks above have passed.
            if (funcCondition != null)
            {
                // The condition reads the spell being checked from sim.TriggerSpellValue. The
                // current value is saved, set to this action for the call, and then put back, so
                // the simulator's trigger spell is left as it was.
                var originalSpell = sim.TriggerSpellValue;
                sim.TriggerSpellValue = action;
                bool result = funcCondition.Invoke(sim);
                sim.TriggerSpellValue = originalSpell;
                if (!result)
                {
                    return false;
                }
            }

            // Same first-surviving-effect rule as the display check, but applied to runtime effect
            // classes.
            if (HasDmgHealEffectOptions())
            {
                foreach (var effect in action.Effects)
                {
                    if (effect is DamageEffect dec)
                    {
                        // A DamageEffect is the non-periodic case, so OnlyPeriodic skips it. The
                        // auto-attack flags are read from the effect itself.
                        if (OnlyPeriodic) continue;
                        if (IsAutoAttack && !dec.IsAutoAttack) continue;
                        if (ExcludeAutoAttacks && dec.IsAutoAttack) continue;
                    }
                    else if (effect is HealEffect)
                    {
                        if (IsAutoAttack) continue;
                        if (OnlyPeriodic) continue;
                    }
                    else if ((effect is HotEffect || effect is DotEffect) && (IsAutoAttack || ExcludePeriodic))
                    {
                        // Effects caught by the HotEffect or DotEffect branch are skipped only
                        // when auto attacks are required or periodic effects are excluded.
                        // Otherwise they satisfy OnlyPeriodic.
                        continue;
                    }

                    // Any other effect type, such as a buff or shield, ends the loop with true.
                    return true;
                }

                // No effect survived, including an action with no effects.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static check for one effect of a spell. Unlike the spell-level check, any failed
        /// condition here returns false directly instead of skipping on to the next effect.
        /// </summary>
        public virtual bool IsDisplayMatch(SpellJson spell, EffectJson effect, SubSpecs subspec)
        {
            bool hasOptions = HasOptions();
            // An effect with no name counts as whitelisted whenever Spells is present. It then
            // passes either by the early return or, with no options set, by falling through every
            // check to true.
            bool whitelisted = Spells != null && (effect.Name == null || Spells.Contains(effect.Name));
            if (hasOptions && whitelisted) return true;
            if (!hasOptions && Spells != null && !whitelisted) return false;
            if (OnlyHelpful &&
                effect.Type != EffectTypes.Heal &&
                effect.Type != EffectTypes.PeriodicHeal &&
                effect.Type != EffectTypes.Shield &&
                (effect.Type != EffectTypes.Buff || !effect.IsAllyBuff))
            {
                return false;
            }

            if (School != SpellSchools.None)
            {
                // The effect's school is resolved with the spell's School field as the argument to
                // GetSchool.
                SpellSchools effectSchool = effect.GetSchool(spell.School);
                if (!SchoolInclusive)
                {
                    if (effectSchool != School) return false;
                }
                else
                {
                    if ((effectSchool & School) == SpellSchools.None)
                    {
                        return false;
                    }
                }
            }

            // The blacklist applies to the effect's own name, and only after the helpful and
            // school checks have passed.
            if (ExcludedSpells != null && effect.Name != null && ExcludedSpells.Contains(effect.Name))
                return false;
            // Direct damage fails OnlyPeriodic, and it is the only type tested against the two
            // auto-attack flags.
            if (effect.Type == EffectTypes.Damage)
            {
                if (OnlyPeriodic) return false;
                if (IsAutoAttack && !effect.IsAutoAttack) return false;
                if (ExcludeAutoAttacks && effect.IsAutoAttack) return false;
            }
            else if (effect.Type == EffectTypes.Heal)
            {
                if (IsAutoAttack) return false;
                if (OnlyPeriodic) return false;
            }
            else if (effect.Type == EffectTypes.PeriodicDamage || effect.Type == EffectTypes.PeriodicHeal)
            {
                // Periodic damage and periodic heals fail when auto attacks are required or
                // periodic effects are excluded.
                if (IsAutoAttack || ExcludePeriodic) return false;
            }
            else if (HasDmgHealEffectOptions())
            {
                // Any other effect type, such as a buff, fails once a damage or heal flag is set,
                // but passes when none is.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runtime counterpart of the single-effect display check. It never evaluates the
        /// condition, yet a non-null Condition still counts as an option through HasOptions.
        /// </summary>
        internal virtual bool Passes(SpellEffectBase effect, SubSpecs subspec)
        {
            bool hasOptions = HasOptions();
            // IsWhitelisted treats an unnamed effect as whitelisted whenever Spells is present.
            bool whitelisted = IsWhitelisted(effect);
            if (hasOptions && whitelisted) return true;
            if (!hasOptions && Spells != null && !whitelisted) return false;
            if (OnlyHelpful &&
                !(effect is HealEffect || effect is HotEffect || effect is ShieldEffect ||
                  (effect is BuffEffect && effect.Json.IsAllyBuff)))
            {
                return false;
            }

            if (School != SpellSchools.None)
            {
                // If the effect has no owning spell, None is passed to GetSchool as the spell
                // school.
                SpellSchools effectSchool = effect.Json.GetSchool(effect.Spell?.Json.GetSchool() ?? SpellSchools.None);
                if (!SchoolInclusive)
                {
                    if (effectSchool != School) return false;
                }
                else
                {
                    if ((effectSchool & School) == SpellSchools.None)
                    {
                        return false;
                    }
                }
            }

            // The blacklist applies to the effect's own name. Unnamed effects can never be
            // blacklisted.
            if (ExcludedSpells != null && effect.Name != null && ExcludedSpells.Contains(effect.Name))
                return false;
            if (effect is DamageEffect dec)
            {
                if (OnlyPeriodic) return false;
                if (IsAutoAttack && !dec.IsAutoAttack) return false;
                if (ExcludeAutoAttacks && dec.IsAutoAttack) return false;
            }
            else if (effect is HealEffect)
            {
                if (IsAutoAttack) return false;
                if (OnlyPeriodic) return false;
            }
            else if (effect is DotEffect || effect is HotEffect)
            {
                if (IsAutoAttack || ExcludePeriodic) return false;
            }
            else if (HasDmgHealEffectOptions())
            {
                // Effect types outside the four damage and heal classes fail only when a damage or
                // heal flag is set.
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when Spells holds the action's name or the name of any of its effects. A null
        /// Spells is never whitelisted.
        /// </summary>
        internal bool IsWhitelisted(SpellAction action)
        {
            return Spells != null && (Spells.Contains(action.Json.Name) ||
                                      action.Effects.Any(x => Spells.Contains(x.Name)));
        }

        /// <summary>
        /// A null effect name counts as a match as long as Spells is present, even when the set is
        /// empty.
        /// </summary>
        internal bool IsWhitelisted(SpellEffectBase effect)
        {
            return Spells != null && (effect.Name == null || Spells.Contains(effect.Name));
        }

        /// <summary>
        /// Decides whether the whitelist is additive (options set) or exclusive (no options).
        /// Spells and ExcludedSpells are deliberately left out of this count.
        /// </summary>
        public virtual bool HasOptions(bool excludeCondition = false)
        {
            return IsActive ||
                   IsPassive ||
                   ExcludeItemsAndEnchants ||
                   HasPowerCost ||
                   HasAlternatePowerCost ||
                   OnlyHelpful ||
                   School != SpellSchools.None ||
                   (!excludeCondition && Condition != null) ||
                   HasDmgHealEffectOptions();
        }

        /// <summary>
        /// The four flags that constrain damage and heal effects. Any one of them enables the
        /// per-effect checks in all four matching methods.
        /// </summary>
        private bool HasDmgHealEffectOptions()
        {
            return IsAutoAttack || ExcludeAutoAttacks || OnlyPeriodic || ExcludePeriodic;
        }

        /// <summary>
        /// A filter counts as configured if any option is set or either name list is non-null, even
        /// when that list is empty.
        /// </summary>
        public bool IsNotEmpty()
        {
            return HasOptions() ||
                   Spells != null ||
                   ExcludedSpells != null;
        }
    }
}
