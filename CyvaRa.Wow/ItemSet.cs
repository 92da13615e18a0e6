using System.Collections.Generic;

namespace CyvaRa.Wow
{
    public class ItemSet
    {
        public int Id { get; set; }

        /// <summary>
        /// Bonus descriptions keyed by the number of pieces needed.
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
    }
}
