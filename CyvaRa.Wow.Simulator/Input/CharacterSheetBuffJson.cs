/*
 * Describes one persistent stat modifier shown on the character sheet: which stat, how much, how
 * it combines with other sources of that stat, optional talent or set-bonus gates, and a
 * level-scaling flag. Checking is driven entirely by the static Metadata table. ValidateAll hands
 * that table and this instance to InputJsonUtility.ValidateObject. The table's nameof entries keep
 * each property name tied to its field, so renaming a field also renames its metadata entry.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class CharacterSheetBuffJson : IValidatedEntity
    {
        /// <summary>
        /// Required, and Metadata registers the enum member named None as this property's null
        /// value, so None stands for no stat chosen rather than a real stat.
        /// </summary>
        public WowStats Type;
        public WowStatCombineTypes CombineType;
        public double Amount;
        public string RequiredTalent;
        /// <summary>
        /// Metadata marks this IsIntList but not Required, so a buff with no set-bonus gate can
        /// leave it unset, which is null for an array field.
        /// </summary>
        public int[] RequiredSetBonus;
        public bool ScalesWithLevel;

        /// <summary>
        /// Yields exactly one result, the outcome of checking this object against Metadata. As an
        /// iterator it does nothing until enumerated, and the create flag is passed through
        /// unchanged.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }


        #region Metadata

        /// <summary>
        /// Static, so every instance shares one table. The Properties list carries the per-field
        /// rules: Type, Amount and CombineType are Required, while RequiredTalent, RequiredSetBonus
        /// and ScalesWithLevel are optional.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata {
            Title = "Character Sheet Buff",
            Description = "A persistent buff that shows up on the character sheet.",
            Type = typeof(CharacterSheetBuffJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata()
                {
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "The stat type to modify.",
                    Type = typeof(WowStats),
                    Required = true,
                    NullValue = "None",
                },
                new PropertyMetadata()
                {
                    Name = nameof(Amount),
                    DisplayName = "Amount",
                    Description = "Amount of the stat to add.",
                    Type = typeof(double),
                    Required = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(CombineType),
                    DisplayName = "Combine",
                    Description = "The method to use when combining this with other sources of this stat, e.g. some buffs are multiplicative, others are additive.",
                    Type = typeof(WowStatCombineTypes),
                    Required = true,
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(RequiredTalent),
                    DisplayName = "Required Talent",
                    Description = "Code name of the talent required to get this buff.",
                    Type = typeof(string),
                    Autocomplete = "Talent",
                },
                new PropertyMetadata()
                {
                    Name = nameof(RequiredSetBonus),
                    DisplayName = "Required Set Bonus",
                    Description = "Set bonus required to get this buff. Enter as tier,bonus e.g. 19,2 for the tier 19 2-piece bonus. Class hall sets are tier -1.",
                    Type = typeof(int[]),
                    IsIntList = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(ScalesWithLevel),
                    DisplayName = "Scales with Level?",
                    Description = "True if this buff scales with player level (rare).",
                    Type = typeof(bool),
                },
            }
        };

        #endregion
    }
}
