/*
 * Ranking kinds numbered 0 to 6; Dps is zero and so the default.
 */
namespace CyvaRa.Wow
{
    public enum LogRankingTypes
    {
        Dps = 0,
        Hps = 1,
        Hit = 2,
        Speed = 3,
        Tank = 4,
        Tmi = 5,
        Herps = 6,
    }
}
