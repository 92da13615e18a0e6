/*
 * Item level filter choices numbered 0 to 15 in declaration order; None is zero, entries prefixed
 * T17 take 2 to 10 and those prefixed T18 take 11 to 15.
 */
namespace CyvaRa.Wow
{
    public enum LogFilterItemLevels
    {
        None = 0,
        Dungeon = 1,
        T17LfrLow = 2,
        T17Lfr = 3,
        T17NormalLow = 4,
        T17Normal = 5,
        T17HeroicLow = 6,
        T17Heroic = 7,
        T17MythicLow = 8,
        T17Mythic = 9,
        T17MythicHigh = 10,
        T18Heroic = 11,
        T18MythicLow = 12,
        T18Mythic = 13,
        T18MythicHigh = 14,
        T18MythicWf = 15,
    }
}
