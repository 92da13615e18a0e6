/*
 * Groups an item's random variants, each a suffix ID with stats, under string keys.
 */
using System;
using System.Collections.Generic;

namespace CyvaRa.Wow.Classic
{
    public class ClassicItemVariationData
    {
        public int Id { get; set; }

        public Dictionary<String, RandomVariantData[]> RandomVariants { get; set; }

        public bool IsEmpty()
        {
            // True for a null or empty dictionary, because a null count fails the comparison.
            return !(RandomVariants?.Count > 0);
        }

        public class RandomVariantData
        {
            public int SuffixId { get; set; }
            public Dictionary<ClassicWowStats, int> Stats { get; set; }
        }
    }
}
