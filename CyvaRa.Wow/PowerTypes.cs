/*
 * Resource kinds with explicit, non-contiguous values: None is -99, Health is -2, and 10, 14 and
 * 15 have no name, so the zero default is Mana, not None.
 */
namespace CyvaRa.Wow
{
    public enum PowerTypes
    {
        None = -99,
        Health = -2,
        Mana = 0,
        Rage = 1,
        Focus = 2,
        Energy = 3,
        ComboPoint = 4,
        Runes = 5,
        RunicPower = 6,
        SoulShard = 7,
        LunarPower = 8,
        HolyPower = 9,
        Maelstrom = 11,
        Chi = 12,
        Insanity = 13,
        ArcaneCharge = 16,
        Fury = 17,
        Pain = 18,
    }
}
