/*
 * Serves item, set, enchant and spell data to the simulator from dictionaries carried in the
 * payload rather than from a live store. Item, ItemMetadata, ItemSet and Enchant index their
 * dictionaries directly and throw KeyNotFoundException on an unknown key. Spell and AzeriteSpell
 * instead return null when the dictionary is null or lacks the key. The level and sub-spec
 * parameters the interface asks for are accepted but change no lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimPayload : IGearRepository
    {
        public SubSpecs SubSpec { get; set; }

        public int PlayerLevel { get; set; }

        public GameModes GameMode { get; set; }

        public Dictionary<string, Item> Items { get; set; }

        public Dictionary<int, ItemMetadata> ItemMetadatas { get; set; }

        public Dictionary<int, ItemSet> ItemSets { get; set; }

        public Dictionary<int, Enchant> Enchants { get; set; }

        /// <summary>
        /// Gems asked for by id. Lookups go through Items, so a client adds the gems it receives there.
        /// </summary>
        public Dictionary<string, Item> Gems { get; set; }

        public Dictionary<int, Spell> Spells { get; set; }

        public Dictionary<string, Spell> AzeriteSpells { get; set; }

        public Dictionary<string, MechanicsCollection> Mechanics { get; set; }

        public Dictionary<string, RotationJson> Rotations { get; set; }

        public Dictionary<string, BossJson> Bosses { get; set; }
        
        /// <summary>
        /// Looks up by the character item's UniqueId alone; playerLevel and subspec are ignored.
        /// </summary>
        public Item Item(CharacterItem desc, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
        {
            return Items[desc.UniqueId];
        }

        public Item Item(string uniqueId, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
        {
            return Items[uniqueId];
        }

        public ItemMetadata ItemMetadata(int id) => ItemMetadatas[id];

        public ItemSet ItemSet(int id) => ItemSets[id];

        /// <summary>
        /// Returns the first set with the given tier that either has null RelevantSubSpecs or lists
        /// the sub-spec, or null if none matches; with several matches the winner follows
        /// dictionary enumeration order.
        /// </summary>
        public ItemSet ItemSetByTier(SubSpecs subspec, int tier)
        {
            return ItemSets.Values.FirstOrDefault(x => x.Tier == tier && (x.RelevantSubSpecs == null || x.RelevantSubSpecs.Contains(subspec)));
        }

        /// <summary>
        /// Ids 0 and -1 mean no enchant and yield null before the dictionary is touched; any other
        /// unknown id throws.
        /// </summary>
        public Enchant Enchant(int id, int playerLevel = 120)
        {
            if (id == 0 || id == -1)
            {
                return null;
            }
            return Enchants[id];
        }

        public Spell Spell(int id)
        {
            if (Spells == null || !Spells.TryGetValue(id, out var spell))
            {
                return null;
            }
            return spell;
        }

        public Spell AzeriteSpell(int id, Item item, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
        {
            // The key joins spell id and the item's item level, so spell 100 on an item of level
            // 385 is looked up as "100_385"; item must not be null.
            if (AzeriteSpells == null || !AzeriteSpells.TryGetValue(id + "_" + item.ItemLevel, out var spell))
            {
                return null;
            }
            return spell;
        }

        public Dictionary<string, SimDataLookup> DataLookups { get; set; }
    }
}
