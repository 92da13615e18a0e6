/*
 * Spell categories numbered 0 to 8; Ability is zero and therefore the default.
 */
namespace CyvaRa.Wow
{
    public enum SpellCategories
    {
        Ability = 0,
        AzeritePower = 1,
        Consumable = 2,
        Racial = 3,
        SetBonus = 4,
        RaidBuff = 5,
        Pet = 6,
        PetArea = 7,
        Enchant = 8,
    }
}
