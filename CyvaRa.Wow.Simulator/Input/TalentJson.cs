/*
 * Holds one talent of a spec's tree as it is loaded from input JSON, together with a static
 * ObjectMetadata that gives each field's label, type and editing flags. ValidateAll hands that
 * metadata and this instance to InputJsonUtility.ValidateObject. Tier and Column place the talent
 * in the grid that TalentTreeInfoJson.CreateInfo and TalentTreeJson.HasTalent read, and Name is
 * the key that those lookups match on.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator.Input
{
    public class TalentJson : IValidatedEntity
    {
        /// <summary>
        /// One instance is shared by every talent. Each entry gets its Name from nameof, so the
        /// entry keeps pointing at the matching field if that field is renamed.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Talent",
            Description = "A single talent for a single spec.",
            Type = typeof(TalentJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata
                {
                    // IsIdentifier is set on this entry alone. Every entry in this list is
                    // read-only, and only the first six are required.
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code Name used in formulas to refer to this talent.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(SpellId),
                    DisplayName = "ID",
                    Description = "Game spell ID.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "This is auto-updated based on the spell ID.",
                    Type = typeof(string),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Icon),
                    DisplayName = "Icon",
                    Description = "This is auto-updated based on the spell ID.",
                    Type = typeof(string),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Tier),
                    DisplayName = "Tier",
                    Description = "0-based tier index.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                    RenderDefault = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Column),
                    DisplayName = "Column",
                    Description = "1-based column index.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(OnlyAoe),
                    DisplayName = "Only AoE?",
                    Description = "If true, this talent is only good for AoE.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotAny),
                    DisplayName = "Not Any?",
                    Description = "If true, this talent is utility and has no significant impact on DPS, HPS, or NPS.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotDps),
                    DisplayName = "Not DPS?",
                    Description = "If true, this talent has no impact on damage.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotHps),
                    DisplayName = "Not HPS?",
                    Description = "If true, this talent has no impact on healing.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotNps),
                    DisplayName = "Not NPS?",
                    Description = "If true, this talent has no impact on tankiness.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
            },
        };

        /// <summary>
        /// This is the game spell ID, and the metadata describes Title and Icon as auto-updated
        /// from it.
        /// </summary>
        public int SpellId;
        /// <summary>
        /// This is the code name used in formulas, and tree lookups match it with exact string
        /// equality.
        /// </summary>
        public string Name;
        public string Title;
        public string Icon;
        /// <summary>
        /// Tier is 0-based and Column is 1-based, and CreateInfo expects tiers 0 to 6 and columns 1
        /// to 3. For example, Tier 1 with Column 2 is the middle column of the second tier.
        /// </summary>
        public int Tier;
        public int Column;
        /// <summary>
        /// These flags stay false when they are omitted. Per the metadata, OnlyAoe marks a talent
        /// that is only good for AoE, and the Not flags mark talents with no damage, healing or
        /// tank impact.
        /// </summary>
        public bool OnlyAoe;
        public bool NotAny;
        public bool NotDps;
        public bool NotHps;
        public bool NotNps;

        /// <summary>
        /// Yields exactly one result, the outcome of validating this object against Metadata, and
        /// passes the create flag through unchanged.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }
    }
}
