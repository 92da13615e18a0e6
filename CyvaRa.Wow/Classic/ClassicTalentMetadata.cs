using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Metadata for one talent tree. Offset and each talent's Index together locate that tree's
    /// ranks in a profile's flat digit string.
    /// </summary>
    public class ClassicTalentMetadata
    {
        /// <summary>
        /// The index of the metadata
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// The offset of the index in the talent profile string
        /// </summary>
        public int Offset { get; set; }
        /// <summary>
        /// Sub-specialization of this talent tree
        /// </summary>
        public SubSpecs SubSpec { get; set; }
        /// <summary>
        /// Talents
        /// </summary>
        public ClassicTalent[] Talents { get; set; }

        /// <summary>
        /// One talent in a tree. Tier and Column place it on the grid, and ParentId names the
        /// talent its arrow comes from.
        /// </summary>
        public class ClassicTalent
        {
            /// <summary>
            /// Talent ID
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Talent name
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Talent icon name
            /// </summary>
            public string Icon { get; set; }
            /// <summary>
            /// Tooltips for each rank
            /// </summary>
            public Dictionary<int, string> Tooltips { get; set; }
            /// <summary>
            /// Max rank for the talent
            /// </summary>
            public int MaxRank { get; set; }
            /// <summary>
            /// The parent talent (arrow)
            /// </summary>
            public int ParentId { get; set; }
            /// <summary>
            /// Tier (absolute count)
            /// </summary>
            public int Tier { get; set; }
            /// <summary>
            /// Column count
            /// </summary>
            public int Column { get; set; }
            /// <summary>
            /// Detail index (used to find the talent in a profile)
            /// </summary>
            public int Index { get; set; }
        }
    }
}
