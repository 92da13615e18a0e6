/*
 * PvP threshold levels numbered 0 to 3, with None as the default.
 */
namespace CyvaRa.Wow
{
    public enum PvpThresholds
    {
        None = 0,
        Combatant = 1,
        Gladiator = 2,
        Elite = 3,
    }
}
