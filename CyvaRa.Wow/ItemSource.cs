using System.Linq;
using CyvaRa.Wow.Classic;

namespace CyvaRa.Wow
{
    /// <summary>
    /// One way to obtain an item: a boss or creature drop, a vendor, a reward, a craft.
    /// </summary>
    public class ItemSource
    {
        public ItemSourceTypes Type { get; set; }
        /// <summary>
        /// Zone name for drops, otherwise a free description such as a faction or quest.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// The boss or creature that drops the item, if any.
        /// </summary>
        public string Boss { get; set; }
        /// <summary>
        /// Currency name for purchases, e.g. "Honor Points".
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Difficulty, zone key and boss of a boss drop, in the form the boss exclusions use: a raid
        /// gives its zone key and boss, a world boss "WorldBoss" and its name, a dungeon "Dungeons"
        /// and the dungeon name; classic items use the classic zone keys. Five-player difficulties are given as Normal, Heroic and Mythic,
        /// and an item without one counts as Normal. Any other source gives nulls.
        /// </summary>
        public (Difficulties? difficulty, string zone, string boss) ToBossInfo(ISourcedEntity item)
        {
            if (Type != ItemSourceTypes.CreatureDrop)
                return (null, null, null);

            var itemDiff = (item as Item)?.Difficulty ?? (item as ClassicItem)?.Difficulty;
            Difficulties diff;
            switch (itemDiff)
            {
                case null:
                case Difficulties.None:
                case Difficulties.Outdoor:
                case Difficulties.Normal5:
                    diff = Difficulties.Normal;
                    break;
                case Difficulties.Heroic5:
                    diff = Difficulties.Heroic;
                    break;
                case Difficulties.Mythic5:
                case Difficulties.Challenge5:
                    diff = Difficulties.Mythic;
                    break;
                default:
                    diff = itemDiff.Value;
                    break;
            }

            if (item is ClassicItem)
            {
                // Classic zones use their own keys, with dungeons keyed one by one like raids.
                if (Description != null && ClassicWowConstants.Zones.ZoneNameToKey.TryGetValue(Description, out var key))
                    return (diff, key, Boss);
                if (Boss != null && ClassicWowConstants.Bosses.WorldBossesOrdered.Contains(Boss))
                    return (diff, "WorldBoss", Boss);
                return (null, null, null);
            }

            var bosses = WowConstants.Bosses.BossesByZoneKey;
            var raid = WowConstants.Zones.RaidZonesOrdered.FirstOrDefault(x => WowConstants.Zones.ZoneKeyToName[x] == Description);
            if (raid != null)
                return (diff, raid, Boss);
            if (Boss != null && bosses["WorldBoss"].Contains(Boss))
                return (diff, "WorldBoss", Boss);
            if (Description != null && bosses["Dungeons"].Contains(Description))
                return (diff, "Dungeons", Description);
            return (null, null, null);
        }
    }
}
