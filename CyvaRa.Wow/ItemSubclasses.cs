/*
 * Weapon hand and type subclasses; Any is zero and therefore the default.
 */
namespace CyvaRa.Wow
{
    public enum ItemSubclasses
    {
        Any = 0,
        OneHand = 1,
        TwoHand = 2,
        MainHand = 3,
        OffHand = 4,
        Shield = 5,
        Ranged = 6,
        Wand = 7,
    }
}
