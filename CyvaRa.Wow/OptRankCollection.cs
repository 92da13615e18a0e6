using System.Collections.Generic;

namespace CyvaRa.Wow {
    public class OptRankCollection {
        public string StrategyId { get; set; }
        public Dictionary<string, int> StrategyVersions { get; set; }
        public Dictionary<string, Dictionary<BonusRollRankingTypes, double>> GroupRankings { get; set; }
        public List<OptRankResult> Results { get; set; }
        /// <summary>
        /// True when the rankings were served from a stored result instead of computed.
        /// </summary>
        public bool FromCache { get; set; }
    }
    public class OptRankResult {
        public Slots Slot { get; set; }
        public double Score { get; set; }
        /// <summary>
        /// Carried beside Score so ranking can tell results that cross the threshold from those
        /// that do not.
        /// </summary>
        public bool IsAboveThreshold { get; set; }
        public double ScoreDps { get; set; }
        public double ScoreNps { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public int EnchantId { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public string GemId { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public string ItemId { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public HashSet<int> Azerite { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public int? InventoryId { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public bool IsOwned { get; set; }
        /// <summary>
        /// Key into GroupRankings of the owning collection.
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Used for comparison
        /// </summary>
        public bool IsBase { get; set; }
        /// <summary>
        /// Position in an upgrade list for this slot.
        /// </summary>
        public int UpgIndex { get; set; }
        public Item TempItem { get; set; }
        public string Reason { get; set; }
        public int ReasonInventoryId { get; set; }
        public List<SubSpecs> RelevantSpecs { get; set; }
    }
}
