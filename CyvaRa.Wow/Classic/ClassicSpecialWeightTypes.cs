/*
 * Kinds of special weight that IClassicStrategy.ListWeights and HasWeightOfType filter on.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicSpecialWeightTypes
    {
        None,
        Set,
        Enchant,
        Trinket,
        TrinketCombo
    }
}
