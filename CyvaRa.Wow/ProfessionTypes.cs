/*
 * Profession kinds numbered 0 to 15 without gaps; None is zero, so a default-initialized field
 * reads as None rather than as any profession.
 */
namespace CyvaRa.Wow
{
    public enum ProfessionTypes
    {
        None = 0,
        Mining = 1,
        Skinning = 2,
        Herbalism = 3,
        Enchanting = 4,
        Jewelcrafting = 5,
        Engineering = 6,
        Blacksmithing = 7,
        Leatherworking = 8,
        Inscription = 9,
        Tailoring = 10,
        Alchemy = 11,
        Fishing = 12,
        Cooking = 13,
        FirstAid = 14,
        Archaeology = 15,
    }
}
