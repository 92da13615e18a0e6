/*
 * Stat kinds numbered 0 to 5, with ItemLevel as the zero default.
 */
namespace CyvaRa.Wow
{
    public enum LogRaidStatTypes
    {
        ItemLevel = 0,
        GroupSize = 1,
        Dps = 2,
        Hps = 3,
        Herps = 4,
        Tmi = 5,
    }
}
