/*
 * Holds one cached optimisation result and its rank results under its cache key.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Data
{
    public class OptCacheEntry
    {
        public string CacheKey { get; set; }

        public OptResult Result { get; set; }

        public List<OptRankResult> RankResults { get; set; }
    }
}
