/*
 * Ways to combine a stat, numbered 0 to 2, with Add as the default.
 */
namespace CyvaRa.Wow
{
    public enum WowStatCombineTypes
    {
        Add = 0,
        Multiply = 1,
        Rating = 2,
    }
}
