/*
 * Carries a gearing strategy's identity, stat weights, capped weights, caps and intercept, which
 * the second constructor copies from a GearingStrategyClassic. Neither constructor sets Create, so
 * it stays false unless assigned.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Classic
{
    public class ClassicGearingStrategyTransport
    {
        public int StrategyVersion { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }

        public Dictionary<ClassicWowStats, int> Weights { get; set; }
        public Dictionary<ClassicWowStats, int> WeightsCapped { get; set; }
        public Dictionary<ClassicWowStats, int> Caps { get; set; }
        public int Intercept { get; set; }

        public bool Create { get; set; }

        public ClassicGearingStrategyTransport()
        {
        }

        public ClassicGearingStrategyTransport(GearingStrategyClassic strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Id = strat.Id;
            Name = strat.Name;
            Username = strat.Username;
            // Stores the dictionary instances that the strategy's properties return, without
            // copying them here.
            Weights = strat.Weights;
            WeightsCapped = strat.WeightsCapped;
            Caps = strat.Caps;
            Intercept = strat.Intercept;
        }
    }
}
