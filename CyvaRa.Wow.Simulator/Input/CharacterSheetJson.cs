/*
 * Carries per-spec data used only to display character sheet stats: the spec, which mastery
 * coefficient the sheet shows, and a list of stat buffs. ValidateAll checks this object against
 * its static Metadata through InputJsonUtility.ValidateObject. In that table the Buffs entry names
 * CharacterSheetBuffJson as its item type and flags the property as a list.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class CharacterSheetJson : IValidatedEntity
    {
        public SubSpecs SubSpec;
        public MasteryCoefficientTypes DisplayMasteryCoefficient;
        /// <summary>
        /// Its Metadata entry gives the element type CharacterSheetBuffJson, not List, as Type, and
        /// relies on IsList to mark it as a collection.
        /// </summary>
        public List<CharacterSheetBuffJson> Buffs;

        /// <summary>
        /// Yields only the metadata-based result; unlike ClassJson, it adds no cross-field checks
        /// and changes no fields.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        #region Metadata

        public static readonly ObjectMetadata Metadata = new ObjectMetadata {
            Title = "Character Sheet",
            Description = "Extra information for calculating character sheet stats.",
            Type = typeof(CharacterSheetJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata()
                {
                    // Required and also flagged IsReadOnly in Metadata, so the spec must be
                    // present but is presented as not editable.
                    Name = nameof(SubSpec),
                    DisplayName = "Spec",
                    Description = "The spec.",
                    Type = typeof(SubSpecs),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(DisplayMasteryCoefficient),
                    DisplayName = "Display Mastery Coefficient",
                    Description = "The character sheet shows your Mastery percent using one of the possible coefficients. This lets us know which one that is.",
                    Type = typeof(MasteryCoefficientTypes),
                    Required = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(Buffs),
                    DisplayName = "Buffs",
                    Description = "Buffs that modify character sheet stats for this spec. This has no impact on simulation, only used for display.",
                    Type = typeof(CharacterSheetBuffJson),
                    IsList = true,
                    ListItemTitle = "Buff",
                },
            }
        };

        #endregion
    }
}
