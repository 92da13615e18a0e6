using System.Collections.Generic;

namespace CyvaRa.Wow.Classic
{
    public class ClassicItemSet
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Partial results sorted by count requirement. 
        /// </summary>
        public Dictionary<int, Dictionary<ClassicWowStats, int>> Stats { get; set; }

        /// <summary>
        /// If known, description array indexed by (count-1)
        /// </summary>
        public Dictionary<int, List<string>> Bonuses { get; set; } = new Dictionary<int, List<string>>();

        /// <summary>
        /// Set of SubSpecs to which bonuses are relevant
        /// </summary>
        public HashSet<SubSpecs> RelevantSubSpecs { get; set; } = new HashSet<SubSpecs>();

        /// <summary>
        /// If known, the tier number of the set.
        /// </summary>
        public int? Tier { get; set; }

        /// <summary>
        /// If known whether this item is intended to be a PvP item
        /// </summary>
        public bool? IsPvp { get; set; }
    }
}
