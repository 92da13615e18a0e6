/*
 * Holds the filter fields that decide whether a rotation entity applies to a given player, level
 * and boss mode. Each field has its own public static PropertyMetadata rather than a single
 * ObjectMetadata table; every one is placed in the "Metadata" group, and only Levels starts
 * collapsed. IsValid reads the filter sets and returns false at the first rule that fails.
 * IsVirtual and HealthThreshold are display data and are not read by IsValid.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class RotationEntityJson
    {
        /// <summary>
        /// A null or empty set means the entity applies at every level.
        /// </summary>
        public HashSet<RotationLevels> Levels;
        /// <summary>
        /// A null or empty set means the entity applies in every mode. Otherwise it needs at least
        /// one mode in common with the modes passed to IsValid.
        /// </summary>
        public HashSet<RotationModes> Modes;
        public bool IsVirtual;
        public HashSet<string> RequiredTalents;
        public HashSet<string> RequiredAzerites;
        public HashSet<string> RequiredItems;
        public HashSet<string> ExcludedTalents;
        public HashSet<string> ExcludedAzerites;
        public HashSet<string> ExcludedItems;
        /// <summary>
        /// IsValid ignores this value; it only serves as a display hint for healers.
        /// </summary>
        public double HealthThreshold;

        /// <summary>
        /// The Autocomplete values name the source of suggestions. Talents use "Talent", while
        /// azerite and item lists use "RealSpell".
        /// </summary>
        public static readonly PropertyMetadata LevelsMetadata = new PropertyMetadata
        {
            Name = nameof(Levels),
            DisplayName = "Levels",
            Description = "When choosing a rotation in the simulator, can also choose a 'level' for that rotation. By default all actions are included in all levels. Use this to limit to only specific level(s).",
            Type = typeof(HashSet<RotationLevels>),
            IsEnumList = true,
            Autocomplete = "RotationLevels",
            Group = "Metadata",
            IsGroupCollapsed = true
        };

        public static readonly PropertyMetadata ModesMetadata = new PropertyMetadata
        {
            Name = nameof(Modes),
            DisplayName = "Boss Modes",
            Description = "Flag an action as only relevant for specific boss modes. This will e.g. show AoE actions as inactive when using a single-target script.",
            Type = typeof(HashSet<RotationModes>),
            IsEnumList = true,
            Autocomplete = "RotationModes",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata IsVirtualMetadata = new PropertyMetadata
        {
            Name = nameof(IsVirtual),
            DisplayName = "Virtual?",
            Description = "True if this action is in the rotation simply because of how the simulator works, and wouldn't make much sense to someone reading the rotation in general.",
            Type = typeof(bool),
            Group = "Metadata"
        };

        public static readonly PropertyMetadata RequiredTalentsMetadata = new PropertyMetadata
        {
            Name = nameof(RequiredTalents),
            DisplayName = "Required Talents",
            Description = "All specified talents are required for this action. It is removed from the simulator and display if don't have all of these talents. If the spell itself has Required Talent set, this is not necessary.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "Talent",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata RequiredAzeritesMetadata = new PropertyMetadata
        {
            Name = nameof(RequiredAzerites),
            DisplayName = "Required Azerites",
            Description = "All specified azerite powers are required for this action. It is removed from the simulator and display if don't have all of these azerite powers.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "RealSpell",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata RequiredItemsMetadata = new PropertyMetadata
        {
            Name = nameof(RequiredItems),
            DisplayName = "Required Items",
            Description = "All specified items are required for this action. It is removed from the simulator and display if don't have all of these items. Not required if the spell itself is an item, that is handled automatically.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "RealSpell",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata ExcludedTalentsMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludedTalents),
            DisplayName = "Excluded Talents",
            Description = "Must not have any of the specified talents in order to use this action. It is removed from the simulator and display if have any of these talents.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "Talent",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata ExcludedAzeritesMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludedAzerites),
            DisplayName = "Excluded Azerites",
            Description = "Must not have any of the specified azerite powers in order to use this action. It is removed from the simulator and display if have any of these azerite powers.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "RealSpell",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata ExcludedItemsMetadata = new PropertyMetadata
        {
            Name = nameof(ExcludedItems),
            DisplayName = "Excluded Items",
            Description = "Must not have any of the specified items in order to use this action. It is removed from the simulator and display if have any of these items.",
            Type = typeof(HashSet<string>),
            IsStringList = true,
            Autocomplete = "RealSpell",
            Group = "Metadata"
        };

        public static readonly PropertyMetadata HealthThresholdMetadata = new PropertyMetadata
        {
            Name = nameof(HealthThreshold),
            DisplayName = "Health Threshold",
            Description = "For healers, display hint for the health threshold the desired target must be below for this action.",
            Type = typeof(double),
            Group = "Metadata"
        };

        /// <summary>
        /// Checks run in a fixed order: level, mode, talents, items, then azerite. The first
        /// failing rule returns false, so later lookups on player are skipped. Precondition: modes
        /// must be non-null whenever Modes is non-empty, because the lambda calls modes.Contains.
        /// </summary>
        internal bool IsValid(WowSimulatorPlayer player, RotationLevels level, HashSet<RotationModes> modes)
        {
            // For a null Levels, Count lifts to null and the comparison is false, so the level is
            // not checked. Example: Levels {A, B} with level C returns false, and level A
            // continues.
            if (Levels?.Count > 0 && !Levels.Contains(level))
            {
                return false;
            }
            // Example: Modes {X} with modes {X, Y} passes, and Modes {X} with modes {Y} returns
            // false.
            if (Modes?.Count > 0 && !Modes.Any(x => modes.Contains(x)))
            {
                return false;
            }
            // Every required talent must be held. A single missing one rejects the entity.
            if (RequiredTalents.If().Any(x => !player.HasTalent(x)))
            {
                return false;
            }
            // Holding any one excluded talent rejects the entity, even if the required talents are
            // all present.
            if (ExcludedTalents.If().Any(x => player.HasTalent(x)))
            {
                return false;
            }
            if (RequiredItems.If().Any(x => !player.HasItem(x)))
            {
                return false;
            }
            if (ExcludedItems.If().Any(x => player.HasItem(x)))
            {
                return false;
            }
            // Rank 0 counts as not having the azerite power. Example: a required power at rank 0
            // returns false, and at rank 2 it passes.
            if (RequiredAzerites.If().Any(x => player.AzeriteTraitRank(x) == 0))
            {
                return false;
            }
            // Any rank above 0 counts as having the excluded power, so even rank 1 rejects the
            // entity.
            if (ExcludedAzerites.If().Any(x => player.AzeriteTraitRank(x) > 0))
            {
                return false;
            }
            // Reached only when no filter rejected the entity, which includes the case where every
            // filter is null or empty.
            return true;
        }
    }
}
