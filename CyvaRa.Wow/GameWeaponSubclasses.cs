namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's weapon item subclass ids; a trailing 2 marks the two-handed kind.
    /// </summary>
    public enum GameWeaponSubclasses
    {
        Axe = 0,
        Axe2 = 1,
        Bow = 2,
        Gun = 3,
        Mace = 4,
        Mace2 = 5,
        Polearm = 6,
        Sword = 7,
        Sword2 = 8,
        Warglaive = 9,
        Staff = 10,
        FistWeapon = 13,
        Dagger = 15,
        Crossbow = 18,
        Wand = 19,
    }
}
