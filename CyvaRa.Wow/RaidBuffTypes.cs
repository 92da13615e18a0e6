/*
 * Raid buff categories numbered 0 to 4, with None as the default.
 */
namespace CyvaRa.Wow
{
    public enum RaidBuffTypes
    {
        None = 0,
        WellFed = 1,
        Flask = 2,
        BonusStatOrDps = 3,
        Healer = 4,
    }
}
