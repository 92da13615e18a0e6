/*
 * Codes for where an item comes from, numbered 0 to 17 with no gaps; None, the zero value, is what
 * an unset field holds.
 */
namespace CyvaRa.Wow
{
    public enum ItemSourceTypes
    {
        None = 0,
        CreatureDrop = 1,
        Vendor = 2,
        FactionReward = 3,
        QuestReward = 4,
        WorldDrop = 5,
        GameObjectDrop = 6,
        Crafted = 7,
        Ptr = 8,
        RareWorldDrop = 9,
        Scenario = 10,
        BlackMarket = 11,
        Removed = 12,
        Pvp = 13,
        Mission = 14,
        Timewarped = 15,
        Event = 16,
        WorldQuest = 17,
    }
}
