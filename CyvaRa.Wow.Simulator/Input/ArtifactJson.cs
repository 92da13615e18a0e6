/*
 * Describes one artifact for a single spec as input data: its names, spec, item ids, relic slot
 * colours and the list of its powers. The static Metadata tells the editor and validator which
 * fields exist, and ValidateAll passes that metadata and this instance to
 * InputJsonUtility.ValidateObject. HasPower ties the definition to a character: it finds a power
 * by code name, then reads the character's purchased rank for that power's Id.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyvaRa.Wow.Simulator.Input.Metadata;

    public class ArtifactJson : IValidatedEntity
    {
        public string Name;
        public string Title;

        public SubSpecs SubSpec;

        public int ItemId;

        /// <summary>
        /// OtherItemId and LinkColor have no entry in Metadata below, unlike the other fields.
        /// </summary>
        public int OtherItemId;

        public string LinkColor;

        /// <summary>
        /// Slot colours in order, one entry per relic slot.
        /// </summary>
        public List<GemColors> RelicSlots;

        /// <summary>
        /// Looked up by code name in HasPower, so each power's Name should be unique within the
        /// list, because only the first match is used.
        /// </summary>
        public List<ArtifactPowerJson> Powers;

        /// <summary>
        /// Yields exactly one result, the outcome of validating this object against Metadata, with
        /// the create flag passed through unchanged.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Shared by every instance. The order of the Properties list is the order the fields are
        /// described in. Each Name uses nameof, so renaming a field keeps its entry in step.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Artifact",
            Description = "A Legion Artifact for a single spec.",
            Type = typeof(ArtifactJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for this artifact.",
                    Type = typeof(string),
                    Required = true,
                    IsTitle = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for this artifact.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(SubSpec),
                    DisplayName = "Spec",
                    Description = "The spec this artifact is for.",
                    Type = typeof(SubSpecs),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(ItemId),
                    DisplayName = "Item ID",
                    Description = "ID of the item that has the relic slots on it.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(RelicSlots),
                    DisplayName = "Relic Slots",
                    Description = "The relic slots available on this artifact.",
                    Type = typeof(List<GemColors>),
                    IsEnumList = true,
                    Autocomplete = nameof(GemColors),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Powers),
                    DisplayName = "Powers",
                    Description = "The list of artifact powers.",
                    Type = typeof(ArtifactPowerJson),
                    Required = true,
                    IsList = true,
                    ListItemTitle = "Power",
                    IsReadOnly = true,
                }
            }
        };

        /// <summary>
        /// Returns true only when a power with this code name exists in Powers and the character's
        /// ArtifactPowers map holds a rank above zero under that power's Id. An unknown name
        /// returns false without touching the character.
        /// </summary>
        public bool HasPower(CharacterProfile player, string name)
        {
            // Compares names with ==, so the match is ordinal and case-sensitive. Null is returned
            // when no power matches.
            var power = this.Powers.FirstOrDefault(x => x.Name == name);
            if (power != null)
            {
                int rank;
                // The bool result of TryGetValue is ignored. The answer rests only on the rank it
                // writes out, which a standard dictionary sets to 0 for a missing key. For
                // example, a power with Id 7 and a stored rank of 3 gives true, and no entry for 7
                // gives false.
                player.Talents.ArtifactPowers.TryGetValue(power.Id, out rank);
                return rank > 0;
            }
            return false;
        }
    }
}
