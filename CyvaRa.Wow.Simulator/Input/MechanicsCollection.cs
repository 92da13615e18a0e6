/*
 * Holds one set of mechanics input: class, talent tree and character sheet, plus lists of arrays,
 * lookups, stats, functions, spells, enchants and items. Every list property starts empty, so it
 * is only null if a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Input
{
    public class MechanicsCollection : InputCollectionBase
    {
        public DateTime? LastUpdated { get; set; }
        public ClassJson Class { get; set; }
        public TalentTreeJson TalentTree { get; set; }
        public CharacterSheetJson CharacterSheet { get; set; }
        public List<ArrayJson> Arrays { get; set; } = new List<ArrayJson>();
        public List<LookupJson> Lookups { get; set; } = new List<LookupJson>();
        public List<StatJson> Stats { get; set; } = new List<StatJson>();
        public List<FuncJson> Functions { get; set; } = new List<FuncJson>();
        public List<SpellJson> Spells { get; set; } = new List<SpellJson>();
        /// <summary>
        /// Enchants and Items reuse SpellJson, the same type as Spells.
        /// </summary>
        public List<SpellJson> Enchants { get; set; } = new List<SpellJson>();
        public List<SpellJson> Items { get; set; } = new List<SpellJson>();
    }
}
