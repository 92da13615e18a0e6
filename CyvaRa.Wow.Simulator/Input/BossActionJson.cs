using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    ///     An action in a boss's attack script, such as damage, casts, buffs or debuffs that the boss applies
    ///     over the course of a fight.
    /// </summary>
    public class BossActionJson : IValidatedEntity
    {
        /// <summary>
        /// Code name for the action, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display name for this action.
        /// </summary>
        public string Title;
        /// <summary>
        /// Description of this action, make note of any nuances in your implementation.
        /// </summary>
        public string Description;

        /// <summary>
        /// Link to an npc -- will create a unique instance for each NPC, and do everything as normal but relative to when the NPC shows up, and will stop if the NPC goes away.
        /// </summary>
        public string LinkToNpc;

        /// <summary>
        /// Type of action.
        /// </summary>
        public BossActionTypes Type;

        /// <summary>
        /// Time at which to execute this action, in seconds. It is implied that the entire sequence of actions repeats once the end is reached.
        /// </summary>
        public FormulaJson TimeSec;

        /// <summary>
        /// Duration for things it makes sense to have a duration, like DoTs, damage increase buffs, etc.
        /// </summary>
        public FormulaJson DurationSec;

        /// <summary>
        /// Interval for things it makes sense to have an interval, like DoTs, melee attacks, etc.
        /// </summary>
        public FormulaJson IntervalSec;

        /// <summary>
        /// If an ability has a cast time, TimeSec indicates the start of the cast. Any repeating action not flagged as UsableWhileCasting (and melee) will pause during the cast.
        /// </summary>
        public FormulaJson CastTimeSec;

        /// <summary>
        /// If a 'once' action should repeat with a fixed interval.
        /// </summary>
        public FormulaJson RepeatSec;

        /// <summary>
        /// If an action should repeat, how long should it do that for?
        /// </summary>
        public FormulaJson RepeatDurationSec;

        /// <summary>
        /// The amount of damage, heal or buff. Meaning depends on Type.
        /// </summary>
        public FormulaJson Amount;

        /// <summary>
        /// For a stacking thing, the stack threshold after which it is considered 'big' for tank lookahead functions.
        /// </summary>
        public FormulaJson BigThreshold;

        /// <summary>
        /// If this action affects another action (e.g. a damage boost for some ability), then this should be its code name.
        /// </summary>
        public string AffectedAction;

        /// <summary>
        /// Occurs only once, relative to the entire fight duration, and is not repeated with the rest of the sequence.
        /// </summary>
        public bool Once;

        /// <summary>
        /// Is this a melee attack? This means it can be avoided in the same way as normal.
        /// </summary>
        public bool IsMelee;

        /// <summary>
        /// Is this is a bleed, not mitigated by armor (but by reductions).
        /// </summary>
        public bool IsBleed;

        /// <summary>
        /// This damage is predictable, a tank script might be able to prepare for it!
        /// </summary>
        public bool IsPredictable;

        /// <summary>
        /// Stacks up after each application rather than resetting.
        /// </summary>
        public bool IsStacking;

        /// <summary>
        /// Indicates that this action can be used while casting another action.
        /// </summary>
        public bool UsableWhileCasting;

        /// <summary>
        /// Usable only when the NPC is targetable.
        /// </summary>
        public bool OnlyWhileTargetable;

        /// <summary>
        /// This type of ability cannot be used when the player does not have aggro.
        /// </summary>
        public bool OnlyMainTarget;

        /// <summary>
        /// Short code name for the phase this is part of.
        /// </summary>
        public string Phase;

        /// <summary>
        /// Validate the whole input doc.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // All checks for an action come from the Metadata table below; this class adds no
            // cross-field rules. So a combination such as Once together with RepeatSec, or an
            // AffectedAction naming an action that does not exist, is not rejected here. The
            // property-level rules are the only ones that apply, including the Type rule, where
            // BossActionTypes.None is rendered through NullValue as the empty choice so that a
            // required Type cannot be left at None.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Dump the info.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Type comes first so that list entries group visually by kind. A null Name still
            // produces the type followed by a space, because string interpolation renders null as
            // empty.
            return $"{Type} {Name}";
        }

        /// <summary>
        /// Metadata for the UI (actually server usable).
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Boss Action",
            Description = "An action in a boss's attack script.",
            Type = typeof(BossActionJson),
            Properties =
            {
                new PropertyMetadata()
                {
                    // Unlike the array's Name, this entry is not IsReadOnly or ValidateOnCreate,
                    // so an action's code name stays editable after creation. Any AffectedAction
                    // in another action that points at the old name is not updated by anything
                    // shown here.
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for the action, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true
                },
                new PropertyMetadata()
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for this action.",
                    Type = typeof(string),
                    Required = true,
                    MaxLength = 100
                },
                new PropertyMetadata()
                {
                    Name = nameof(LinkToNpc),
                    DisplayName = "Link to NPC",
                    Description = "Link to an NPC -- will create a unique instance for each NPC, and do everything as normal but relative to when the NPC shows up, and will stop if the NPC goes away.",
                    Type = typeof(string)
                },
                new PropertyMetadata()
                {
                    Name = nameof(Phase),
                    DisplayName = "Link to Phase",
                    Description = "Link to a phase. This action will only occur within the specified phase.",
                    Type = typeof(string)
                },
                new PropertyMetadata()
                {
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "Type of action. We use a simplified model for now, ask for details if you don't understand something.",
                    Type = typeof(BossActionTypes),
                    Required = true,
                    NullValue = ""+BossActionTypes.None
                },
                new PropertyMetadata()
                {
                    Name = nameof(TimeSec),
                    DisplayName = "Time (sec)",
                    Description = "Time at which to execute this action. It is implied that the entire sequence of actions repeats once the end is reached.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(DurationSec),
                    DisplayName = "Duration (sec)",
                    Description = "Duration for things it makes sense to have a duration, e.g. DoTs, damage increase buffs, etc.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(IntervalSec),
                    DisplayName = "Interval (sec)",
                    Description = "Interval for things it makes sense to have an interval, e.g. DoTs, melee attacks, etc.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(CastTimeSec),
                    DisplayName = "Cast Time (sec)",
                    Description = "If an ability has a cast time, Time is the start of the cast. Any repeating action not flagged as usable while casting (and melee) will pause during the cast.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(RepeatSec),
                    DisplayName = "Repeat (sec)",
                    Description = "For a 'once' attack that you want to repeat with a fixed interval, use this. Need this so you could e.g. have a DoT be applied at a fixed interval, a super-popular tank swap mechanic.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(RepeatDurationSec),
                    DisplayName = "Repeat Duration (sec)",
                    Description = "Optional, can put a max duration on something set to Repeat.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(Amount),
                    DisplayName = "Amount",
                    Description = "Meaning depends on type, e.g. damaging types this is the damage, buffs this is the amount, etc.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(AffectedAction),
                    DisplayName = "Affected Action",
                    Description = "Code name for another action that this action affects. For example a damage increase might apply only to a particular action.",
                    Type = typeof(string)
                },

                new PropertyMetadata()
                {
                    Name = nameof(IsPredictable),
                    DisplayName = "Predictable?",
                    Description = "A predictable attack that tank scripts can look ahead for and time up mitigation. Generally only big/hard hits should be flagged as predictable.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(BigThreshold),
                    DisplayName = "Big Threshold",
                    Description = "For a stacking thing, can enter a stack threshold after which it is considered 'big' for tank lookahead functions.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = nameof(IsMelee),
                    DisplayName = "Melee?",
                    Description = "Flags this as a melee attack, some tank stuff only triggers on getting hit by enemy melee attacks.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(IsBleed),
                    DisplayName = "Bleed?",
                    Description = "Flags this as a bleed so that armor doesn't modify it (but other physical reductions will).",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(IsStacking),
                    DisplayName = "Stacking?",
                    Description = "If true and this is a buff, will stack up with each application rather than reset.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(UsableWhileCasting),
                    DisplayName = "While Casting?",
                    Description = "If true, this action can be used while casting another action.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(OnlyMainTarget),
                    DisplayName = "Only Main Target?",
                    Description = "If true, this action can only be used when the player has aggro.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(OnlyWhileTargetable),
                    DisplayName = "Only While Targetable?",
                    Description = "If true, this action can only be used when the NPC is targetable.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(Once),
                    DisplayName = "Once?",
                    Description = "Something that happens once, relative to the entire fight duration. Everything else will repeat in sequence once the end of the sequence is reached.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = nameof(Description),
                    DisplayName = "Description",
                    Description = "Description of this action, make note of any nuances in your implementation.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short"
                }
            }
        };
    }
}
