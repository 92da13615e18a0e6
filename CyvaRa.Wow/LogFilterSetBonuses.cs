/*
 * Set bonus filter choices; each combination has its own plain value rather than OR-ed bits, so
 * T17L_2andT17_2 is 4, not 1 | 3.
 */
namespace CyvaRa.Wow
{
    public enum LogFilterSetBonuses
    {
        None = 0,
        T17L_2 = 1,
        T17L_4 = 2,
        T17_2 = 3,
        T17L_2andT17_2 = 4,
        T17_4 = 5,
        T17L_4andT17_2 = 6,
        T17L_2andT17_4 = 7,
        T18_2 = 8,
        T17_2andT18_2 = 9,
        T18_4 = 10,
        T17L_2andT18_2 = 11,
        T17L_4andT18_2 = 12,
        T17L_2andT18_4 = 13,
    }
}
