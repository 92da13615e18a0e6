/*
 * Weighting modes numbered 0 to 5, with None as the default.
 */
namespace CyvaRa.Wow
{
    public enum SpecialWeightModes
    {
        None = 0,
        Flat = 1,
        Multiplier = 2,
        AdditiveMultiplier = 3,
        Deficit = 4,
        Stats = 5,
    }
}
