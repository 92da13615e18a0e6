/*
 * Potion choices numbered 0 to 7; None is zero, and Custom and Best are separate values.
 */
namespace CyvaRa.Wow
{
    public enum PotionTypes
    {
        None = 0,
        PrimaryStat = 1,
        Stamina = 2,
        Replenishment = 3,
        BurstingBlood = 4,
        RisingDeath = 5,
        Custom = 6,
        Best = 7,
    }
}
