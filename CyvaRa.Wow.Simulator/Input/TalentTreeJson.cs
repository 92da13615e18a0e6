/*
 * Holds one spec's talent tree from input JSON, meaning its talents and an optional list of
 * defining talents, along with the metadata used to validate it, and answers whether a character
 * has a named talent selected. TalentTreeInfoJson.CreateInfo resolves talent names against the
 * Talents list held here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class TalentTreeJson : IValidatedEntity
    {
        /// <summary>
        /// Talents is required and read-only. DefiningTalents is for display only, and its
        /// description asks for comma-separated names with the most important first, of which up to
        /// four are shown.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Talent Tree",
            Description = "A talent tree for a single spec.",
            Type = typeof(TalentTreeJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata
                {
                    Name = nameof(SubSpec),
                    DisplayName = "Spec",
                    Description = "The spec this tree is for.",
                    Type = typeof(SubSpecs),
                    Required = true,
                    IsReadOnly = true,
                    IsTitle = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(DefiningTalents),
                    DisplayName = "Defining Talents",
                    Description = "For display only, when a talent tree is collapsed, displays up to 4 high priority 'defining talents' as a summary, in tier order. Enter talent code names separated by commas, most important first.",
                    Type = typeof(List<string>),
                    IsStringList = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(Talents),
                    DisplayName = "Talents",
                    Description = "The list of talents.",
                    Type = typeof(TalentJson),
                    Required = true,
                    IsList = true,
                    ListItemTitle = "Talent",
                    IsReadOnly = true,
                },
            },
        };

        public SubSpecs SubSpec;
        public List<string> DefiningTalents;
        public List<TalentJson> Talents;

        /// <summary>
        /// Yields a single validation result for this tree.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Finds the first talent with this exact code name and compares its Column with the value
        /// player.Talents holds at that talent's Tier. An unknown name returns false without
        /// indexing player.Talents. For example, a talent at tier 2 column 3 counts as held when
        /// player.Talents[2] is 3.
        /// </summary>
        public bool HasTalent(CharacterProfile player, string name)
        {
            var json = Talents.FirstOrDefault(x => x.Name == name);
            return json != null &&
                player.Talents[json.Tier] == json.Column;
        }
    }
}
