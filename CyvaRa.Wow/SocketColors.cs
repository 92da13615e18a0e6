/*
 * Socket colors numbered 0 to 16; Prismatic is zero and the default, and the relic members take 7
 * to 16, unlike the single-bit values in WowdbRelicColors.
 */
namespace CyvaRa.Wow
{
    public enum SocketColors
    {
        Prismatic = 0,
        Red = 1,
        Yellow = 2,
        Blue = 3,
        Meta = 4,
        Cogwheel = 5,
        ShaTouched = 6,
        IronRelic = 7,
        BloodRelic = 8,
        ShadowRelic = 9,
        FelRelic = 10,
        ArcaneRelic = 11,
        FrostRelic = 12,
        FireRelic = 13,
        LifeRelic = 14,
        WindRelic = 15,
        HolyRelic = 16,
    }
}
