/*
 * Lists the gearing strategy modes, from None to three Specific variants.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum GearingStrategyModes
    {
        None,
        Complete,
        OnlyStats,
        OnlySpecialEffects,
        SpecificTrinkets,
        SpecificSets,
        SpecificLegendaries
    }
}
