/*
 * Outcomes for a spell that did not land, numbered 1 to 10, with Unknown as the zero default.
 */
namespace CyvaRa.Wow.Log.Events
{
    public enum SpellMissEnum
    {
        Unknown = 0,
        Absorb = 1,
        Block = 2,
        Deflect = 3,
        Dodge = 4,
        Evade = 5,
        Immune = 6,
        Miss = 7,
        Parry = 8,
        Reflect = 9,
        Resist = 10,
    }
}
