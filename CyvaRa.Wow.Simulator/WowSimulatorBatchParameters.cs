using System;
using System.Linq;

namespace CyvaRa.Wow.Simulator
{
    /// <summary>
    /// Current keeps the character's setting, Blank clears it, Isolate varies one choice at a time,
    /// All tries every combination.
    /// </summary>
    public enum SimBatchComboModes
    {
        Current,
        Blank,
        Isolate,
        All
    }

    public enum SimBatchComboTypes
    {
        Versions,
        Bosses,
        Rotations,
        Talents,
        Items,
        SetBonuses,
        Enchants,
        Azerite,
        Stats,
        Parameters
    }

    public enum SimBatchItemModes
    {
        None, // only the current items
        IncludeStats, // include all gear stats that match the current item slot
        IsolateEffect // ignore stats and only include the effect
    }

    /// <summary>
    /// Random picks listed step values; FullRandom picks any rounded value between the range ends.
    /// </summary>
    public enum SimBatchSampleModes
    {
        All,
        Random,
        FullRandom
    }

    public enum SimBatchStatModes
    {
        /// <summary>
        /// Evaluates all combos of explicit stat values.
        /// </summary>
        Explicit,
        /// <summary>
        /// Evaluates stats as ratios that are scaled by the standard allocation of the item level.
        /// </summary>
        Ratio
    }

    public enum SimDataParamColumnTypes
    {
        None,
        Lookup,
        Interpolate,
        Response
    }
}
