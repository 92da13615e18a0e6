namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's race ids. Names equal the Races names, except that Pandaren come in
    /// one per faction.
    /// </summary>
    public enum GameRaces
    {
        Human = 1,
        Orc = 2,
        Dwarf = 3,
        NightElf = 4,
        Undead = 5,
        Tauren = 6,
        Gnome = 7,
        Troll = 8,
        Goblin = 9,
        BloodElf = 10,
        Draenei = 11,
        Worgen = 22,
        PandarenAlliance = 25,
        PandarenHorde = 26,
        Nightborne = 27,
        HighmountainTauren = 28,
        VoidElf = 29,
        LightforgedDraenei = 30,
        ZandalariTroll = 31,
        KulTiranHuman = 32,
        DarkIronDwarf = 34,
        MagharOrc = 36,
    }
}
