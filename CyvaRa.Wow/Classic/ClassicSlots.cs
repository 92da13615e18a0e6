/*
 * Slot numbers run 0 to 18 with 4 unused, and None is 100. So default(ClassicSlots) is Quiver, not
 * None.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicSlots
    {
        None = 100,
        Quiver = 0,
        Head = 1,
        Neck = 2,
        Shoulder = 3,
        Chest = 5,
        Waist = 6,
        Legs = 7,
        Feet = 8,
        Wrist = 9,
        Hands = 10,
        Finger1 = 11,
        Finger2 = 12,
        Trinket1 = 13,
        Trinket2 = 14,
        Back = 15,
        MainHand = 16,
        OffHand = 17,
        Ranged = 18,
    }
}
