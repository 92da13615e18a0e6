/*
 * Converts a GearingStrategySlim or GearingStrategySimple into a standalone display object holding
 * spec, role, the ml values, the item level range and the death-chance array, with any secondary
 * strategy converted the same way. Both constructors copy the same fields.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class GearingStrategyDisplay : IPolynomialStrategy
    {
        public string Id { get; set; }
        public SubSpecs SubSpec { get; set; }
        public ClassRoles Role { get; set; }
        public double MlBase { get; set; }
        public List<MlListItem> MlList { get; set; }
        public int MinItemLevel { get; set; }
        public int MaxItemLevel { get; set; }
        public double[] NpsToDeathChance { get; set; }
        public GearingStrategyDisplay SecondaryStrategy { get; set; }

        public GearingStrategyDisplay() { }

        public GearingStrategyDisplay(GearingStrategySlim strat)
        {
            Id = strat.Id;
            SubSpec = strat.SubSpec;
            Role = strat.Role;
            MlBase = strat.MlBase;
            // Null stays null; otherwise a new list holds each item's Clone() result, so adding or
            // removing entries here doesn't touch the source list.
            MlList = strat.MlList?.Select(x => x.Clone()).ToList();
            MinItemLevel = strat.MinItemLevel;
            MaxItemLevel = strat.MaxItemLevel;
            // ToArray makes a new array, so writes to this one leave the source's array unchanged.
            NpsToDeathChance = strat.NpsToDeathChance?.ToArray();
            // Recurses down the secondary chain, converting each link until one is null.
            SecondaryStrategy = strat.SecondaryStrategy == null ? null : new GearingStrategyDisplay(strat.SecondaryStrategy);
        }

        public GearingStrategyDisplay(GearingStrategySimple strat)
        {
            Id = strat.Id;
            SubSpec = strat.SubSpec;
            Role = strat.Role;
            MlBase = strat.MlBase;
            MlList = strat.MlList?.Select(x => x.Clone()).ToList();
            MinItemLevel = strat.MinItemLevel;
            MaxItemLevel = strat.MaxItemLevel;
            NpsToDeathChance = strat.NpsToDeathChance?.ToArray();
            SecondaryStrategy = strat.SecondaryStrategy == null ? null : new GearingStrategyDisplay(strat.SecondaryStrategy);
        }
    }
}
