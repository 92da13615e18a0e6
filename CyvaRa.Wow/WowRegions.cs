/*
 * Game regions numbered 0 to 4; US is zero and therefore the default.
 */
namespace CyvaRa.Wow
{
    public enum WowRegions
    {
        US = 0,
        EU = 1,
        KR = 2,
        TW = 3,
        CN = 4,
    }
}
