/*
 * Lists four gearing strategy proc modes, with None as the default value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum GearingStrategyProcModes
    {
        None,
        BestStats,
        CurrentStats,
        UnbiasedStats
    }
}
