namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's class ids; names equal the Classes names.
    /// </summary>
    public enum GameClasses
    {
        Warrior = 1,
        Paladin = 2,
        Hunter = 3,
        Rogue = 4,
        Priest = 5,
        DeathKnight = 6,
        Shaman = 7,
        Mage = 8,
        Warlock = 9,
        Monk = 10,
        Druid = 11,
        DemonHunter = 12,
    }
}
