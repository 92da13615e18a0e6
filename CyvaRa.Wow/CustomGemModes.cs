/*
 * Three option enums for gems, jewelcrafting gems and ring enchants; each lists Auto first, so
 * Auto is the default value.
 */
namespace CyvaRa.Wow
{
    public enum CustomGemModes
    {
        Auto,
        AllCrit,
        AllHaste,
        AllMastery,
        AllVers,
    }

    public enum CustomJcGemModes
    {
        Auto,
        Always,
        Never,
    }

    public enum CustomRingEnchantModes
    {
        Auto,
        AllCrit,
        AllHaste,
        AllMastery,
        AllVers
    }
}
