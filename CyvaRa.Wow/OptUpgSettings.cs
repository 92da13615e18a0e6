/*
 * Holds the options for one upgrade search and turns them into a cache key and a per-item filter.
 * The cache key keeps only the options that matter for the chosen Type. ItemFilter first applies
 * rules about the whole item, then walks the item's sources and accepts on the first one that
 * qualifies. IsExcluded reads ExcludedBosses, which maps difficulty to zone key to excluded boss
 * names, for raid, world-boss and bonus-roll sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CyvaRa;

namespace CyvaRa.Wow
{
    public class OptUpgSettings
    {
        public UpgradeFinderTypes Type { get; set; }
        public MythicPlusLevels MythicPlus { get; set; } = MythicPlusLevels.Mythic2;
        public bool WarfrontWeekly { get; set; }
        public bool ExcludeArathi { get; set; }
        public bool ExcludeDarkshore { get; set; }
        public Difficulties DungeonDifficulty { get; set; } = Difficulties.Mythic5;
        public int EmissaryItemLevel { get; set; }
        /// <summary>
        /// Only the BonusRoll and Raid keys serialize this map, and only the BonusRoll and Raid
        /// paths of ItemFilter consult it, through IsExcluded.
        /// </summary>
        public Dictionary<Difficulties, Dictionary<string, HashSet<string>>> ExcludedBosses { get; set; }
            = new Dictionary<Difficulties, Dictionary<string, HashSet<string>>>();

        /// <remarks>Two mythic+ searches with the same key have the same result, and two non-mythic+ searches have the same result. These are the only things the scanner considers for filtering offline characters.</remarks>
        public string ToCacheKey()
        {
            // Type itself is never added, so different types with the same option values produce
            // the same key, for example MythicPlus and MythicPlusCache at the same level.
            List<object> keys = new List<object>();
            bool isBossFinder = false;
            // Each type adds its own option values, then jumps with goto case into the shared
            // tail, which may append the exclusions and joins everything with underscores; for
            // example, Warfront with only WarfrontWeekly set gives True_False_False.
            switch (Type)
            {
                // BonusRoll also accepts mythic dungeon drops, checked against MythicPlus, so its
                // key holds both the level and the boss exclusions.
                case UpgradeFinderTypes.BonusRoll:
                    isBossFinder = true;
                    keys.Add(MythicPlus);
                    goto case UpgradeFinderTypes.MythicPlusAzerite;
                case UpgradeFinderTypes.Raid:
                    isBossFinder = true;
                    goto case UpgradeFinderTypes.MythicPlusAzerite;
                case UpgradeFinderTypes.MythicPlus:
                case UpgradeFinderTypes.MythicPlusCache:
                    keys.Add(MythicPlus);
                    goto case UpgradeFinderTypes.MythicPlusAzerite;
                case UpgradeFinderTypes.Dungeon:
                    keys.Add(DungeonDifficulty);
                    goto case UpgradeFinderTypes.MythicPlusAzerite;
                case UpgradeFinderTypes.Warfront:
                    keys.Add(WarfrontWeekly);
                    keys.Add(ExcludeArathi);
                    keys.Add(ExcludeDarkshore);
                    goto case UpgradeFinderTypes.MythicPlusAzerite;
                case UpgradeFinderTypes.Emissary:
                    keys.Add(EmissaryItemLevel);
                    goto case UpgradeFinderTypes.MythicPlusAzerite;

                case UpgradeFinderTypes.MythicPlusAzerite:
                case UpgradeFinderTypes.WorldBoss:
                case UpgradeFinderTypes.Crafted:
                case UpgradeFinderTypes.Purchased:
                case UpgradeFinderTypes.Reputation:
                    // Difficulties and zones are ordered by key before joining, so the key does
                    // not depend on dictionary insertion order; the shape is
                    // Diff=zoneA:b1,b2|zoneB:b3, with backslashes between difficulties.
                    if (isBossFinder)
                    {
                        var strings = new List<string>();
                        foreach (var kvp in ExcludedBosses.If().OrderBy(x => x.Key))
                        {
                            var strings2 = new List<string>();
                            foreach (var kvp2 in kvp.Value.If().OrderBy(x => x.Key))
                                strings2.Add(kvp2.Key + ":" + string.Join(",", kvp2.Value.If().InOrder()));
                            strings.Add($"{kvp.Key}={string.Join("|", strings2)}");
                        }
                        keys.Add(string.Join("\\", strings));
                    }
                    return String.Join("_", keys);
            }
            // Any Type not listed above ends here.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Item-wide rules return early; the loop then returns true on the first qualifying source
        /// and false if none qualifies.
        /// </summary>
        public bool ItemFilter(Item item, CharacterProfile player)
        {
            // A faction-locked item is rejected unless it matches the player's faction, and a
            // Neutral player skips this check.
            if (item.Faction != null && player.Faction != Factions.Neutral && item.Faction != player.Faction)
                return false;

            if (Type == UpgradeFinderTypes.Purchased)
                return item.BindType == ItemBindTypes.BindOnEquip;

            // This compares the item's own Difficulty, not the difficulty of any source.
            if (Type == UpgradeFinderTypes.Dungeon && item.Difficulty != DungeonDifficulty)
                return false;
            if (Type == UpgradeFinderTypes.Raid && !item.IsRaidItem())
                return false;
            if (Type == UpgradeFinderTypes.Crafted)
                return item.IsCrafted();

            foreach (var src in item.Sources.If())
            {
                if(Type == UpgradeFinderTypes.Reputation)
                {
                    if (src.Type != ItemSourceTypes.FactionReward)
                        continue;
                    return true;
                }
                if (Type == UpgradeFinderTypes.Warfront)
                {
                    if (src.Type != ItemSourceTypes.RareWorldDrop)
                        continue;
                    if (src.Description == "Arathi Highlands" && !ExcludeArathi)
                        return true;
                    if (src.Description == "Darkshore" && !ExcludeDarkshore)
                        return true;
                    continue;
                }
                if (Type == UpgradeFinderTypes.Emissary)
                {
                    // Weapons and off-hands are skipped for every source, so for Emissary they
                    // always end with false.
                    if (item.IsWeapon || item.Slot == Slots.OffHand)
                        continue;
                    if (src.Type == ItemSourceTypes.RareWorldDrop && src.Description == "Arathi Highlands" && GearConstants.AzeriteSlots.Contains(item.Slot))
                        return true;
                    // This returns on the first source that is not the Arathi azerite case, so
                    // later sources are not checked for Emissary.
                    return src.Type == ItemSourceTypes.WorldQuest && (src.Description != null || item.Slot == Slots.Finger1 || item.Slot == Slots.Trinket1);
                }

                // Every remaining type needs a difficulty from ToBossInfo, and a source without
                // one is skipped.
                var (difficulty, zone, boss) = src.ToBossInfo(item);
                if (!difficulty.HasValue)
                    continue;

                if (Type == UpgradeFinderTypes.WorldBoss && zone != "WorldBoss")
                    continue;
                // World-boss sources are decided here: BonusRoll accepts them unless excluded,
                // WorldBoss accepts all of them, and every other type skips them.
                if (zone == "WorldBoss")
                {
                    switch (Type)
                    {
                        case UpgradeFinderTypes.BonusRoll:
                            if (IsExcluded(difficulty.Value, zone, boss))
                                continue;
                            return true;
                        case UpgradeFinderTypes.WorldBoss:
                            return true;
                        default:
                            continue;
                    }
                }

                // Raid items count only for BonusRoll and Raid, and every other type skips these
                // sources.
                if (item.IsRaidItem())
                {
                    switch (Type)
                    {
                        case UpgradeFinderTypes.BonusRoll:
                        case UpgradeFinderTypes.Raid:
                            if (IsExcluded(difficulty.Value, zone, boss))
                                continue;
                            return true;
                        default:
                            continue;
                    }
                }

                switch (Type)
                {
                    case UpgradeFinderTypes.BonusRoll:
                    case UpgradeFinderTypes.MythicPlus:
                    case UpgradeFinderTypes.MythicPlusCache:
                    case UpgradeFinderTypes.Dungeon:
                        // tertId is the first major-variant bonus ID, or 0 when none matches. Its
                        // mapped level must be MythicPlusLevels.None for Dungeon and the selected
                        // MythicPlus level for the other types.
                        if (difficulty == Difficulties.Mythic)
                        {
                            int tertId = item.BonusIds.If().FirstOrDefault(x => BonusIds.IsMajorVariant(x));
                            MythicPlusLevels expected = (Type == UpgradeFinderTypes.Dungeon ? MythicPlusLevels.None : MythicPlus);
                            if (BonusIds.BonusIdToMythicPlus[tertId] != expected)
                                continue;
                        }
                        break;

                    case UpgradeFinderTypes.MythicPlusAzerite:
                        // A null Azerites list fails this check just as an empty one does, and
                        // mythic drops must map to level 4, 7 or 10.
                        if (!(item.Azerites?.Count > 0))
                            continue;
                        if (difficulty == Difficulties.Mythic)
                        {
                            int tertId = item.BonusIds.If().FirstOrDefault(x => BonusIds.IsMajorVariant(x));
                            if (BonusIds.BonusIdToMythicPlus[tertId] != MythicPlusLevels.Mythic4
                                && BonusIds.BonusIdToMythicPlus[tertId] != MythicPlusLevels.Mythic7
                                && BonusIds.BonusIdToMythicPlus[tertId] != MythicPlusLevels.Mythic10)
                                continue;
                        }
                        break;
                }

                switch (Type)
                {
                    case UpgradeFinderTypes.MythicPlus:
                    case UpgradeFinderTypes.MythicPlusCache:
                        // Any non-null Azerites list, even an empty one, rejects the source here.
                        if (item.Azerites != null)
                            continue;
                        goto case UpgradeFinderTypes.MythicPlusAzerite;
                    case UpgradeFinderTypes.MythicPlusAzerite:
                        // A non-mythic source returns false at once instead of moving on to later
                        // sources.
                        return difficulty == Difficulties.Mythic;
                    case UpgradeFinderTypes.Dungeon:
                        return true;

                    case UpgradeFinderTypes.BonusRoll:
                        if (difficulty == Difficulties.Mythic)
                        {
                            if (IsExcluded(difficulty.Value, zone, boss))
                                continue;
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// A null boss means a zone-wide source, which is excluded only when the set's size equals
        /// the zone's boss count: with three bosses in the zone, three excluded names give true and
        /// two give false. A world-boss source with no boss is never excluded.
        /// </summary>
        private bool IsExcluded(Difficulties diff, string zone, string boss)
        {
            if (ExcludedBosses == null)
                return false;
            if (zone == "WorldBoss" && boss == null)
                return false;


            if (!ExcludedBosses.TryGetValue(diff, out var subDict))
                return false;
            if (!subDict.TryGetValue(zone, out var subSet))
                return false;

            if (boss == null)
                return subSet.Count == WowConstants.Bosses.BossesByZoneKey[zone].Length;
            return subSet.Contains(boss);
        }
    }
}
