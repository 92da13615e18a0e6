/*
 * Describes one learned value, a figure recorded over earlier iterations for later ones to read,
 * along with its editor and validation metadata. ValidateAll first passes the static Metadata and
 * this instance to InputJsonUtility.ValidateObject. Outside creation, it then adds the per-type
 * name checks that the metadata does not express. SpellName, EffectName and SwitchName are tied to
 * Type through DependsOnProperty but carry no Required flag, so ValidateAll is the only place
 * their presence is enforced.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class LearnedValueJson : IValidatedEntity
    {
        public string Name;
        public string Description;
        /// <summary>
        /// Type decides which name field must be filled: Cooldown needs SpellName, BuffDps needs
        /// EffectName, and SwitchDuration needs SwitchName.
        /// </summary>
        public LearnedValueTypes Type;
        public string SpellName;
        public string EffectName;
        public string SwitchName;
        /// <summary>
        /// DefaultValue and Condition are both optional, since neither is marked Required in
        /// Metadata; Condition is the one flagged as a single-line formula.
        /// </summary>
        public FormulaJson DefaultValue;
        public FormulaJson Condition;
        /// <summary>
        /// Metadata shows this flag only when Type is SwitchDuration.
        /// </summary>
        public bool SwitchOffOnEnd;
        public bool ToTheDeath;

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates the result. The
        /// ValidateObject result is always yielded first, whatever it holds. With create true, that
        /// is the only item. With create false, at most one message follows, because Type can match
        /// only one of the three cases. Example: Type Cooldown with SpellName "" yields the
        /// ValidateObject result and then the Cooldown message.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
            if (!create)
            {
                // string.IsNullOrEmpty treats a null name and an empty name alike, so either one
                // triggers the message; a whitespace-only name passes.
                if (Type == LearnedValueTypes.Cooldown && string.IsNullOrEmpty(SpellName))
                {
                    yield return "You must specify a Spell Name for Cooldown Learned Values.";
                }

                if (Type == LearnedValueTypes.BuffDps && string.IsNullOrEmpty(EffectName))
                {
                    yield return "You must specify an Effect Name for Buff DPS Learned Values.";
                }

                if (Type == LearnedValueTypes.SwitchDuration && string.IsNullOrEmpty(SwitchName))
                {
                    yield return "You must specify a Switch Name for Switch Duration Learned Values.";
                }
            }
        }

        /// <summary>
        /// Each entry's Name is written to match a field of this class. Name and Type are the only
        /// entries marked Required, and only Name is marked IsIdentifier.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Learned Value",
            Description = "A value that is learned from previous iterations for use in later iterations.",
            Type = typeof(LearnedValueJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata()
                {
                    // The Type entry below sets NullValue to the string form of
                    // LearnedValueTypes.None.
                    Name = "Name",
                    DisplayName = "Code Name",
                    Description = "Code name for this learned value, use this in the LearnedValueXXX functions to retrieve the value.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true
                },
                new PropertyMetadata()
                {
                    Name = "Type",
                    DisplayName = "Type",
                    Description = "Cooldown will learn the duration of a variable-length cooldown. Switch Duration will learn how long a specified switch tends " +
                                  "to stay ON. Buff DPS will learn your average DPS from when a buff is applied/refreshed until it is removed/refreshed.",
                    Type = typeof(LearnedValueTypes),
                    Required = true,
                    NullValue = LearnedValueTypes.None.ToString()
                },
                new PropertyMetadata()
                {
                    Name = "SpellName",
                    DisplayName = "Spell Name",
                    Description = "The code name of the spell for which we want to learn the cooldown.",
                    Type = typeof(string),
                    Autocomplete = "RealSpell",
                    DependsOnProperty = "Type",
                    DependsOnValues = new object[] { LearnedValueTypes.Cooldown }
                },
                new PropertyMetadata()
                {
                    Name = "EffectName",
                    DisplayName = "Effect Name",
                    Description = "The code name of the effect for which we want to learn the DPS that you tend to do while the buff is active.",
                    Type = typeof(string),
                    Autocomplete = "Spell",
                    DependsOnProperty = "Type",
                    DependsOnValues = new object[] { LearnedValueTypes.BuffDps }
                },
                new PropertyMetadata()
                {
                    Name = "SwitchName",
                    DisplayName = "Switch Name",
                    Description = "The code name of the switch for which we want to learn the ON duration.",
                    Type = typeof(string),
                    DependsOnProperty = "Type",
                    DependsOnValues = new object[] { LearnedValueTypes.SwitchDuration }
                },
                new PropertyMetadata()
                {
                    Name = "SwitchOffOnEnd",
                    DisplayName = "Switch Off on End",
                    Description = "If the fight ends with the switch on, switch it off to pick up the last interval. Otherwise the last interval does not " +
                                  "go into the metric (partial last interval can skew it in many cases).",
                    Type = typeof(bool),
                    DependsOnProperty = "Type",
                    DependsOnValues = new object[] { LearnedValueTypes.SwitchDuration }
                },
                new PropertyMetadata()
                {
                    Name = "DefaultValue",
                    DisplayName = "Default Value",
                    Description = "Unless you supply a default value, the learned value will return 0 for average, min, and max until at least one " +
                                  "value has been recorded. The default value is calculated the first time a learned value is accessed without " +
                                  "any observed data.",
                    Type = typeof(FormulaJson)
                },
                new PropertyMetadata()
                {
                    Name = "Condition",
                    DisplayName = "Condition",
                    Description = "Best understood by example: say you want to learn the duration that a switch stays ON, but only if you don't have Bloodlust. " +
                                  "If your Condition is not HasBuff(Bloodlust), then the learned value will only be tracked if you do not have Bloodlust " +
                                  "when the switch turns ON.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true
                },
                new PropertyMetadata()
                {
                    Name = "ToTheDeath",
                    DisplayName = "Fight to the Death",
                    Description = "Useful in a few specific cases like Surrender to Madness: until the learned average stabilizes, let the fight go until " +
                                  "you die rather than the duration cutting you off.",
                    Type = typeof(bool)
                },
                new PropertyMetadata()
                {
                    Name = "Description",
                    DisplayName = "Description",
                    Description = "You should tell us what this is for and what you plan to do with it.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short"
                }
            }
        };
    }
}
