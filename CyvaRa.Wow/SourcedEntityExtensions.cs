/*
 * Extension methods that query an entity's Sources list by currency, zone, boss or crafting, and
 * that add to it. The currency, zone and boss queries return false when Sources is null, and
 * AddSource creates the list on first use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public static class SourcedEntityExtensions
    {
        public static bool CanBuyWithCurrency(this ISourcedEntity entity, string currency)
        {
            if (entity.Sources == null)
                return false;

            return entity.Sources.Any(x => x.Currency == currency);
        }

        public static bool DropsInZone(this ISourcedEntity entity, string zoneKey)
        {
            if (entity.Sources == null)
                return false;
            // An unknown zone key gives false. A known key is turned into a zone name, which is
            // then matched against each creature or world drop's Description.
            if (!WowConstants.Zones.ZoneKeyToName.TryGetValue(zoneKey, out var zoneName))
                return false;

            return entity.Sources.Any(x =>
                (x.Type == ItemSourceTypes.CreatureDrop || x.Type == ItemSourceTypes.WorldDrop)
                && x.Description == zoneName);
        }

        public static bool DropsFromBoss(this ISourcedEntity entity, string boss)
        {
            if (entity.Sources == null)
                return false;

            // Only creature drops count, so a world drop with the same Boss value does not match.
            return entity.Sources.Any(x => x.Type == ItemSourceTypes.CreatureDrop && x.Boss == boss);
        }

        public static bool IsCrafted(this ISourcedEntity entity)
        {
            return entity.Sources.If().Any(x => x.Type == ItemSourceTypes.Crafted);
        }

        public static void AddSource(this ISourcedEntity entity, ItemSource src)
        {
            // A null source is ignored rather than added, and the list is not created for it.
            if (src == null)
                return;
            if (entity.Sources == null)
                entity.Sources = new List<ItemSource>();
            entity.Sources.Add(src);
        }
    }
}
