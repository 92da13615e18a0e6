/*
 * Trinket filter choices; pairs such as T17_T18 are single values, not combined flags.
 */
namespace CyvaRa.Wow
{
    public enum LogFilterTrinkets
    {
        None = 0,
        T17 = 1,
        T17x2 = 2,
        T18 = 3,
        T17_T18 = 4,
        T18x2 = 5,
    }
}
