/*
 * Ally kinds by combat role; None is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum AllyTypes
    {
        None,
        Melee,
        Ranged,
        Tank,
        OffTank,
        Self
    }
}
