/*
 * Kinds of special weight, 0 to 8; None is zero and therefore the default.
 */
namespace CyvaRa.Wow
{
    public enum SpecialWeightTypes
    {
        None = 0,
        Talent = 1,
        Taz = 2,
        Set = 3,
        Azerite = 4,
        Enchant = 5,
        Trinket = 6,
        TrinketCombo = 7,
        AzeriteCombo = 8,
    }
}
