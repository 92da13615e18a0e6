/*
 * Plain property bags with no behavior of their own. OptResult holds a chosen gear set per slot,
 * inventory gear, talents, potion and food choices, timing and score figures, and a list of
 * OptAlternateResult entries. Each alternate pairs identifying fields (key, trinket ids, an
 * azerite id, a stat) with the same score fields. Nothing here computes or checks values, so any
 * consistency between them is up to whoever fills them in.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow {
    public class OptResult {
        public string CacheKey { get; set; }

        public Dictionary<Slots, CharacterItem> Gear { get; set; }
        public Dictionary<Slots, CharacterItem> InventoryGear { get; set; }
        public string Talents { get; set;}
        public PotionTypes Potion { get; set; }
        public FoodTypes Food { get; set; }

        public double Combinations { get; set; }
        public long Ms { get; set; }
        public int ScoreItemLevel { get; set; }
        /// <summary>
        /// Score and BaseScore are long while their Dps and Nps parts are double; the Base group
        /// repeats the four score fields of the group above it.
        /// </summary>
        public long Score { get; set; }
        public bool IsAboveThreshold { get; set; }
        public double ScoreNps { get; set; }
        public double ScoreDps { get; set; }
        public long BaseScore { get; set; }
        public bool BaseIsAboveThreshold { get; set; }
        public double BaseScoreNps { get; set; }
        public double BaseScoreDps { get; set; }

        public bool IsPlaceholder { get; set; }

        public List<OptAlternateResult> AlternateResults { get; set; }

        public string PawnString { get; set; }

        /// <summary>
        /// StrategyId, StrategyVersions and FromCache have the same names and types as in
        /// OptRankCollection.
        /// </summary>
        public string StrategyId { get; set; }
        public Dictionary<string, int> StrategyVersions { get; set; }
        public bool FromCache { get; set; }

        /// <summary>
        /// shadowpriest only
        /// </summary>
        public Dictionary<WowStats, int> StatSuggestion { get; set; }
        /// <summary>
        /// shadowpriest only
        /// </summary>
        public Dictionary<WowStats, int> StatSuggestion2 { get; set; }
        public Dictionary<Slots, HashSet<SubSpecs>> OtherSpecAzerite { get; set; }
    }
    public class OptAlternateResult {
        public string Key { get; set; }
        public HashSet<string> Trinkets { get; set; }
        public int AzeriteId { get; set; }
        public WowStats Stat { get; set; }
        public double Score { get; set; }
        public bool IsAboveThreshold { get; set; }
        public double ScoreDps { get; set; }
        public double ScoreNps { get; set; }
        /// <summary>
        /// ScoreDelta is stored next to Score rather than derived from it, so nothing keeps the two
        /// in step.
        /// </summary>
        public double ScoreDelta { get; set; }
    }
}
