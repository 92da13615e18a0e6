/*
 * Playable races numbered 0 to 21 without gaps; None is zero, so an unset value is None, and
 * casting an integer outside 0 to 21 yields an unnamed value.
 */
namespace CyvaRa.Wow
{
    public enum Races
    {
        None = 0,
        BloodElf = 1,
        Draenei = 2,
        Dwarf = 3,
        Gnome = 4,
        Human = 5,
        NightElf = 6,
        Orc = 7,
        Tauren = 8,
        Troll = 9,
        Undead = 10,
        Goblin = 11,
        Worgen = 12,
        Pandaren = 13,
        Nightborne = 14,
        HighmountainTauren = 15,
        VoidElf = 16,
        LightforgedDraenei = 17,
        DarkIronDwarf = 18,
        MagharOrc = 19,
        ZandalariTroll = 20,
        KulTiranHuman = 21,
    }
}
