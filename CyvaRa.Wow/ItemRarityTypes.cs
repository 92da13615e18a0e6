/*
 * Rarity levels; None is zero, then High through AlmostZero are numbered 1 to 5.
 */
namespace CyvaRa.Wow
{
    public enum ItemRarityTypes
    {
        None = 0,
        High = 1,
        Medium = 2,
        Low = 3,
        VeryLow = 4,
        AlmostZero = 5,
    }
}
