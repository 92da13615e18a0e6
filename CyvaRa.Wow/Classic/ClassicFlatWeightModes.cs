/*
 * Values of IClassicStrategy.FlatWeights; the explicit numbers stay fixed even if members are
 * reordered.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicFlatWeightModes
    {
        NoScaling = 0,
        PhysicalCrit = 1,
        SpellCrit = 2,
    }
}
