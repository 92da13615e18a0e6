/*
 * Holds the settings for an upgrade search: a finder type, a PvP type and the bosses excluded per
 * difficulty and zone. ToCacheKey turns them into a text key. ItemFilter decides, per item,
 * whether it belongs to the chosen finder type, using IsExcluded to drop excluded raid bosses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Classic;

namespace CyvaRa.Wow.Classic.Data
{
    public class ClassicOptUpgSettings
    {
        public ClassicUpgradeFinderTypes Type { get; set; }

        public ClassicPvpTypes PvpType { get; set; }

        /// <summary>
        /// The key begins with Type; Pvp adds PvpType and Raid adds the excluded bosses, while the
        /// other listed types add nothing. Types without a case throw NotImplementedException.
        /// </summary>
        public string ToCacheKey()
        {
            var keys = new List<object>
            {
                Type
            };
            bool isBossFinder = false;
            switch (Type)
            {
                case ClassicUpgradeFinderTypes.Raid:
                    isBossFinder = true;
                    // Raid sets the flag and jumps to the shared block; Pvp adds its own part and
                    // jumps there without the flag.
                    goto case ClassicUpgradeFinderTypes.WorldBoss;
                case ClassicUpgradeFinderTypes.Pvp:
                    keys.Add(PvpType);
                    goto case ClassicUpgradeFinderTypes.WorldBoss;
                case ClassicUpgradeFinderTypes.WorldBoss:
                case ClassicUpgradeFinderTypes.Purchased:
                case ClassicUpgradeFinderTypes.Crafted:
                case ClassicUpgradeFinderTypes.Dungeon:
                case ClassicUpgradeFinderTypes.Reputation:
                    if (isBossFinder)
                    {
                        var difficultyParts = new List<string>();
                        // Difficulties and zones are ordered by key, so equal settings produce the
                        // same text whatever the dictionary order. The shape is
                        // diff=zone:boss,boss|zone:..., with difficulties separated by a
                        // backslash.
                        foreach (var diff in ExcludedBosses.If().OrderBy(x => x.Key))
                        {
                            var perZoneParts = new List<string>();
                            foreach (var zone in diff.Value.If().OrderBy(x => x.Key))
                            {
                                perZoneParts.Add($"{zone.Key}:{string.Join(",", zone.Value.If().InOrder())}");
                            }
                            difficultyParts.Add($"{diff.Key}={string.Join("|", perZoneParts)}");
                        }
                        keys.Add(string.Join("\\", difficultyParts));
                    }
                    
                    return string.Join("_", keys);
            }
            throw new NotImplementedException();

        }

        public bool ItemFilter(ClassicItem item, CharacterProfile player)
        {
            // A faction mismatch rejects first, unless the item has no faction or the player's is
            // Any.
            if (item.Faction != null && player.Faction != Factions.Any && item.Faction != player.Faction)
                return false;

            if (Type == ClassicUpgradeFinderTypes.Purchased)
                return item.BindType == ItemBindTypes.BindOnEquip;

            if (Type == ClassicUpgradeFinderTypes.Raid && !item.IsRaidItem())
                return false;

            if (Type == ClassicUpgradeFinderTypes.Crafted)
                return item.IsCrafted();

            if (Type == ClassicUpgradeFinderTypes.Pvp)
                return item.IsPvpItem && !item.IsOldPvpItem;

            // Purchased, Crafted and Pvp were decided above by item properties alone. Here
            // Reputation accepts the first faction reward, sources without a difficulty are
            // skipped, world boss sources count only for WorldBoss, raid items count only for Raid
            // when the boss is not excluded, and any other source counts for Dungeon.
            foreach (var source in item.Sources.If())
            {
                if (Type == ClassicUpgradeFinderTypes.Reputation)
                {
                    if (source.Type != ItemSourceTypes.FactionReward)
                        continue;

                    return true;
                }

                (var diff, var zone, var boss) = source.ToBossInfo(item);
                if (!diff.HasValue)
                    continue;

                if (Type == ClassicUpgradeFinderTypes.WorldBoss && zone != "WorldBoss")
                    continue;

                if (zone == "WorldBoss")
                {
                    if (Type == ClassicUpgradeFinderTypes.WorldBoss)
                        return true;

                    continue;
                }

                if (item.IsRaidItem())
                {
                    if (Type == ClassicUpgradeFinderTypes.Raid && !IsExcluded(diff.Value, zone, boss))
                        return true;

                    continue;
                }

                if (Type == ClassicUpgradeFinderTypes.Dungeon)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Not excluded when there is no map, or no entry for the difficulty or the zone.
        /// </summary>
        private bool IsExcluded(Difficulties diff, string zone, string boss)
        {
            if (ExcludedBosses == null)
                return false;

            if (zone == "WorldBoss" && boss == null)
                return false;

            if (!ExcludedBosses.TryGetValue(diff, out var zones))
                return false;

            if (!zones.TryGetValue(zone, out var bosses))
                return false;

            // A null boss stands for a source covering the whole zone, which counts as excluded
            // only when every boss of the zone is listed: a zone with 8 bosses needs all 8 names
            // in the set.
            if (boss == null)
            {
                return bosses.Count == ClassicWowConstants.Bosses.BossesByZoneKey[zone].Length;
            }

            return bosses.Contains(boss);
        }

        /// <summary>
        /// Maps difficulty to zone key to boss names; it starts empty, and ToCacheKey reads it only
        /// for Raid.
        /// </summary>
        public Dictionary<Difficulties, Dictionary<string, HashSet<string>>> ExcludedBosses { get; set; } = new Dictionary<Difficulties, Dictionary<string, HashSet<string>>>();
    }
}
