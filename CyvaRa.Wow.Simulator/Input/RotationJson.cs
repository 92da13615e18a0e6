/*
 * Models a whole rotation: identity fields, the specs it targets, targeting rules, learned values,
 * parameters, movement spells, behaviour flags and its action lists. The static Metadata table
 * drives the shared validator and the editor. ValidateAll runs the metadata check, removes the
 * zero value from SubSpecs and, outside creation, requires at least one action list. SetDefaults
 * overwrites ActionLists with a pre-fight list and a main list, then fills the main list with
 * starter actions based on the spec. CloneIdentity copies only the identifying fields into a new
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    using SubSpecType = SubSpecs;

    public class RotationJson : IValidatedEntity
    {
        public bool Deleted;
        public string Name;
        public string Title;
        public string Description;
        public string ShareId;
        /// <summary>
        /// The field shares its name with its enum type; SetDefaults refers to enum members through
        /// the SubSpecType alias.
        /// </summary>
        public HashSet<SubSpecs> SubSpecs = new HashSet<SubSpecs>();
        public List<RotationTargetJson> TargetPriority = new List<RotationTargetJson>();
        /// <summary>
        /// LearnedValues and Parameters have no initializer and can be null. Unlike the other
        /// collections here, code must null-check them before use.
        /// </summary>
        public List<LearnedValueJson> LearnedValues;
        public List<RotationParameterJson> Parameters;
        /// <summary>
        /// The order matters: per the metadata, these spells are tried in the order entered.
        /// </summary>
        public List<string> MovementSpells = new List<string>();
        public bool EnableOffGcdChecks;
        public bool BloodlustEarly;
        public bool BloodlustLate;
        /// <summary>
        /// Starts empty, but SetDefaults replaces the whole list, and ValidateAll rejects it as
        /// empty outside creation.
        /// </summary>
        public List<RotationActionListJson> ActionLists = new List<RotationActionListJson>();

        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Rotation",
            Description = "A rotation controls the sequence of events in a simulation.",
            Type = typeof(RotationJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Title and Name are the only entries in this table flagged ValidateOnCreate.
                    // Name is also IsReadOnly, so it is meant to stay fixed once the rotation
                    // exists.
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for the rotation.",
                    Type = typeof(string),
                    MaxLength = 100,
                    Required = true,
                    IsTitle = true,
                    ValidateOnCreate = true
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "A globally unique name used to reference this rotation. Should be unique across all rotations for all specs, thus we recommend prefixing with the spec for spec-specific rotations, e.g. 'WarriorFurySpecialRotation'. Cannot be modified after creation.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    ValidateOnCreate = true,
                    IsReadOnly = true,
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(Description),
                    DisplayName = "Description",
                    Description = "Describe this rotation.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(SubSpecs),
                    DisplayName = "Specs",
                    Description = "The specs this rotation is for. Leave blank if a rotation is valid for many specs.",
                    Type = typeof(HashSet<SubSpecs>),
                    IsEnumList = true,
                    Autocomplete = "SubSpecs",
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(MovementSpells),
                    DisplayName = "Movement Spells",
                    Description = "A comma-separated list of spells that should be used when a player needs to move into range. These can either move the player (like charge) or give speed boosts (like stampeding roar). They will be tried in the order entered. If none are ready or they can't move the player far enough, the player will simply run until in range.",
                    Type = typeof(List<string>),
                    IsStringList = true,
                    Autocomplete = "Spell",
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(EnableOffGcdChecks),
                    DisplayName = "Enable Off-GCD Checking",
                    Description = "If turned on, check for whether off-GCD abilities can be used in between global cooldowns. " +
                                  "This will slow down the simulator in some cases or result in slightly less-optimal results, " +
                                  "but it can be desirable in some cases like tank simulation.",
                    Type = typeof(bool),
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(BloodlustEarly),
                    DisplayName = "Bloodlust Early?",
                    Description = "This is a hint if there are any data lookups that need to a priori know if bloodlust is used 'early' in this rotation (within first 20 sec of fight).",
                    Type = typeof(bool),
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(BloodlustLate),
                    DisplayName = "Bloodlust Late?",
                    Description = "This is a hint if there are any data lookups that need to a priori know if bloodlust is used 'late' in this rotation (at 35% mark or later).",
                    Type = typeof(bool),
                    Group = "General"
                },
                new PropertyMetadata
                {
                    Name = nameof(TargetPriority),
                    DisplayName = "Target Priority",
                    Description = "Custom targeting rules. The rotation will automatically fall back to the kill priority defined for the boss script if no other rules are provided.",
                    Type = typeof(RotationTargetJson),
                    IsList = true,
                    IsGroupCollapsed = true,
                    ListItemTitle = "Rule",
                    CanDisable = true
                },
                new PropertyMetadata
                {
                    Name = nameof(LearnedValues),
                    DisplayName = "Learned Values",
                    Description = "Some quantities are hard to predict or calculate, such as the duration of a cooldown that can be dynamically reduced based on a random event. " +
                                  "Use Learned Values to get good estimates from early iterations to use in later iterations.",
                    Type = typeof(LearnedValueJson),
                    IsList = true,
                    IsGroupCollapsed = true,
                    ListItemTitle = "Learned Value"
                },
                new PropertyMetadata
                {
                    Name = nameof(Parameters),
                    DisplayName = "Parameters",
                    Description = "These can be referenced by name via the RotationParameter function. Used for advanced custom batch simulation. Note that using parameters will slow "+
                                  "down the simulation a little.",
                    Type = typeof(RotationParameterJson),
                    IsList = true,
                    IsGroupCollapsed = true,
                    ListItemTitle = "Parameter"
                },
                new PropertyMetadata
                {
                    Name = nameof(ActionLists),
                    DisplayName = "Action Lists",
                    Description = "Action lists available to this rotation.",
                    Type = typeof(RotationActionListJson),
                    IsList = true,
                    ListItemTitle = "Action List"
                }
            }
        };

        /// <summary>
        /// This is an iterator, so each step runs only as the caller advances. If the caller stops
        /// after the first message, the SubSpecs cleanup below never runs.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
            // The literal 0 converts implicitly to the enum, so the member whose underlying value
            // is zero is removed. This mutates the object during validation, and it runs even when
            // create is true.
            SubSpecs?.Remove(0);
            if (create) yield break;
            // A null list and an empty list are both reported by the same message.
            if ((ActionLists?.Count ?? 0) == 0)
            {
                yield return "At least one Action List is required for a rotation.";
            }
        }

        public override string ToString()
        {
            // Only a null Title falls back to Name. An empty Title is returned as it is.
            return Title ?? Name;
        }

        /// <summary>
        /// Any existing action lists are discarded. The first new list is an Auto pre-fight list
        /// with its start formula at "-5", and the second is the main Auto list that receives all
        /// added actions.
        /// </summary>
        public void SetDefaults(SubSpecs subspec)
        {
            ActionLists = new List<RotationActionListJson>
            {
                new RotationActionListJson{Type = RotationActionListTypes.Auto, Description = "Put any pre-fight stuff you want here. Adjust the start time as necessary to fit your actions before time zero.",
                    IsPreFight = true, StartTimeSec = new FormulaJson {Formula = "-5"}},
                new RotationActionListJson{Type = RotationActionListTypes.Auto, Description = "This is your main rotation. Do most of your work here."}
            };
            // Last() is the main list because the pre-fight list was placed first.
            var list = ActionLists.Last();
            // Only physical DPS specs get an auto-attack action. Other specs start with the
            // bloodlust, potion, racial and trinket actions alone.
            if (subspec.IsPhysicalDps())
            {
                var main = "AutoAttackMain";
                // Non-dual-wielders get a null off-hand spell, unless a case below overrides it.
                var off = subspec.IsDualWielder() ? "AutoAttackOff" : null;
                // Example: HunterBeastMastery changes only the main-hand name to "AutoShot" and
                // keeps the off-hand from IsDualWielder. HunterSurvival and ShamanEnhancement
                // override both hands with their own names.
                switch (subspec)
                {
                    case SubSpecType.HunterBeastMastery:
                    case SubSpecType.HunterMarksmanship:
                        main = "AutoShot";
                        break;
                    case SubSpecType.HunterSurvival:
                        main = "AutoAttackMainSub";
                        off = "AutoAttackOffSub";
                        break;
                    case SubSpecType.ShamanEnhancement:
                        main = "AutoAttackMainEnhance";
                        off = "AutoAttackOffEnhance";
                        break;
                }
                // Added first, so auto-attack sits at the top of the list, and each check of the
                // list starts from the top.
                list.Actions.Add(new RotationActionJson{Type = RotationActionTypes.AutoAttack, MainHandSpell = main, OffHandSpell = off});
            }
            // These actions are appended after any auto-attack, and their order sets their
            // priority: bloodlust, potion, racial buffs, then trinket 1 and trinket 2.
            list.Actions.Add(new RotationActionJson{Type = RotationActionTypes.Spell, Name = "Bloodlust"});
            list.Actions.Add(new RotationActionJson {Type = RotationActionTypes.Spell, Name = "UsePotion"});
            list.Actions.Add(new RotationActionJson {Type = RotationActionTypes.RacialBuffs});
            list.Actions.Add(new RotationActionJson{Type = RotationActionTypes.Spell, Name = "UseTrinket1"});
            list.Actions.Add(new RotationActionJson{Type = RotationActionTypes.Spell, Name = "UseTrinket2"});
        }

        /// <summary>
        /// Copies Name, Title, Description and a new HashSet of SubSpecs, so changing the clone's
        /// specs does not touch the source. A null SubSpecs makes the HashSet constructor throw.
        /// All other fields take their initializer defaults, so ActionLists is empty and
        /// LearnedValues and Parameters are null.
        /// </summary>
        public RotationJson CloneIdentity()
        {
            return new RotationJson {Name = this.Name, Title = this.Title, Description = this.Description, SubSpecs = new HashSet<SubSpecs>(this.SubSpecs)};
        }
    }
}
