namespace CyvaRa.Wow
{
    public enum Slots
    {
        /// <summary>
        /// None is 100 rather than 0, so default(Slots) is not None. Real slots stay in 1..99,
        /// because blank item ids carry the slot number as two digits.
        /// </summary>
        None = 100,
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
        /// <summary>
        /// Used by the simulator for the off-hand position tried with and without a two-hander.
        /// </summary>
        SecondaryHand = 18,
        /// <summary>
        /// Reported by the simulator for spells and effects that come from no item or enchant.
        /// </summary>
        Special = 19,
    }
}
