namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's inventory type ids, which index GearConstants.ArmorSlotMult.
    /// </summary>
    public enum GameInventorySlots
    {
        Head = 1,
        Neck = 2,
        Shoulder = 3,
        Chest = 5,
        Waist = 6,
        Legs = 7,
        Feet = 8,
        Wrist = 9,
        Hands = 10,
        Finger = 11,
        Trinket = 12,
        OneHand = 13,
        Shield = 14,
        Ranged = 15,
        Back = 16,
        TwoHand = 17,
        MainHand = 21,
        OffHandWeapon = 22,
        OffHandArmor = 23,
        Crossbow = 26,
    }
}
