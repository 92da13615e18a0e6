/*
 * Keystone levels whose value is the level minus one, so Mythic2 is 1 and Mythic10 is 9.
 */
namespace CyvaRa.Wow
{
    public enum MythicPlusLevels
    {
        None = 0,
        Mythic2 = 1,
        Mythic3 = 2,
        Mythic4 = 3,
        Mythic5 = 4,
        Mythic6 = 5,
        Mythic7 = 6,
        Mythic8 = 7,
        Mythic9 = 8,
        Mythic10 = 9,
    }
}
