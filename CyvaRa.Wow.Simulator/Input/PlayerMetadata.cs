/*
 * Bundles the input for one player spec: a rotation id, class, talent tree and boss definitions,
 * plus lists of arrays, lookups, stat calculations, functions, spells, enchants and rotations.
 * Clone returns a copy that has its own lists.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Input
{
    public class PlayerMetadata
    {
        public SubSpecs SubSpec;
        public string RotationId;
        public ClassJson Class;
        public TalentTreeJson TalentTree;
        public BossJson Boss;
        /// <summary>
        /// The list fields are readonly, so they are never replaced and can only be filled by
        /// adding to them.
        /// </summary>
        public readonly List<ArrayJson> Arrays = new List<ArrayJson>();
        public readonly List<LookupJson> Lookups = new List<LookupJson>();
        public readonly List<StatJson> StatCalculations = new List<StatJson>();
        public readonly List<FuncJson> Functions = new List<FuncJson>();
        public readonly List<SpellJson> Spells = new List<SpellJson>();
        public readonly List<SpellJson> Enchants = new List<SpellJson>();
        public readonly List<RotationJson> Rotations = new List<RotationJson>();

        public PlayerMetadata(SubSpecs subSpec)
        {
            SubSpec = subSpec;
        }

        /// <summary>
        /// Shallow copy: the new lists hold the same entries, and Class, TalentTree and Boss are
        /// copied by assignment. A later Add or Remove on either object's lists leaves the other's
        /// lists unchanged, but the entries themselves are not cloned.
        /// </summary>
        public PlayerMetadata Clone()
        {
            var metadata = new PlayerMetadata(SubSpec)
            {
                RotationId = RotationId,
                Class = Class,
                TalentTree = TalentTree,
                Boss = Boss,
            };
            metadata.Arrays.AddRange(Arrays);
            metadata.Lookups.AddRange(Lookups);
            metadata.StatCalculations.AddRange(StatCalculations);
            metadata.Functions.AddRange(Functions);
            metadata.Spells.AddRange(Spells);
            metadata.Enchants.AddRange(Enchants);
            metadata.Rotations.AddRange(Rotations);
            return metadata;
        }
    }
}
