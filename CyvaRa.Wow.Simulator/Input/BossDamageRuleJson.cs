using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Defines a rule of how damage is applied to allies by the boss.
    /// </summary>
    public class BossDamageRuleJson : IValidatedEntity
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
        /// List of NPCs this rule should be 'assigned' to. If there is no sub-encounter with one of the NPCs alive, this rule is never triggered.
        /// If omitted, this rule is active for the whole fight.
        /// </summary>
        public HashSet<string> Npcs;

        /// <summary>
        /// Interval types under which this rule is considered in force. E.g. you may want to only use a spell while an AoE heal is present.
        /// Also can be defined to opt-in to being able to use "relative" properties.
        /// </summary>
        public HashSet<SimHealEventTypes> IntervalTypes;

        /// <summary>
        /// If set, the timing properties (below) are specified relative to the start of each interval instead of relative to the starting simulator time.
        /// </summary>
        public bool RelativeToInterval;

        /// <summary>
        /// If defined, defines the start time for the first use of this spell. If not defined the first use is determined by the frequency.
        /// </summary>
        public FormulaJson StartSec;

        /// <summary>
        /// Frequency of use for this spell.
        /// </summary>
        public FormulaJson FrequencySec;

        /// <summary>
        /// If defined, the maximum number of times this spell is used. If not defined, there is no limit other than the beginning and end of the fight or the intervals.
        /// </summary>
        public FormulaJson UseCount;

        /// <summary>
        /// Times for this rule to be triggered, relative to fight start or each interval start based on the setting.
        /// </summary>
        public List<int> TimesSec;

        /// <summary>
        /// What kind of allies (players) to target.
        /// </summary>
        public HashSet<AllyTypes> AllyTargets;

        /// <summary>
        /// A condition that must be met to use the ability on an ally, in addition to all other triggers.
        /// </summary>
        public FormulaJson TargetCondition;

        /// <summary>
        /// How many individual ally targets to check when this is triggered.
        /// </summary>
        public FormulaJson TargetCount;

        /// <summary>
        /// If specified, the targets are picked once and then hit one at a time, cycling to the next target at this frequency.
        /// Cycle frequency in seconds.
        /// </summary>
        public FormulaJson TargetCycleFrequencySec;

        /// <summary>
        /// Damage amount as percent of ally's max health.
        /// </summary>
        public FormulaJson DamagePercent;

        /// <summary>
        /// Is it always the same amount or does it scale?
        /// </summary>
        public bool IsStatic;

        /// <summary>
        /// This applies healing absorption rather than damage.
        /// </summary>
        public bool IsHealAbsorb;

        /// <summary>
        /// If set, this is applied as a DoT. If IntervalSec is omitted, a debuff is applied to the player for this duration instead.
        /// </summary>
        public FormulaJson DurationSec;

        /// <summary>
        /// How often the DoT ticks.
        /// </summary>
        public FormulaJson IntervalSec;

        /// <summary>
        /// Max stack count for a DoT. If the DoT is applied while already on a target, adds a stack up to max stacks and refreshes duration. Damage
        /// scales with stack count.
        /// </summary>
        public FormulaJson MaxStack;

        /// <summary>
        /// If defined, this is an AoE damage spell.
        /// </summary>
        public FormulaJson MaxTargets;

        /// <summary>
        /// Radius for an AoE damage spell centered on the current target.
        /// </summary>
        public FormulaJson RadiusYd;

        /// <summary>
        /// How the AoE damage happens.
        /// </summary>
        public AoeModes AoeMode;

        /// <summary>
        /// An extra condition that must be achieved to include this target when AoeMode = Conditional.
        /// </summary>
        public FormulaJson AoeCondition;

        /// <summary>
        /// Object metadata to auto-generate a scripting UI.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Boss Damage Rule",
            Description = "A rule that controls how allies take raid damage.",
            Type = typeof(BossDamageRuleJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Each entry is tied to its field through nameof, so renaming a field also
                    // renames the entry and the two cannot drift apart. Title and Comment are the
                    // only entries without a Group. Every other property is assigned to General,
                    // Triggering, Behavior or Targeting. Only Title and Name are Required here,
                    // and Title is capped at 100 characters.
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
                    Name = nameof(Npcs),
                    DisplayName = "NPCs",
                    Description = "If specified, this rule is only active during intervals of these specified NPCs.",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    Autocomplete = nameof(Npcs),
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
                    Name = nameof(RelativeToInterval),
                    DisplayName = "Relative to Interval?",
                    Description = "By default, the timing properties are relative to the start of the fight. Check this to make them relative to the start of each relevant interval instead.",
                    Type = typeof(bool),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(StartSec),
                    DisplayName = "Start (sec)",
                    Description = "Seconds from the start of the fight or interval for the first trigger of this rule. Can be empty, see other properties for what happens.",
                    Type = typeof(FormulaJson),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(FrequencySec),
                    DisplayName = "Frequency (sec)",
                    Description = "Time between repeated triggers of this rule. If no Start specified, this is evaluated to get delay until first trigger. If 'Relative to Interval' is checked, the timing 'starts over' at the beginning of each interval.",
                    Type = typeof(FormulaJson),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(UseCount),
                    DisplayName = "Uses",
                    Description = "If specified, this rule will only be triggered this many times per fight. If 'Relative to Interval' is checked, this is number of times per interval.",
                    Type = typeof(FormulaJson),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(TimesSec),
                    DisplayName = "Times (sec)",
                    Description = "Explicit times to trigger this rule, either relative to fight start or each interval start based on 'Relative to Interval' setting. Must be whole second values. These can augment frequency rules, e.g. could say trigger 5 times every 3 seconds, and also explicitly at time 100 and 200.",
                    Type = typeof(List<int>),
                    IsIntList = true,
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(AllyTargets),
                    DisplayName = "Ally Targets",
                    Description = "If specified, only ally targets of these types are checked. Otherwise all allies are checked. Matching allies are always checked in a random order.",
                    Type = typeof(HashSet<AllyTypes>),
                    IsEnumList = true,
                    Autocomplete = nameof(AllyTypes),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(TargetCondition),
                    DisplayName = "Target Condition",
                    Description = "If specified, this custom condition is checked to determine if this can be used on an ally.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true,
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(TargetCount),
                    DisplayName = "Target Count",
                    Description = "If specified, let it trigger multiple times on this many ally targets each time it is checked.",
                    Type = typeof(FormulaJson),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(TargetCycleFrequencySec),
                    DisplayName = "Target Cycle Frequency (sec)",
                    Description = "If specified, the other target rules will be evaluated once at the start of the fight to get a list. Then it will hit just one of them, and cycle to the next target at this frequency, wrapping around once it reaches the end of the list.",
                    Type = typeof(FormulaJson),
                    Group = "Triggering",
                },
                new PropertyMetadata
                {
                    Name = nameof(DamagePercent),
                    DisplayName = "Damage %",
                    Description = "Amount of damage as a percent of the ally's max health, e.g. 0.5 to do damage equal to 50% of an ally's max health. Can use the Random functions to randomize if desired.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(IsHealAbsorb),
                    DisplayName = "Is Heal Absorb?",
                    Description = "If true, this applies heal absorption to the ally instead of doing damage.",
                    Type = typeof(bool),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(IsStatic),
                    DisplayName = "Static?",
                    Description = "If true, this is static and will not scale with the M+ Level simulator option.",
                    Type = typeof(bool),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(DurationSec),
                    DisplayName = "Duration (sec)",
                    Description = "How long this DoT lasts. If no Interval is specified, " +
                        "will apply a debuff for this duration is still applied. Presence of DoT or debuff can be checked with AllyHasDebuff.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(IntervalSec),
                    DisplayName = "Interval (sec)",
                    Description = "How often this DoT ticks.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(MaxStack),
                    DisplayName = "Max Stack",
                    Description = "Max stacks for a DoT. If the DoT is applied while already on a target, adds a stack up to max stacks and refreshes " +
                        "duration. Damage scales with stack count.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior",
                },
                new PropertyMetadata
                {
                    Name = nameof(MaxTargets),
                    DisplayName = "Max Targets",
                    Description = "The maximum number of targets this spell can hit. Set to -1 to indicate unlimited targets. Blank or zero means single target.",
                    Type = typeof(FormulaJson),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(RadiusYd),
                    DisplayName = "Radius (yards)",
                    Description = "The radius in yards for an AoE damage effect, centered on the current target.",
                    Type = typeof(FormulaJson),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(AoeMode),
                    DisplayName = "AoE Mode",
                    Description = "Most AoE is centered on the current target and will hit the N closest to the current target. "
                        + "Random will hit random targets within the radius. Conditional lets you use a custom rule to pick targets.",
                    Type = typeof(AoeModes),
                    Group = "Targeting",
                },
                new PropertyMetadata
                {
                    Name = nameof(AoeCondition),
                    DisplayName = "AoE Condition",
                    Description = "Each target within the AoE range is checked with this condition to determine if the AoE hits that target or not.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true,
                    DependsOnProperty = nameof(AoeMode),
                    DependsOnValues = new object [] { AoeModes.Conditional },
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
            // Metadata-driven checks come first. They cover the Required flags, MaxLength limits
            // and the IsIdentifier rule on Name, all declared in the Metadata list above. The
            // cross-field rules below cannot be expressed as per-property metadata, so they are
            // checked by hand.
            var baseError = InputJsonUtility.ValidateObject(Metadata, this, create);
            // The base result is always yielded first, whatever it holds, because callers expect
            // it in that position. Each later element is one friendly message per extra problem
            // found.
            yield return baseError;

            // The cross-field rules run only when an existing entity is being modified. A new
            // entity is checked only against the metadata, so a freshly created rule can hold
            // combinations that these checks would reject.
            if (!create)
            {
                // AoeCondition is the only way to pick targets in Conditional mode. The metadata
                // shows it only when AoeMode is Conditional (DependsOnValues), so without this
                // check a Conditional rule could be saved with no condition to test.
                if (AoeMode == AoeModes.Conditional && AoeCondition == null)
                {
                    // The message interpolates the enum name, so it tracks any rename of the
                    // Conditional member.
                    yield return $"An ally damage rule with AoE type {AoeModes.Conditional} must have an AoE condition.";
                }

                // A null set and an empty set are treated the same here through ?? 0. Relative
                // timing restarts at the start of each interval that the rule is assigned to. With
                // neither Npcs nor IntervalTypes given, nothing defines those intervals, so
                // StartSec, FrequencySec, UseCount and TimesSec would have no start point to be
                // measured from.
                if (RelativeToInterval && (Npcs?.Count ?? 0) == 0 && (IntervalTypes?.Count ?? 0) == 0)
                {
                    // Either list is enough on its own. For example, Npcs holding one name with
                    // IntervalTypes null passes the check.
                    yield return "If Relative to Interval is enabled, you must specify some valid intervals with either NPCs or Interval Types.";
                }

                // Chain, Smart and CenterOnSelf are valid AoeModes values that the editor still
                // offers, since AoeMode carries no DependsOnValues filter. They are rejected here
                // for damage rules. Conditional is allowed for damage rules, the reverse of the
                // healer rule, which rejects Conditional but accepts Smart and CenterOnSelf.
                if (AoeMode == AoeModes.Chain || AoeMode == AoeModes.Smart || AoeMode == AoeModes.CenterOnSelf)
                {
                    // This is reported on its own, so a rule can receive both this message and the
                    // Conditional message above only if the checks change. As written, the two
                    // checks cover disjoint AoeMode values.
                    yield return $"Chain, Smart and Center on Self AoE modes are not implemented for ally damage rules. Usually the other modes are sufficient behavior.";
                }
            }
        }
    }
}
