using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Defines healing controlled by AI healers.
    /// </summary>
    public class BossHealerRuleJson : IValidatedEntity
    {
        /// <summary>
        /// Non-display internal name of this rule and the spell it is based on. No spaces or special characters.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display name.
        /// </summary>
        public string Title;

        /// <summary>
        /// Freeform comments for the scriptor; ignored in processing.
        /// </summary>
        public string Comment;

        /// <summary>
        /// What type of healing this is.
        /// </summary>
        public AllyHealTypes Type;

        /// <summary>
        /// What healers can use this rule.
        /// </summary>
        public HashSet<AllyHealers> Healers;

        /// <summary>
        /// If defined, a custom condition that must be met to use this heal on an ally, e.g. to only heal allies under a certain amount of health.
        /// </summary>
        public FormulaJson UseCondition;

        /// <summary>
        /// Interval types under which this rule is considered in force. E.g. you may want to only use a spell while an AoE heal is present.
        /// If not specified, this rule is always in force.
        /// </summary>
        public HashSet<SimHealEventTypes> IntervalTypes;

        /// <summary>
        /// What kind of allies (players) to target.
        /// </summary>
        public List<AllyTypes> AllyTargets;

        /// <summary>
        /// How to filter allies for being injured or not.
        /// </summary>
        public AllyInjuredFilters AllyInjuredFilter;

        /// <summary>
        /// Order to check allies in. This is "shuffled" (varied slightly) based on injury percent where relevant.
        /// </summary>
        public AllySearchOrders AllySearchOrder;

        /// <summary>
        /// How long the cooldown of this spell is. If not specified, there is no cooldown.
        /// </summary>
        public FormulaJson CooldownSec;

        /// <summary>
        /// How long the heal takes to cast. If not specified, the spell is instant and triggers a global cooldown.
        /// </summary>
        public FormulaJson CastTimeSec;

        /// <summary>
        /// Amount of healing.
        /// </summary>
        public FormulaJson Healing;

        /// <summary>
        /// Chance for this heal to crit.
        /// </summary>
        public FormulaJson CritChance;

        /// <summary>
        /// How long this HoT lasts.
        /// </summary>
        public FormulaJson DurationSec;

        /// <summary>
        /// How often this HoT ticks.
        /// </summary>
        public FormulaJson IntervalSec;

        /// <summary>
        /// If defined, the maximum number of targets this heal can hit.
        /// </summary>
        public FormulaJson MaxTargets;

        /// <summary>
        /// Radius for an AoE heal effect centered on the current target.
        /// </summary>
        public FormulaJson RadiusYd;

        /// <summary>
        /// How the AoE healing happens.
        /// </summary>
        public AoeModes AoeMode;

        /// <summary>
        /// Is this a direct heal?
        /// </summary>
        public bool IsDirect;

        /// <summary>
        /// Is this the background healing that is always happening independent of anything else going on?
        /// </summary>
        public bool IsBackground;

        /// <summary>
        /// Is this the big cooldown used during AoE damage phases, in rotation with other healers?
        /// </summary>
        public bool IsBigCooldown;

        /// <summary>
        /// Object metadata to auto-generate a scripting UI.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Boss Healer Rule",
            Description = "A rule that controls the 'AI' healers.",
            Type = typeof(BossHealerRuleJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Each entry is tied to its field through nameof, so a rename keeps the
                    // metadata aligned with the field. Type has RenderDefault set and is Required,
                    // which makes the editor always show a value for it. The DependsOnProperty
                    // entries further down hide DurationSec and IntervalSec unless Type holds one
                    // of the listed heal types. Healing and Healers are also Required here, unlike
                    // anything on the damage rule beyond Title and Name.
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for the spell cast by this rule.",
                    Type = typeof(string),
                    Required = true,
                    MaxLength = 100,
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for this rule and the spell used by it. Must be CamelCase, no special characters, start with a capital letter.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    Group = "General",
                },
                new PropertyMetadata
                {
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "Kind of heal.",
                    Type = typeof(AllyHealTypes),
                    Required = true,
                    RenderDefault = true,
                    Group = "General",
                },
                new PropertyMetadata
                {
                    Name = nameof(IsDirect),
                    DisplayName = "Direct?",
                    Description = "Used for tank simulation. Flags this as a direct heal on the tank that is only used in response to tank health dipping too low. i.e. if the tank was tough enough, 'direct' heals would never be used.",
                    Type = typeof(bool),
                    Group = "General",
                },
                new PropertyMetadata
                {
                    Name = nameof(IsBackground),
                    DisplayName = "Background?",
                    Description = "Used for tank simulation. Flags this as a background heal that the tank would receive regardless of how much damage the tank is taking, e.g. HoTs, background AoE or splash healing, etc.",
                    Type = typeof(bool),
                    Group = "General",
                },
                new PropertyMetadata
                {
                    Name = nameof(IsBigCooldown),
                    DisplayName = "Big Cooldown?",
                    Description = "This is the 'big cooldown' to be used during AoE damage phases, in rotation with other healers.",
                    Type = typeof(bool),
                    Group = "General",
                },
                new PropertyMetadata
                {
                    Name = nameof(Healers),
                    DisplayName = "Healers",
                    Description = "Which healers should use this rule. TankHealerX are the healers in tanking simulations only. HealerX are the other ally healers in healing simulations only.",
                    Type = typeof(HashSet<AllyHealers>),
                    IsEnumList = true,
                    Autocomplete = nameof(AllyHealers),
                    Required = true,
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(UseCondition),
                    DisplayName = "Use Condition",
                    Description = "Condition that must be met to use this heal on an ally, e.g. AllyHealthPercent < 0.5 would only use it on an ally under half health.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true,
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(IntervalTypes),
                    DisplayName = "Interval Types",
                    Description = "If specified, this rule is only active during intervals flagged with the specified healing event types, e.g. maybe you only want to use a spell during an AoE healing phase.",
                    Type = typeof(HashSet<SimHealEventTypes>),
                    IsEnumList = true,
                    Autocomplete = nameof(SimHealEventTypes),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(AllyTargets),
                    DisplayName = "Ally Targets",
                    Description = "If specified, only allies of these types are tried as potential targets. The order can be meaningful based on search type.",
                    Type = typeof(List<AllyTypes>),
                    IsEnumList = true,
                    Autocomplete = nameof(AllyTypes),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(AllyInjuredFilter),
                    DisplayName = "Injured Filter",
                    Description = "By default, only check injured allies. This can be changed here.",
                    Type = typeof(AllyInjuredFilters),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(AllySearchOrder),
                    DisplayName = "Search Order",
                    Description = "By default, allies are checked in order by most to least injured, with a little 'fuzz' because humans can't reliably tell between e.g. someone at 19% or 20% health. Other search orders can be used. Closest is proximity to self. By type will go in order by the ally target types specified first.",
                    Type = typeof(AllySearchOrders),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(CooldownSec),
                    DisplayName = "Cooldown (sec)",
                    Description = "Cooldown of this spell (in seconds). Leave blank if there is no cooldown on this spell. Each ally that this rule applies to gets its own cooldown.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(CastTimeSec),
                    DisplayName = "Cast Time (sec)",
                    Description = "Cast time of this spell. If blank or zero, this spell will be instant and trigger a global cooldown.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(Healing),
                    DisplayName = "Healing",
                    Description = "Amount of healing. Can use the Random functions to randomize if desired. This should be based on the healer average item level defined on the boss script (which defaults to 875). Will be automatically scaled up or down if the ally healers' item levels are changed.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                    Required = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(CritChance),
                    DisplayName = "Crit Chance",
                    Description = "Chance for this heal to crit. It is recommended that ally heals have at least a 10-15% crit chance to be more realistic.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(DurationSec),
                    DisplayName = "Duration (sec)",
                    Description = "How long this HoT lasts.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object [] { AllyHealTypes.Hot, AllyHealTypes.Shield, AllyHealTypes.DamageReduction },
                },
                new PropertyMetadata
                {
                    Name = nameof(IntervalSec),
                    DisplayName = "Interval (sec)",
                    Description = "How often this HoT ticks.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object[] { AllyHealTypes.Hot },
                },
                new PropertyMetadata
                {
                    Name = nameof(MaxTargets),
                    DisplayName = "Max Targets",
                    Description = "The maximum number of targets this spell can heal. Set to -1 to indicate unlimited targets. Blank or zero means single target.",
                    Type = typeof(FormulaJson),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(RadiusYd),
                    DisplayName = "Radius (yards)",
                    Description = "The radius in yards for an AoE Heal effect, centered either on the current target or the player, depending on AoE mode. (Ally healers are assumed to be standing on top of the player for simplicity.)",
                    Type = typeof(FormulaJson),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(AoeMode),
                    DisplayName = "AoE Mode",
                    Description = "Most AoE is centered on the current target and will hit the N closest to the current target. "
                        + "Can also center on self and hit the N closest targets. "
                        + "Random will hit random targets within the radius. "
                        + "Smart will heal the N lowest health targets in the radius.",
                    Type = typeof(AoeModes),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(Comment),
                    DisplayName = "Comment",
                    Description = "Help people understand you.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                },
            },
        };

        /// <summary>
        /// Called by the scripting UI to validate an entity.
        /// </summary>
        /// <param name="create">Is this a new entity or an existing one being modified?</param>
        /// <returns>Enumerator with the base validation result first, then a friendly error message for each further problem.</returns>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Metadata-driven checks come first. They cover the Required flags on Title, Name,
            // Type, Healers and Healing, the MaxLength limits, and the identifier rule on Name.
            // The type-specific duration and interval rules below depend on Type and are checked
            // by hand.
            var baseError = InputJsonUtility.ValidateObject(Metadata, this, create);
            // The base result is always yielded first, whatever it holds. Later elements are one
            // message per further problem, in the order the checks appear below.
            yield return baseError;

            // The cross-field rules run only when an existing entity is being modified. A newly
            // created healer rule passes with just the metadata checks, even if, for example, it
            // is a HoT with no duration.
            if (!create)
            {
                // Only Hot needs both timing values. The metadata shows IntervalSec only for Hot,
                // and DurationSec for Hot, Shield and DamageReduction.
                if (Type == AllyHealTypes.Hot)
                {
                    // Either value missing is enough to fail. A HoT with DurationSec set but
                    // IntervalSec null gets the same single message as one missing both.
                    if (DurationSec == null || IntervalSec == null)
                    {
                        yield return "A HoT healer rule must have a duration and interval.";
                    }
                }

                // A Shield needs a duration but no interval, because IntervalSec is hidden for it
                // in the metadata. DamageReduction also shows DurationSec, but it is not required
                // here, so a DamageReduction rule without a duration passes.
                if (Type == AllyHealTypes.Shield && DurationSec == null)
                {
                    yield return "An absorb shield healer rule must have a duration";
                }

                // Chain and Conditional are rejected for healer rules. This is the reverse of the
                // damage rule, which allows Conditional but rejects Smart and CenterOnSelf. The
                // healer editor's AoE Mode description accordingly lists center-on-self, Random
                // and Smart behaviour. The healer rule also has no AoeCondition field, so a
                // Conditional mode would have no condition to evaluate.
                if (AoeMode == AoeModes.Chain || AoeMode == AoeModes.Conditional)
                {
                    // This message is yielded independently of the Hot and Shield checks above. A
                    // single invalid rule can therefore produce several messages in one pass.
                    yield return $"Chain and Conditional AoE modes are not implemented for ally healer rules. Usually a 'regular' AoE is sufficient behavior.";
                }
            }
        }
    }
}
