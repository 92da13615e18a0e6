/*
 * Relic colors as single-bit values from 64 to 65536 with 8192 unused; these differ from the
 * SocketColors values of the same names.
 */
namespace CyvaRa.Wow
{
    public enum WowdbRelicColors
    {
        IronRelic = 64,
        BloodRelic = 128,
        ShadowRelic = 256,
        FelRelic = 512,
        ArcaneRelic = 1024,
        FrostRelic = 2048,
        FireRelic = 4096,
        LifeRelic = 16384,
        WindRelic = 32768,
        HolyRelic = 65536,
    }
}
