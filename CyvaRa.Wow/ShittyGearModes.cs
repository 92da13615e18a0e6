/*
 * Modes numbered 0 to 2; Guaranteed is zero and so the default.
 */
namespace CyvaRa.Wow
{
    public enum ShittyGearModes
    {
        Guaranteed = 0,
        Conservative = 1,
        Aggressive = 2,
    }
}
