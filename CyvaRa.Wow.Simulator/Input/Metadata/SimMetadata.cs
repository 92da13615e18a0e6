/*
 * Holds the editor's reference data for configuration files. Nothing here runs simulation logic:
 * the class has no methods, only three lookup collections that other code reads. VirtualSpells is
 * looked up by placeholder name and ByType by the exact CLR type of a configuration object.
 * Functions is a flat list of formula function signatures, each built by a fluent chain. Static
 * field initializers run in textual order, so VirtualSpells is built first, ByType second and
 * Functions last. Only ByType reaches into other types' static members while it is being built.
 */
namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Central, read-only catalogue that the configuration editor uses for in-editor guidance: the
    /// placeholder spells, the metadata for each configuration object type, and the signatures and
    /// help text of the built-in formula functions. All three members are static readonly and
    /// filled by field initializers. They are built once, the first time the class is touched. If
    /// any initializer throws (for example a duplicate dictionary key), every later access to
    /// SimMetadata fails with a TypeInitializationException, not just the member that had the bad
    /// entry.
    /// </summary>
    public static class SimMetadata
    {
        /// <summary>
        /// Placeholder spells that stand for "whatever occupies this slot or setting" rather than
        /// one concrete spell, so a rotation can refer to a trinket slot or the configured potion
        /// without naming the item. Each key must equal the Name of its entry. The collection
        /// initializer calls Add, so a repeated key throws during type initialization rather than
        /// overwriting. The default string comparer is used, so lookups are case-sensitive
        /// ("usepotion" does not find "UsePotion"). Every entry here sets EditorOnly to true. Keep
        /// that flag on any new placeholder that follows the same pattern, so it is treated the
        /// same way as the existing five. The Use entries name something to use, and the Proc
        /// entries identify an effect caused by the item in that slot. Keep the two families
        /// distinct when adding more slots.
        /// </summary>
        public static readonly Dictionary<string, SpellMetadata> VirtualSpells = new Dictionary<string, SpellMetadata>()
        {
            { "UseTrinket1", new SpellMetadata() {
                Name = "UseTrinket1", DisplayName = "Use Trinket 1", EditorOnly = true,
                Description = "Use whatever trinket is in trinket slot 1. If the trinket has no on-use effect, does nothing. Will work for auto-generated trinkets and trinkets with custom code.",
            } },
            { "UseTrinket2", new SpellMetadata() {
                Name = "UseTrinket2", DisplayName = "Use Trinket 2", EditorOnly = true,
                Description = "Use whatever trinket is in trinket slot 2. If the trinket has no on-use effect, does nothing. Will work for auto-generated trinkets and trinkets with custom code.",
            } },
            { "UsePotion", new SpellMetadata() {
                Name = "UsePotion", DisplayName = "Use Potion", EditorOnly = true,
                Description = "Use the potion defined in the simulation setup. If the potion setting is None, then this does nothing. Note that healing, mana, and rejuvenation potions are separate and should be used by name where desired.",
            } },
            { "ProcTrinket1", new SpellMetadata() {
                Name = "ProcTrinket1", DisplayName = "Proc Trinket 1", EditorOnly = true,
                Description = "Can be used to identify e.g. a buff from a proc caused by the item in trinket slot 1. Will work for auto-generated trinkets and trinkets with custom code.",
            } },
            { "ProcTrinket2", new SpellMetadata() {
                Name = "ProcTrinket2", DisplayName = "Proc Trinket 2", EditorOnly = true,
                Description = "Can be used to identify e.g. a buff from a proc caused by the item in trinket slot 2. Will work for auto-generated trinkets and trinkets with custom code.",
            } },
        };

        /// <summary>
        /// Maps each configuration object's CLR type to the ObjectMetadata that describes its
        /// fields for the editor. Lookups are by exact type: the indexer and TryGetValue do not
        /// walk base classes, so a derived type needs its own entry. Each value is read from a
        /// static member of the keyed type. Reading it triggers that type's own static
        /// initialization, which must not read SimMetadata.ByType back, or it would see a field
        /// that is still null. ProcTriggerFilterJson is mapped to its TriggerMetadata member rather
        /// than a member named Metadata. Keep that pairing if the entry is moved or copied. Each
        /// type may appear only once; a second Add with the same key throws during type
        /// initialization.
        /// </summary>
        public static readonly Dictionary<Type, ObjectMetadata> ByType = new Dictionary<Type, ObjectMetadata>()
        {
            { typeof(SpellJson), SpellJson.Metadata },
            { typeof(EffectJson), EffectJson.Metadata },
            { typeof(ProcTriggerJson), ProcTriggerJson.Metadata },
            { typeof(SpellFilterJson), SpellFilterJson.Metadata },
            { typeof(ProcTriggerFilterJson), ProcTriggerFilterJson.TriggerMetadata },
            { typeof(BuffStatJson), BuffStatJson.Metadata },
            { typeof(VariableJson), VariableJson.Metadata },
            { typeof(ArrayJson), ArrayJson.Metadata },
            { typeof(LookupJson), LookupJson.Metadata },
            { typeof(StatJson), StatJson.Metadata },
            { typeof(FuncJson), FuncJson.Metadata },
            { typeof(ClassJson), ClassJson.Metadata },
            { typeof(TalentTreeJson), TalentTreeJson.Metadata },
            { typeof(TalentJson), TalentJson.Metadata },
            { typeof(CharacterSheetJson), CharacterSheetJson.Metadata },
            { typeof(CharacterSheetBuffJson), CharacterSheetBuffJson.Metadata },
            { typeof(RotationJson), RotationJson.Metadata },
            { typeof(RotationActionListJson), RotationActionListJson.Metadata },
            { typeof(RotationActionJson), RotationActionJson.Metadata },
            { typeof(RotationTargetJson), RotationTargetJson.Metadata },
            { typeof(RotationParameterJson), RotationParameterJson.Metadata },
            { typeof(BossJson), BossJson.Metadata },
            { typeof(BossNpcJson), BossNpcJson.Metadata },
            { typeof(BossNpcIntervalJson), BossNpcIntervalJson.Metadata },
            { typeof(BossPhaseJson), BossPhaseJson.Metadata },
            { typeof(BossPackJson), BossPackJson.Metadata },
            { typeof(BossAllyJson), BossAllyJson.Metadata },
            { typeof(BossActionJson), BossActionJson.Metadata },
            { typeof(LearnedValueJson), LearnedValueJson.Metadata },
            { typeof(BossHealerRuleJson), BossHealerRuleJson.Metadata },
            { typeof(BossDamageRuleJson), BossDamageRuleJson.Metadata },
            { typeof(TalentTreeInfoJson), TalentTreeInfoJson.Metadata },
            { typeof(TalentInfoJson), TalentInfoJson.Metadata },

        };

        /// <summary>
        /// Each entry is assembled by chaining Build, then zero or more AddParam calls, then
        /// Create. Build receives the function name, its return type, its help text and sometimes a
        /// trailing boolean, and the AddParam calls are written in the function's argument order;
        /// for example, Round lists number before decimals. Because this is a List rather than a
        /// dictionary, a duplicated name does not throw during type initialization, and callers
        /// that look up a function by name must search the list themselves. The PlayerLevel help
        /// text is built with string.Format, so the editor shows "(1 - 120)".
        /// </summary>
        public static readonly List<FunctionMetadata> Functions = new List<FunctionMetadata>()
        {
            FunctionMetadata.Build("Floor", typeof(double), "Math floor function.")
                .AddParam(typeof(double), "number")
                .Create(),
            FunctionMetadata.Build("Ceiling", typeof(double), "Math ceiling function.")
                .AddParam(typeof(double), "number")
                .Create(),
            FunctionMetadata.Build("Round", typeof(double), "Round to the specified number of decimal places.")
                .AddParam(typeof(double), "number", desc: "The number to round.")
                .AddParam(typeof(int), "decimals", desc: "The number of decimal places.")
                .Create(),
            FunctionMetadata.Build("Abs", typeof(double), "Math absolute value function.")
                .AddParam(typeof(double), "number")
                .Create(),
            FunctionMetadata.Build("Min", typeof(double), "Return the minimum of two numbers.")
                .AddParam(typeof(double), "number1")
                .AddParam(typeof(double), "number2")
                .Create(),
            FunctionMetadata.Build("Max", typeof(double), "Return the maximum of two numbers.")
                .AddParam(typeof(double), "number1")
                .AddParam(typeof(double), "number2")
                .Create(),
            FunctionMetadata.Build("Sqrt", typeof(double), "Math square root function.")
                .AddParam(typeof(double), "number")
                .Create(),
            FunctionMetadata.Build("Pow", typeof(double), "Math power function.")
                .AddParam(typeof(double), "x", desc: "A number to raise to a power.")
                .AddParam(typeof(double), "y", desc: "The power.")
                .Create(),
            FunctionMetadata.Build("Gear", typeof(Item), "Get the Item equipped in the specified slot, or null if no item is equipped in that slot.", false)
                .AddParam(typeof(Slots), "slot")
                .Create(),
            FunctionMetadata.Build("HasItem", typeof(bool), "Return true if the player has the specified item equipped in any slot. Parameter is the code name of the item (removes spaces and punctuation, words are camel-case, e.g. Donkey's Sword would be DonkeysSword).", false)
                .AddParam(typeof(string), "codeName", autoComplete: "RealSpell")
                .Create(),
            FunctionMetadata.Build("SubSpec", typeof(SubSpecs), "Get the player's sub-spec.", false)
                .Create(),
            FunctionMetadata.Build("Class", typeof(Classes), "Get the player's class.", false)
                .Create(),
            FunctionMetadata.Build("IsStrengthSpec", typeof(bool), "True if strength is the player's primary stat, including strength tank specs.", false)
                .Create(),
            FunctionMetadata.Build("IsAgilitySpec", typeof(bool), "True if agility is the player's primary stat, including agility tank specs.", false)
                .Create(),
            FunctionMetadata.Build("IsIntellectSpec", typeof(bool), "True if intellect is the player's primary stat.", false)
                .Create(),
            FunctionMetadata.Build("IsTank", typeof(bool), "True if the player is a tank.", false)
                .Create(),
            FunctionMetadata.Build("IsHealer", typeof(bool), "True if the player is a healer.", false)
                .Create(),
            FunctionMetadata.Build("IsDps", typeof(bool), "True if the player is a damager.", false)
                .Create(),
            FunctionMetadata.Build("IsMelee", typeof(bool), "True if the player is melee.", false)
                .Create(),
            FunctionMetadata.Build("IsDualWielding", typeof(bool), "True if the player is dual-wielding. Returns false for feral and guardian druids even though they equip two weapons; they don't use dual-wield mechanics.", false)
                .Create(),
            FunctionMetadata.Build("PlayerLevel", typeof(double), string.Format("Get the player's level (1 - {0}).", 120), false)
                .Create(),
            FunctionMetadata.Build("Race", typeof(Races), "Get the player's race.", false)
                .Create(),
            FunctionMetadata.Build("HasTalent", typeof(bool), "True if the player has the specified talent.", false)
                .AddParam(typeof(string), "name", desc: "The talent code name. If a talent name conflicts with another spell, function, or variable name, you can prepend the word 'Talent', e.g. use 'TalentDoubleTime' instead of 'DoubleTime'.", autoComplete: "Talent")
                .Create(),
            FunctionMetadata.Build("AzeriteTraitRank", typeof(double), "Rank that the player has in the specified azerite trait.", false)
                .AddParam(typeof(string), "name", desc: "The azerite spell code name.", autoComplete: "RealSpell")
                .Create(),
            FunctionMetadata.Build("EffectiveAzeriteTraitRank", typeof(double), "'Effective' rank that the player has in the specified azerite trait. This doesn't look at actual number of items with the trait, but instead the budget allocated to the trait compared to the player's average item level. Only useful in special cases.", false)
                .AddParam(typeof(string), "name", desc: "The azerite spell code name.", autoComplete: "RealSpell")
                .Create(),
            FunctionMetadata.Build("AzeriteItemBudget", typeof(double), "Equivalent to calling ItemBudget for all items with the specified azerite power, and adding the results together.", false)
                .AddParam(typeof(string), "name", desc: "The azerite spell code name.", autoComplete: "RealSpell")
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("AzeriteItemEffectBudget", typeof(double), "Equivalent to calling ItemEffectBudget for all items with the specified azerite power, and adding the results together.", false)
                .AddParam(typeof(string), "name", desc: "The azerite spell code name.", autoComplete: "RealSpell")
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("AzeriteItemRatingBudget", typeof(double), "Equivalent to calling ItemRatingBudget for all items with the specified azerite power, and adding the results together.", false)
                .AddParam(typeof(string), "name", desc: "The azerite spell code name.", autoComplete: "RealSpell")
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("HasSetBonus", typeof(bool), "True if the player has the specified set bonus.", false)
                .AddParam(typeof(int), "tier", "The set bonus tier, e.g. 18. Use negative for LFR set bonuses, e.g. -18 would be the tier 18 LFR bonuses.")
                .AddParam(typeof(int), "bonus", "The bonus, e.g. 2 for the 2-piece bonus, 4 for the 4-piece bonus, etc.")
                .Create(),
            FunctionMetadata.Build("ExpectedMaxHealth", typeof(double), "Get the player's expected max health, used in some tank mechanics.", false)
                .Create(),
            FunctionMetadata.Build("ExpectedStaminaBudget", typeof(double), "Get the player's expected stamina budget based on weighted average item level, used in expected max health formulas.", false)
                .Create(),
            FunctionMetadata.Build("Health", typeof(double), "Get the player's current health. You can use TotalMaxHealth to get any player's current max health though.", false)
                .Create(),
            FunctionMetadata.Build("HealthToMax", typeof(double), "Get the amount of health the player would need to reach max health. aka 'health deficit'.", false)
                .Create(),
            FunctionMetadata.Build("HealthPercent", typeof(double), "Get the player's current health as a percent of current max health.", false)
                .Create(),
            FunctionMetadata.Build("MaxPower", typeof(double), "Get the player's maximum power (rage, energy, mana, etc.).", false)
                .Create(),
            FunctionMetadata.Build("Power", typeof(double), "Get the player's current power (rage, energy, mana, etc.).", false)
                .Create(),
            FunctionMetadata.Build("PowerRegen", typeof(double), "Get the player's current power regen per second (used mainly for energy or mana).", false)
                .Create(),
            FunctionMetadata.Build("PowerToMax", typeof(double), "Get the amount of power the player would need to generate in order to reach max power. aka 'power deficit'.", false)
                .Create(),
            FunctionMetadata.Build("PowerSecToMax", typeof(double), "Seconds until the player would reach max power with current passive regen. Returns the fight duration if regen is currently 0 or negative.", false)
                .Create(),
            FunctionMetadata.Build("PowerSecToThreshold", typeof(double), "Seconds until the player would reach the specified power threshold with current passive regen. Returns the fight duration if regen is currently 0 or negative.", false)
                .AddParam(typeof(double), "threshold", desc: "The amount of power to reach.")
                .Create(),
            FunctionMetadata.Build("MaxAlternatePower", typeof(double), "Get the player's maximum alternate power (chi, insanity, combo points, etc.).", false)
                .Create(),
            FunctionMetadata.Build("AlternatePower", typeof(double), "Get the player's current alternate power (chi, insanity, combo points, etc.).", false)
                .Create(),
            FunctionMetadata.Build("AlternatePowerRegen", typeof(double), "Get the player's current alternate power regen per second (used mainly for insanity).", false)
                .Create(),
            FunctionMetadata.Build("AlternatePowerToMax", typeof(double), "Get the amount of alternate power the player would need to generate in order to reach max power. aka 'power deficit'.", false)
                .Create(),
            FunctionMetadata.Build("StatGear", typeof(double), "Get the amount of a stat that a player has directly on gear. Does not change during the course of a single iteration.", false)
                .AddParam(typeof(WowStats), "stat")
                .Create(),
            FunctionMetadata.Build("StatExtra", typeof(double), "Get the 'extra' amount of a stat that a player has. This is the total amount of additive bonuses from all sources. Used primarily in stat calculators.", false)
                .AddParam(typeof(WowStats), "stat")
                .Create(),
            FunctionMetadata.Build("StatRating", typeof(double), "Get the amount of rating that a player has for a specific stat. This is the total amount of rating from all sources. Used primarily in stat calculators.", false)
                .AddParam(typeof(WowStats), "stat")
                .Create(),
            FunctionMetadata.Build("StatMultiplier", typeof(double), "Get the total multiplier on a stat. This is the total amount of multiplicative bonuses from all sources. Used primarily in stat calculators.", false)
                .AddParam(typeof(WowStats), "stat")
                .Create(),
            FunctionMetadata.Build("TargetStatMultiplier", typeof(double), "Get the total multiplier on a stat, but just those on the current enemy target. Useful for rare cases where a spell is only buffed by e.g. damage multipliers on the target.", false)
                .AddParam(typeof(WowStats), "stat")
                .Create(),
            FunctionMetadata.Build("GlobalCooldownSec", typeof(double), "Get the current duration of the global cooldown, accounts for temporary haste effects, etc.", false)
                .Create(),
            FunctionMetadata.Build("Random", typeof(double), "Get a random integer between the specified lower (inclusive) and upper (exclusive) bound.", false)
                .AddParam(typeof(double), "lowerInclusive", desc: "Inclusive minimum value.")
                .AddParam(typeof(double), "upperExclusive", desc: "Exclusive maximum value.")
                .Create(),
            FunctionMetadata.Build("RandomFloat", typeof(double), "Get a random floating point number between 0 and 1.", false)
                .Create(),
            FunctionMetadata.Build("RandomInRange", typeof(double), "Randomize a value around the average within a specified range, e.g. 100, 0.2 would randomize to +/- 10%, or 90-110.", false)
                .AddParam(typeof(double), "average", desc: "The average value.")
                .AddParam(typeof(double), "range", desc: "The range, e.g. 0.4 would go to +/- 20% of the average.")
                .Create(),
            FunctionMetadata.Build("TargetLevel", typeof(double), "Get the current target's level.", false)
                .Create(),
            FunctionMetadata.Build("TargetCreatureType", typeof(CreatureTypes), "Get the current target's creature type (beast, demon, humanoid, etc.).")
                .Create(),
            FunctionMetadata.Build("TargetCreatureClass", typeof(CreatureClasses), "Get the current target's creature class (warrior or mage), really only used in armor calculations.")
                .Create(),
            FunctionMetadata.Build("IsAllyOfType", typeof(bool), "Returns true if the current ally target is of the specified type.", false)
                .AddParam(typeof(AllyTypes), "type", desc: "Ally type.")
                .Create(),
            FunctionMetadata.Build("CurrentPet", typeof(string), "If the current actor is a pet, returns the name.", false)
                .Create(),
            FunctionMetadata.Build("IsPet", typeof(bool), "Returns true if the current actor is a pet.", false)
                .Create(),
            FunctionMetadata.Build("CurrentTarget", typeof(string), "Get the current hostile target's name.", false)
                .Create(),
            FunctionMetadata.Build("CurrentAlly", typeof(string), "Get the current ally target's name.", false)
                .Create(),
            FunctionMetadata.Build("HaveTarget", typeof(bool), "True if have a current target and that target can be attacked (e.g. the current target is set and the NPC is not in an 'untargetable' interval of a boss script).", false)
                .Create(),
            FunctionMetadata.Build("TargetHealthPercent", typeof(double), "Get the current target's health as a percent of its total health.", false)
                .Create(),
            FunctionMetadata.Build("HighestTargetHealthPercent", typeof(double), "Get the target's health as a percent of its total health for the present target in attack range with the highest health remaining.", false)
                .Create(),
            FunctionMetadata.Build("BossHealthPercent", typeof(double), "Get the main boss's health as a percent of its total health. The 'main boss' is defined by the loaded boss script.", false)
                .Create(),
            FunctionMetadata.Build("TargetSecRemaining", typeof(double), "Get seconds remaining until the current target either dies or becomes untargetable, or 0 if already dead or untargetable.", false)
                .Create(),
            FunctionMetadata.Build("TargetSecUntilDeath", typeof(double), "Get seconds remaining until the current target will die and never come back, or 0 if the target is already dead and gone.", false)
                .Create(),
            FunctionMetadata.Build("BossSecRemaining", typeof(double), "Get seconds remaining until the main boss either dies or becomes untargetable. The 'main boss' is defined by the loaded boss script.", false)
                .Create(),
            FunctionMetadata.Build("BossSecUntilDeath", typeof(double), "Get seconds remaining until the main boss will die and never come back, or 0 if the main boss is already dead and gone. The 'main boss' is defined by the loaded boss script.", false)
                .Create(),
            FunctionMetadata.Build("FightPercentRemaining", typeof(double), "Get fight time remaining as a percent of total fight time.", false)
                .Create(),
            FunctionMetadata.Build("FightSecRemaining", typeof(double), "Get fight time remaining in seconds.", false)
                .Create(),
            FunctionMetadata.Build("FightDurationSec", typeof(double), "Get the total fight duration in seconds. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .Create(),
            FunctionMetadata.Build("TriggerHeal", typeof(double), "Used for triggers: for heals and heal received: the total raw healing. Shield Applied: total shield size. Shield Absorbed: total absorbed on that hit. Shield Removed: amount remaining/wasted. Overheal: amount overhealed.", false)
                .Create(),
            FunctionMetadata.Build("TriggerEffectiveHeal", typeof(double), "If an effect triggers from a heal effect, the effective healing done by the triggering effect is made available via this function. This excludes overhealing.", false)
                .Create(),
            FunctionMetadata.Build("TriggerDamage", typeof(double), "If an effect triggers from a damage effect, the damage dealt by the triggering effect is made available via this function.", false)
                .Create(),
            FunctionMetadata.Build("TriggerBaseDamage", typeof(double), "If an effect triggers from a damage effect, the base damage dealt by the triggering effect is made available via this function. 'Base' damage is more or less the non-crit damage the effect would have done.", false)
                .Create(),
            FunctionMetadata.Build("TriggerIsAvoidable", typeof(double), "For tanking, effects that trigger off damage taken, this will be true if the attack was an avoidable attack.", false)
                .Create(),
            FunctionMetadata.Build("TriggerIsPhysical", typeof(double), "For tanking, effects that trigger off damage taken, this will be true if the attack was physical damage.", false)
                .Create(),
            FunctionMetadata.Build("TriggerIsMelee", typeof(double), "For tanking, effects that trigger off damage taken, this will be true if the attack was flagged as a melee attack.", false)
                .Create(),
            FunctionMetadata.Build("TriggerPower", typeof(double), "If an effect triggers from a power change, the amount of power gained or consumed by the triggering effect is made available via this function.", false)
                .Create(),
            FunctionMetadata.Build("TriggerSpell", typeof(string), "If an effect triggers from another effect, the name of the spell of the triggering effect is made available via this function.", false)
                .Create(),
            FunctionMetadata.Build("TriggerSpellId", typeof(int), "If an effect triggers from another effect, the game spell ID of the spell of the triggering effect is made available via this function.", false)
                .Create(),
            FunctionMetadata.Build("TriggerFromDirectCast", typeof(bool), "Used in triggers. True if triggering from a direct cast of a spell rather than an indirect cast of that spell, e.g. the spell itself triggered off something else.", false)
                .Create(),
            FunctionMetadata.Build("TriggerType", typeof(bool), "Used in triggers. Set to the proc trigger type of the proc that triggered the current effect.", false)
                .Create(),
            FunctionMetadata.Build("ThisSpell", typeof(string), "Get the name of the current spell in some contexts, rarely used.", true)
                .Create(),
            FunctionMetadata.Build("ChainCount", typeof(double), "The number of times that a chain damage effect has chained. Only relevant within Damage, Crit Damage, Crit Chance, and Miss formulas for a damage effect.", false)
                .Create(),
            FunctionMetadata.Build("PowerSpent", typeof(double), "The amount of power spent on the current spell, useful for e.g. effects that scale damage based on power spent.", false)
                .Create(),
            FunctionMetadata.Build("AlternatePowerSpent", typeof(double), "The amount of alternate power spent on the current spell, useful for e.g. effects that scale damage based on alternate power spent.", false)
                .Create(),
            FunctionMetadata.Build("TargetsInRadius", typeof(double), "Get the number of valid targets within the radius of the specified spell were it cast on the current target (including the current target).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("AlliesInRadius", typeof(double), "Get the number of valid ally targets within the radius of the specified spell were it cast on the current ally target (including the current ally target).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("InjuredAlliesInRadius", typeof(double), "Get the number of valid, injured ally targets within the radius of the specified spell were it cast on the current ally target (including the current ally target).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(double), "threshold", desc: "Health threshold to be considered injured, e.g. 0.8 means anyone below 80% health.")
                .Create(),
            FunctionMetadata.Build("InjuredAlliesWithHot", typeof(double), "Get the number of valid, injured ally targets with the specified HoT on them.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(double), "threshold", desc: "Health threshold to be considered injured, e.g. 0.8 means anyone below 80% health.")
                .Create(),
            FunctionMetadata.Build("AlliesInExplicitRadius", typeof(double), "Get the number of valid ally targets within the specified explicit radius, can center on either current ally target or self.", false)
                .AddParam(typeof(double), "radiusYd", desc: "The radius in yards.")
                .AddParam(typeof(bool), "centerOnSelf", desc: "Whether to center on self or current ally target.")
                .Create(),
            FunctionMetadata.Build("InjuredAlliesInExplicitRadius", typeof(double), "Get the number of valid, injured ally targets within the specified explicit radius, can center on either current ally target or self.", false)
                .AddParam(typeof(double), "radiusYd", desc: "The radius in yards.")
                .AddParam(typeof(bool), "centerOnSelf", desc: "Whether to center on self or current ally target.")
                .AddParam(typeof(double), "threshold", desc: "Health threshold to be considered injured, e.g. 0.8 means anyone below 80% health.")
                .Create(),
            FunctionMetadata.Build("DistanceToAlly", typeof(double), "Get the distance in yards to the currently targeted ally, or 0 if no ally is targeted.", false)
                .Create(),
            FunctionMetadata.Build("DistanceToTarget", typeof(double), "Get the distance in yards to the currently targeted npc, or 0 if no npc is targeted.", false)
                .Create(),
            FunctionMetadata.Build("TargetsInRange", typeof(double), "Get the number of valid targets currently in attack range of the player.", false)
                .Create(),
            FunctionMetadata.Build("TargetsAvailable", typeof(double), "Get the number of valid targets available, even if they are currently out of range.", false)
                .Create(),
            FunctionMetadata.Build("CanAoe", typeof(bool), "Returns true if the specified AoE situation is happening or will happen in the future: the specified number of targets will be grouped within the specified radius of each other.", false)
                .AddParam(typeof(int), "targets", desc: "The minimum number of targets.")
                .AddParam(typeof(double), "radius", desc: "The maximum allowed distance (yards) between targets.")
                .Create(),
            FunctionMetadata.Build("SecondsUntilAoe", typeof(double), "Number of seconds until the specified AoE situation will become available: the specified number of targets will be grouped within the specified radius of each other. Returns 0 if already in that situation, or 6000 if it will never become available.", false)
                .AddParam(typeof(int), "targets", desc: "The minimum number of targets.")
                .AddParam(typeof(double), "radius", desc: "The maximum allowed distance (yards) between targets.")
                .Create(),
            FunctionMetadata.Build("SecondsUntilMove", typeof(double), "Number of seconds until the player will have to move for some reason. Returns 0 if already moving, or 6000 if will never have to move.", false)
                .Create(),
            FunctionMetadata.Build("IsMoving", typeof(bool), "True if currently moving.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilNoTarget", typeof(double), "Number of seconds until the player will have no targets that they can hit. Returns 0 if already in that situation, or 6000 if it will never happen again.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilHealPhase", typeof(double), "Number of seconds until a heal phase of the specified type will start. Returns 0 if already in one, or 6000 if one will never happen again.", false)
                .AddParam(typeof(SimHealEventTypes), "type", desc: "The type of heal phase.")
                .Create(),
            FunctionMetadata.Build("NextMovementDurationSec", typeof(double), "The duration of the next movement phase of a fight. Returns 0 if no movement will happen.", false)
                .Create(),
            FunctionMetadata.Build("NextNoTargetDurationSec", typeof(double), "The duration of the next phase of a fight that has no target that can be hit. Returns 0 if no such phase will happen.", false)
                .Create(),
            FunctionMetadata.Build("NextHealPhaseDurationSec", typeof(double), "The duration of the next heal phase of the specified type. Returns 0 if no such phase will happen. Returns the time remaining if already in one.", false)
                .AddParam(typeof(SimHealEventTypes), "type", desc: "The type of heal phase.")
                .Create(),
            FunctionMetadata.Build("SecondsUntilBigHit", typeof(double), "Number of seconds until a predictable big damage event will hit a tank.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilBigMagicHit", typeof(double), "Number of seconds until a predictable big magic damage event will hit a tank.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilBigPhysicalHit", typeof(double), "Number of seconds until a predictable big physical damage event will hit a tank.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilBigAvoidableHit", typeof(double), "Number of seconds until a predictable big avoidable (can be blocked, dodged, parries) damage event will hit a tank.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilAggro", typeof(double), "Number of seconds until a tank will regain aggro (taunt action in script), or 0 if already have aggro.", false)
                .Create(),
            FunctionMetadata.Build("SecondsUntilLoseAggro", typeof(double), "Number of seconds until a tank will lose aggro (off-tank taunt action in script), or 0 if don't have aggro.", false)
                .Create(),
            FunctionMetadata.Build("ImmunitiesDisabled", typeof(bool), "If true, immunities are disabled for the current boss script. Can use this in rotation logic to not use immunity abilities.", false)
                .Create(),
            FunctionMetadata.Build("ShieldAmountRemaining", typeof(double), "Get the amount remaining of the specified shield on the player, returns 0 if not on.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("CooldownSecRemaining", typeof(double), "Get the seconds remaining on the cooldown of the specified spell before the player can cast it again.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("ChargeSecRemaining", typeof(double), "Get the seconds remaining on the current charge of the specified spell.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("PetCooldownSecRemaining", typeof(double), "Get the seconds remaining on the cooldown of the specified spell before the named pet can cast it again.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(string), "pet", "Code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("PetChargeSecRemaining", typeof(double), "Get the seconds remaining on the current charge of the specified spell for a named pet.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(string), "pet", "Code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("ChargesRemaining", typeof(double), "Get the current number of charges remaining for a spell that the player cast. 'Normal' spells have 1 charge. Spells with no cooldown always have 1 charge remaining.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("PetChargesRemaining", typeof(double), "Get the current number of charges remaining for a spell that the named pet cast. 'Normal' spells have 1 charge. Spells with no cooldown always have 1 charge remaining.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(string), "pet", "Code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("TimerSecRemaining", typeof(double), "Get the seconds remaining on a timer. Returns 0 if the timer is not currently running. If the timer does not have a fixed duration, returns seconds until the next tick.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell the timer is under, or the code name of the timer effect if it has one.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("TimerTickNumber", typeof(double), "Get the current tick number for a timer. e.g. the first time it ticks this will be 1. Useful to do something different on each tick of a timer.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell the timer is under, or the code name of the timer effect if it has one.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotTickNumber", typeof(double), "Get the current tick number for a DoT. e.g. the first time it ticks this will be 1. Useful to do something different on each tick of a DoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell the DoT is under, or the code name of the DoT effect if it has one.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotTickNumber", typeof(double), "Get the current tick number for a HoT. e.g. the first time it ticks this will be 1. Useful to do something different on each tick of a HoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell the HoT is under, or the code name of the HoT effect if it has one.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsOnGcd", typeof(bool), "True if the player is currently waiting on the global cooldown to finish.", false)
                .Create(),
            FunctionMetadata.Build("WasLastCast", typeof(bool), "True if the specified spell was the last spell used by the player that triggered a global cooldown, started a cast, or started a channel.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("WasLastSpell", typeof(bool), "True if the specified spell was the last spell used by the player. Unlike WasLastCast, this includes spells that trigger no cooldown.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("Was2ndLastCast", typeof(bool), "True if the specified spell was the second to last spell used by the player that triggered a global cooldown, started a cast, or started a channel.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("Was2ndLastSpell", typeof(bool), "True if the specified spell was the second to last spell used by the player. Unlike WasLastCast, this includes spells that trigger no cooldown.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("Was3rdLastCast", typeof(bool), "True if the specified spell was the third to last spell used by the player that triggered a global cooldown, started a cast, or started a channel.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("Was3rdLastSpell", typeof(bool), "True if the specified spell was the third to last spell used by the player. Unlike WasLastCast, this includes spells that trigger no cooldown.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("LastSpellId", typeof(int), "Get the game spell ID of the last spell used by the player, or 0 if no spell has been used yet.", false)
                .Create(),
            FunctionMetadata.Build("SecondLastSpellId", typeof(int), "Get the game spell ID of the second to last spell used by the player, or 0 if no spell has been used yet.", false)
                .Create(),
            FunctionMetadata.Build("ThirdLastSpellId", typeof(int), "Get the game spell ID of the third to last spell used by the player, or 0 if no spell has been used yet.", false)
                .Create(),
            FunctionMetadata.Build("IsCasting", typeof(bool), "True if the specified spell is being cast by the current actor, but hasn't completed its cast yet. See IsPlayerCasting and IsPetCasting for more clarification on casting check options.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsPlayerCasting", typeof(bool), "True if the specified spell is being cast by the player, but hasn't completed its cast yet. Even if called from a pet action list, this will only check what the player is casting.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsPetCasting", typeof(bool), "True if the specified spell is being cast by the specified pet, but hasn't completed its cast yet. If more than one of that pet are currently active, returns true if any of them are casting the specified spell.", false)
                .AddParam(typeof(string), "pet", "The code name of the pet to check.", autoComplete: "Pet")
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsChanneling", typeof(bool), "True if the specified spell is being channeled by the current actor, but hasn't completed yet. See IsPlayerChanneling and IsPetChanneling for more clarification on channeling check options.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsPlayerChanneling", typeof(bool), "True if the specified spell is being channeled by the player, but hasn't completed yet. Even if called from a pet action list, this will only check what the player is channeling.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IsPetChanneling", typeof(bool), "True if the specified spell is being channeled by the specified pet, but hasn't completed yet. If more than one of that pet are currently active, returns true if any of them are channeling the specified spell.", false)
                .AddParam(typeof(string), "pet", "The code name of the pet to check.", autoComplete: "Pet")
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("CanUse", typeof(bool), "True if the specified spell can be used right now (checks cooldown, power cost, and any custom use condition on the spell).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("InActiveCast", typeof(bool), "True if currently executing from within an active cast of a spell, as opposed to executing as the result of a proc/trigger. Not relevant in rotations (will always return false).", false)
                .Create(),
            FunctionMetadata.Build("InFlight", typeof(double), "Returns the number of missiles currently in flight for the specified spell or damage effect.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or damage effect to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HasItemBuff", typeof(bool), "True if the player currently has a buff from an item use or proc (trinket, legendary, etc.).", false)
                .Create(),
            FunctionMetadata.Build("HasItemStatBuff", typeof(bool), "True if the player currently has a buff from an item use or proc (trinket, legendary, etc.) that gives the specified stat.", false)
                .AddParam(typeof(WowStats), "stat", desc: "The type of stat buff you want to check.")
                .Create(),
            FunctionMetadata.Build("BuffRemainingSec", typeof(double), "Get the number of seconds remaining on a buff before it will expire. Returns 0 if the buff is not currently active.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotRemainingSec", typeof(double), "Get the number of seconds remaining on a DoT on the current target before it will expire. Returns 0 if the DoT is not currently active.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotRemainingSec", typeof(double), "Get the number of seconds remaining on a HoT on the current ally target before it will expire. Returns 0 if the HoT is not currently active.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("CanRefreshDot", typeof(bool), "True if the specified DoT can be applied or refreshed on the current target without clipping. False if you have no target. Most useful for 30% rule DoTs. 'Stack' refresh type always returns true. 'Legacy' returns true if it is within the last tick of finishing. 'Extend' returns true if you would not waste at least half of the new duration being added. 'Restart' returns false if the DoT is up.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("CanRefreshHot", typeof(bool), "True if the specified HoT can be applied or refreshed on the current target without clipping. False if you have no ally target. Most useful for 30% rule HoTs. 'Stack' refresh type always returns true. 'Legacy' returns true if it is within the last tick of finishing. 'Extend' returns true if you would not waste at least half of the new duration being added. 'Restart' returns false if the HoT is up.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HasBuff", typeof(bool), "True if the current actor, player, hostile target, or friendly target has the specified buff/debuff.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("BuffStack", typeof(double), "Get the current number of stacks of the specified buff.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("BuffCount", typeof(double), "Get the current number of units that have the specified buff or debuff.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("BuffStat", typeof(double), "Get the amount of the specified stat that the specified buff is currently giving. Returns 0 if the buff is not active or the buff doesn't give that stat.", false)
                .AddParam(typeof(WowStats), "stat", "The stat to check for.")
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("CanExecuteTarget", typeof(bool), "Returns true if the current target is in execute range, as defined by ExecuteRange in the spec/class definition.", false)
                .Create(),
            FunctionMetadata.Build("HasHot", typeof(bool), "True if the player's current ally target (can be the player) has the specified HoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HasDot", typeof(bool), "True if the player's current target has the specified DoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotStack", typeof(double), "Get the current number of stacks that the player's current target has of the specified DoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotStack", typeof(double), "Get the current number of stacks that the player's current ally target has of the specified HoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotCount", typeof(double), "Get the number of targets that currently have the specified DoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotCount", typeof(double), "Get the number of ally targets that currently have the specified HoT.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(AllyTypes), "allyType", "The type of allies to check (e.g. get HoT count on only Melee allies), or None to check all allies.")
                .Create(),
            FunctionMetadata.Build("DotTickDamage", typeof(double), "Get the damage that the next tick of the specified DoT will do.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotTickHealing", typeof(double), "Get the healing that the next tick of the specified HoT will do.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("ItemBudget", typeof(double), "Multiply a coefficient by the trinket budget of the item in the slot associated to the current spell. Always rounds to a whole number.", false)
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("ItemEffectBudget", typeof(double), "Multiply a coefficient by the effect budget of the item in the slot associated to the current spell. Always rounds to a whole number. This is much smaller value than the normal trinket budget.", false)
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("ItemRatingBudget", typeof(double), "Multiply a coefficient by the trinket rating budget of the item in the slot associated to the current spell. Equivalent to calling ItemBudget, multiplying by the appropriate rating reduction, then flooring the result.", false)
                .AddParam(typeof(double), "coefficient", desc: "Value to multiply by the budget.")
                .Create(),
            FunctionMetadata.Build("DequeueSavedValue", typeof(double), "Get and remove the oldest saved value recorded by a named Save Value effect.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or Save Value effect.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("PeekSavedValue", typeof(double), "Get (but do not remove) the oldest saved value recorded by a named Save Value effect.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or Save Value effect.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SavedValueLength", typeof(double), "Get the number of entries in the saved value queue for the named Save Value effect (usually name is the same as the spell the effect is associated to).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or Save Value effect.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SavedValueTotal", typeof(double), "get the total of the values in the saved value queue for the named Save Value effect (usually name is the same as the spell the effect is associated to).", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or Save Value effect.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("IgnoredDamage", typeof(double), "Get the total amount of damage that was ignored while a named Ignore Damage effect was active.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell or Ignore Damage effect.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("TotalDamage", typeof(double), "Gets the total damage dealt to the specified targets up to this point in the simulation.", false)
                .AddParam(typeof(TargetModes), "target", "The targets to include in total damge.")
                .Create(),
            FunctionMetadata.Build("SpellSlot", typeof(Slots), "Returns the slot that the specified Spell or Effect is associated with, e.g. if the spell comes from an item or an enchant.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellDamage", typeof(double), "Returns the amount of damage that the named damage spell or effect will do, essentially executes its damage formula and returns the base damage (non-crit). Useful for e.g. a spell where the damage is based on another spell's damage.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellHealing", typeof(double), "Returns the amount of healing that the named heal spell or effect will do, essentially executes its healing formula and returns the base healing (non-crit). Useful for e.g. a spell where the healing is based on another spell's healing.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellPowerCost", typeof(double), "Returns the current power cost of a spell, including any current modifiers, reductions, etc.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellAlternatePowerCost", typeof(double), "Returns the current alternate power cost of a spell, including any current modifiers, reductions, etc.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellBasePowerCost", typeof(double), "Returns the base power cost of a spell. Effectively executes the power cost formula exactly as it appears on the wiki with no other modifiers applied from e.g. buffs.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellBaseAlternatePowerCost", typeof(double), "Returns the base alternate power cost of a spell. Effectively executes the power cost formula exactly as it appears on the wiki with no other modifiers applied from e.g. buffs.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellStatExtra", typeof(double), "Returns the spell-specific additive bonus to the specified stat. Rare to need this directly, but helps with a few edge cases.", false)
                .AddParam(typeof(WowStats), "stat", "The stat to get.")
                .AddParam(typeof(string), "spell", "The code name of the spell.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellStatMultiplier", typeof(double), "Returns the spell-specific extra multiplier to the specified stat. Rare to need this directly, but helps with a few edge cases.", false)
                .AddParam(typeof(WowStats), "stat", "The stat to get.")
                .AddParam(typeof(string), "spell", "The code name of the spell.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellCooldownSec", typeof(double), "Get the duration in seconds of the cooldown of the specified spell. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("ItemLockoutSec", typeof(double), "Get the duration in seconds of the lockout using the item in this slot will cause, or 0 if it won't cause a lockout or there is no item or no on-use item in the slot.", false)
                .AddParam(typeof(Slots), "slot", "The slot to check.")
                .Create(),
            FunctionMetadata.Build("SpellCharges", typeof(double), "Get the maximum number of charges that a spell can have when cast by the player. This is the MAX, not the remaining or current number of charges. 'Normal' spells or spells with no cooldown always return 1.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("PetSpellCharges", typeof(double), "Get the maximum number of charges that a spell can have when cast by the specified pet. This is the MAX, not the remaining or current number of charges. 'Normal' spells or spells with no cooldown always return 1.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .AddParam(typeof(string), "pet", "Code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("SpellCastTimeSec", typeof(double), "Get the duration in seconds of the cast time of the specified spell. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("SpellChannelTimeSec", typeof(double), "Get the duration in seconds of the channel time of the specified spell. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("MissileTravelTimeSec", typeof(double), "Get the duration in seconds of the missile travel time of the specified spell. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("WillArriveInTime", typeof(bool), "Returns true if the specified spell will finish casting and the missile fired will arrive before the current target dies or despawns.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("BuffDurationSec", typeof(double), "Get the duration in seconds of a buff. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotDurationSec", typeof(double), "Get the duration in seconds of a DoT. This is the TOTAL duration, not the remaining or elapsed duration, and does not account for extensions or accelerations. If there is no Duration specified, returns Ticks * Interval. Even if the DoT is not currently active, this will return a value, unlike DotTotalDurationSec.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotDurationSec", typeof(double), "Get the duration in seconds of a HoT. This is the TOTAL duration, not the remaining or elapsed duration.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotIntervalSec", typeof(double), "Get the current tick interval of a DoT. This is the TOTAL tick interval, not the remaining or elapsed duration of the current tick. If used when the DoT is not currently ticking, may return 0 for special kinds of DoTs.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotIntervalSec", typeof(double), "Get the current tick interval of a HoT. This is the TOTAL tick interval, not the remaining or elapsed duration of the current tick. If used when the HoT is not currently ticking, may return 0 for special kinds of HoTs.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotNextTickSec", typeof(double), "Get the time in seconds until the next tick of a DoT will happen. Returns 0 if the DoT is not currently active on the current target.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotTotalDurationSec", typeof(double), "Get the total duration of the current DoT, including modifications from extending or accelerating. Returns 0 if the DoT is not currently active on the current target.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotTicksDone", typeof(double), "Get the number of ticks already done on the current DoT. Returns 0 if the DoT is not currently active on the current target.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotExtendCount", typeof(double), "Get the number of times the current DoT has been extended. Returns 0 if the DoT is not currently active on the current target.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotNextTickSec", typeof(double), "Get the time in seconds until the next tick of a HoT will happen. Returns 0 if the HoT is not currently active on the current ally target.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("BuffMaxStack", typeof(double), "Get the maximum stacks that a buff can have.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("DotMaxStack", typeof(double), "Get the maximum stacks that a DoT can have.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("HotMaxStack", typeof(double), "Get the maximum stacks that a HoT can have.", false)
                .AddParam(typeof(string), "spell", "The code name of the spell to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("PetPower", typeof(double), "The named pet's current amount of power.", false)
                .AddParam(typeof(string), "pet", "The code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("IsSwitchOn", typeof(bool), "True if the specified switch is currently ON (switches are created by special Switch rotation actions to help simplify rotation logic).", false)
                .AddParam(typeof(string), "switch", "The code name of the switch to check.")
                .Create(),
            FunctionMetadata.Build("IsSwitchOff", typeof(bool), "True if the specified switch is currently OFF (switches are created by special Switch rotation actions to help simplify rotation logic).", false)
                .AddParam(typeof(string), "switch", "The code name of the switch to check.")
                .Create(),
            FunctionMetadata.Build("PetCount", typeof(double), "Get the number of pets with this name that are currently active.", false)
                .AddParam(typeof(string), "pet", "The code name of the pet to check.", autoComplete: "Pet")
                .Create(),
            FunctionMetadata.Build("PetsWithBuff", typeof(double), "Get the number of currently active pets that have the specified buff.", false)
                .AddParam(typeof(string), "pet", "The code name of the pet to check.", autoComplete: "Pet")
                .AddParam(typeof(string), "spell", "The code name of the buff spell or effect to check.", autoComplete: "Spell")
                .Create(),
            FunctionMetadata.Build("LearnedValueAverage", typeof(double), "Get the average for a learned value defined in the rotation. If no values have been seen yet, returns the defined default value, or 0 if there is no default.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the learned value to get.")
                .Create(),
            FunctionMetadata.Build("LearnedValueMin", typeof(double), "Get the min for a learned value defined in the rotation. If no values have been seen yet, returns the defined default value, or 0 if there is no default.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the learned value.")
                .Create(),
            FunctionMetadata.Build("LearnedValueMax", typeof(double), "Get the max for a learned value defined in the rotation. If no values have been seen yet, returns the defined default value, or 0 if there is no default.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the learned value.")
                .Create(),
            FunctionMetadata.Build("LearnedValueCount", typeof(double), "Get the number of data points collected for a learned value defined in the rotation.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the learned value.")
                .Create(),
            FunctionMetadata.Build("RotationParameter", typeof(double), "Get the current value of a rotation parameter.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the rotation parameter.")
                .Create(),
            FunctionMetadata.Build("AllyHealthPercent", typeof(double), "Percent health remaining on the current ally target.", false)
                .Create(),
            FunctionMetadata.Build("AllyMaxHealth", typeof(double), "Max health of the current ally target.", false)
                .Create(),
            FunctionMetadata.Build("MostInjuredAllyHealthPercent", typeof(double), "Percent health remaining of the most injured ally of the specified type. Use 'None' to check all allies.", false)
                .AddParam(typeof(AllyTypes), "type", desc: "The type of allies to check.")
                .Create(),
            FunctionMetadata.Build("AllyHasDebuff", typeof(bool), "Get the current value of a rotation parameter.", false)
                .AddParam(typeof(string), "name", desc: "The code name of the rotation parameter.")
                .Create(),
            FunctionMetadata.Build("Iif", typeof(double), "Given a condition, return trueVal if it is true, or falseVal if it is false.", false)
                .AddParam(typeof(bool), "condition", desc: "A boolean condition.")
                .AddParam(typeof(double), "trueVal", desc: "Number to return if condition is true.")
                .AddParam(typeof(double), "falseVal", desc: "Number to return if condition is false.")
                .Create(),
            FunctionMetadata.Build("LatestPetGeneration", typeof(double), "For a given pet name/type, the latest/current generation that has been summoned.", false)
                .AddParam(typeof(string), "name", desc: "Pet name.")
                .Create(),
            FunctionMetadata.Build("PetGeneration", typeof(double), "The pet 'generation' number for the current pet actor. If the current actor is not a pet, returns 0. Whenever a new instance of a pet is summoned, it gets a higher generation number than previously summoned pets. If a summon spawns multiple of the same pet at once, they will get the same generation number.", false)
                .Create(),
            FunctionMetadata.Build("IsHealerMelee", typeof(bool), "True if the player is set up as a melee healer for this simulation. Usually healers are ranged.", false)
                .Create(),
            FunctionMetadata.Build("NpcArmorConstant", typeof(double), "The NPC Armor Constant (K value) that determines how effective a tank's armor and block amount are. This depends on the Difficulty set on the boss script, and will change with each tier of content in BfA.", false)
                .Create(),
            FunctionMetadata.Build("ReoriginationMultiplier", typeof(double), "The Reorigination Array multiplier, e.g. if set to Disabled will be 0, if set to 225 secondary stat option, is 3.", false)
                .Create(),
            FunctionMetadata.Build("IsGiftOfTheLoaEnabled", typeof(bool), "If true, the Gift of the Loa set bonus option is enabled.", false)
                .Create(),
            FunctionMetadata.Build("OutOfCombat", typeof(bool), "True if currently out of combat. The next action not flagged as Can Use Out of Combat that is used at or after time zero will put the player into combat.", false)
                .Create(),
        };
    }
}
