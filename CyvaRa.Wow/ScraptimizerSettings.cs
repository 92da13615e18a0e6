/*
 * Holds mode flags, an item-level cutoff and excluded item IDs, and flattens them into a cache
 * key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyvaRa.Wow
{
    public class ScraptimizerSettings
    {
        public bool ModeGuaranteed { get; set; } = true;
        public bool ModeItemLevel { get; set; } = false;
        public bool ModeScore { get; set; } = false;
        public int ItemLevelCutoff { get; set; } = 30;
        public bool EveryAzerite { get; set; } = false;
        public bool EveryTrinket { get; set; } = false;
        public HashSet<int> ExcludedItems { get; set; } = new HashSet<int>();

        /// <summary>
        /// Fields are joined with tildes in a fixed order, and the excluded IDs are joined with
        /// commas inside the last field.
        /// </summary>
        public string ToCacheKey() => string.Join("~", ModeGuaranteed, ModeItemLevel, ModeScore, ItemLevelCutoff, EveryAzerite, EveryTrinket, string.Join(",", ExcludedItems.If().InOrder()));
    }
}
