/*
 * Names the strategy parts; All is the zero value, so an unset field reads as All.
 */
namespace CyvaRa.Wow.Simulator.Config
{
    public enum SimStratParts
    {
        All,
        Stats,
        Items,
        Enchants,
        SimpleSets,
        SimpleAzerites
    }
}
