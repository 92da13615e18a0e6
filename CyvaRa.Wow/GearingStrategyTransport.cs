/*
 * Packs a strategy's weight model (method, stat weights, capped weights, caps, intercept and item
 * level range) together with its identity and ownership fields. It can be built from either a
 * GearingStrategySlim or a GearingStrategySimple, and both constructors copy the same fields.
 * Neither constructor sets Create, so it stays false unless a caller sets it.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow
{
    public class GearingStrategyTransport
    {
        public int StrategyVersion { get; set; }
        public string Id { get; set; }
        public bool IsCustom { get; set; }
        public bool IsImaginary { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public GearingStrategyTypes Method { get; set; }
        public Dictionary<WowStats, int> Weights { get; set; }
        public Dictionary<WowStats, int> WeightsCapped { get; set; }
        public Dictionary<WowStats, int> Caps { get; set; }
        public int Intercept { get; set; }
        public int MinItemLevel { get; set; }
        public int MaxItemLevel { get; set; }
        public bool Create { get; set; }

        public GearingStrategyTransport() { }

        public GearingStrategyTransport(GearingStrategySlim strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Id = strat.Id;
            IsCustom = strat.IsCustom;
            IsImaginary = strat.IsImaginary;
            Name = strat.Name;
            Username = strat.Username;
            Method = strat.Method;
            // The three dictionaries are assigned by reference, not copied. This object and its
            // source share them, so a change made through either is seen by both, and a null
            // source dictionary stays null.
            Weights = strat.Weights;
            WeightsCapped = strat.WeightsCapped;
            Caps = strat.Caps;
            Intercept = strat.Intercept;
            MinItemLevel = strat.MinItemLevel;
            MaxItemLevel = strat.MaxItemLevel;
        }

        /// <summary>
        /// Mirrors the Slim overload field for field.
        /// </summary>
        public GearingStrategyTransport(GearingStrategySimple strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Id = strat.Id;
            IsCustom = strat.IsCustom;
            IsImaginary = strat.IsImaginary;
            Name = strat.Name;
            Username = strat.Username;
            Method = strat.Method;
            Weights = strat.Weights;
            WeightsCapped = strat.WeightsCapped;
            Caps = strat.Caps;
            Intercept = strat.Intercept;
            MinItemLevel = strat.MinItemLevel;
            MaxItemLevel = strat.MaxItemLevel;
        }
    }
}
