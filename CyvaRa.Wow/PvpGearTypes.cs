/*
 * Names PvP gear tiers, with None as the zero default.
 */
namespace CyvaRa.Wow
{
    public enum PvpGearTypes
    {
        None,
        Aspirant,
        Gladiator,
    }
}
