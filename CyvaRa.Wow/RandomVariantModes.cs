/*
 * Variant modes numbered 0 to 2; Any is zero and therefore the default.
 */
namespace CyvaRa.Wow
{
    public enum RandomVariantModes
    {
        Any = 0,
        ExcludeSingleStat = 1,
        OnlyTwoEqualStats = 2,
    }
}
