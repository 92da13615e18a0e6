/*
 * Summarizes a gearing strategy for listing. The copying constructor takes the version, owner,
 * identity, text and subspec from a GearingStrategyClassic. The empty constructor leaves every
 * field at its default.
 */
namespace CyvaRa.Wow.Classic
{
    public class ClassicGearingStrategyIndex
    {
        public int StrategyVersion { get; set; }

        public string Username { get; set; }

        public int CodeVersion { get; set; }

        public string Id { get; set; }
        public bool IsAdaptive { get; set; }
        public int AdaptiveOrder { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public SubSpecs SubSpec { get; set; }

        public ClassicGearingStrategyIndex()
        {
        }

        /// <summary>
        /// IsAdaptive and AdaptiveOrder are not copied here, so they stay false and zero unless
        /// assigned afterward.
        /// </summary>
        public ClassicGearingStrategyIndex(GearingStrategyClassic strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Username = strat.Username;
            CodeVersion = strat.CodeVersion;
            Id = strat.Id;
            Name = strat.Name;
            Description = strat.Description;
            SubSpec = strat.SubSpec;
        }
    }
}
