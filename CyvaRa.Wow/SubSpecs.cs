/*
 * Specializations numbered 1 to 36 with None as zero, matching Specs member for member in both
 * name and value, so converting between the two by integer cast keeps the name, for example
 * DruidFeral is 7 in both. Any member added or renumbered here has to be mirrored in Specs to keep
 * that true.
 */
namespace CyvaRa.Wow
{
    public enum SubSpecs
    {
        None = 0,
        DeathKnightBlood = 1,
        DeathKnightFrost = 2,
        DeathKnightUnholy = 3,
        DemonHunterHavoc = 4,
        DemonHunterVengeance = 5,
        DruidBalance = 6,
        DruidFeral = 7,
        DruidGuardian = 8,
        DruidRestoration = 9,
        HunterBeastMastery = 10,
        HunterMarksmanship = 11,
        HunterSurvival = 12,
        MageArcane = 13,
        MageFire = 14,
        MageFrost = 15,
        MonkBrewmaster = 16,
        MonkMistweaver = 17,
        MonkWindwalker = 18,
        PaladinHoly = 19,
        PaladinProtection = 20,
        PaladinRetribution = 21,
        PriestDiscipline = 22,
        PriestHoly = 23,
        PriestShadow = 24,
        RogueAssassination = 25,
        RogueOutlaw = 26,
        RogueSubtlety = 27,
        ShamanElemental = 28,
        ShamanEnhancement = 29,
        ShamanRestoration = 30,
        WarlockAffliction = 31,
        WarlockDemonology = 32,
        WarlockDestruction = 33,
        WarriorArms = 34,
        WarriorFury = 35,
        WarriorProtection = 36,
    }
}
