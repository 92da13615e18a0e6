using System.Collections.Generic;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Server-side data needed to rebuild an item's stats for any bonus ids, upgrade or item level.
    /// </summary>
    public class ItemMetadata
    {
        /// <summary>
        /// Item ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Share of the item budget per stat, in ten-thousandths.
        /// </summary>
        public Dictionary<WowStats, int> StatAlloc { get; set; } = new Dictionary<WowStats, int>();
        /// <summary>
        /// Per stat, how many socket costs are taken out of it.
        /// </summary>
        public Dictionary<WowStats, double> GemStatMult { get; set; }
        /// <summary>
        /// Game upgrade ids indexed by upgrade step; step 0 is the base item.
        /// </summary>
        public int[] UpgradeIds { get; set; }
        /// <summary>
        /// Bonus id that adds a socket to this item, if it can have one.
        /// </summary>
        public int? SocketVariant { get; set; }
        public bool HasMinorStatVariants { get; set; }
        public bool IsTitanforged { get; set; }
        /// <summary>
        /// True when the item has no item-level bonus id for its base level.
        /// </summary>
        public bool NoZeroTitanforgedId { get; set; }
        /// <summary>
        /// Bonus id lists of the item-level variants.
        /// </summary>
        public int[][] ItemLevelVariants { get; set; }
        /// <summary>
        /// Bonus id lists of the major variants (difficulties and keystone levels).
        /// </summary>
        public int[][] MajorVariants { get; set; }
        /// <summary>
        /// Bonus ids of the random stat variants this item can roll.
        /// </summary>
        public int[] RandomVariants { get; set; }
        /// <summary>
        /// Parsed special effect lines, filled into the item's descriptions per level and spec.
        /// </summary>
        public TooltipPreParser.PreParsedTooltip[] TooltipLines { get; set; }
    }
}
