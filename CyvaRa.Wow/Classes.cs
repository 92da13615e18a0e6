namespace CyvaRa.Wow
{
    /// <summary>
    /// Names equal the first word(s) of the Specs and SubSpecs names, which ToClass parses.
    /// </summary>
    public enum Classes
    {
        None = 0,
        DeathKnight,
        DemonHunter,
        Druid,
        Hunter,
        Mage,
        Monk,
        Paladin,
        Priest,
        Rogue,
        Shaman,
        Warlock,
        Warrior,
    }
}
