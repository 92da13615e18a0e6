/*
 * Weapon kinds numbered 0 to 14; None is zero, and OffHand and Shield sit among the weapons as
 * values 9 and 10.
 */
namespace CyvaRa.Wow
{
    public enum WeaponTypes
    {
        None = 0,
        Axe = 1,
        Mace = 2,
        Sword = 3,
        Fist = 4,
        Dagger = 5,
        Staff = 6,
        Polearm = 7,
        Warglaive = 8,
        OffHand = 9,
        Shield = 10,
        Wand = 11,
        Bow = 12,
        Gun = 13,
        Crossbow = 14,
    }
}
