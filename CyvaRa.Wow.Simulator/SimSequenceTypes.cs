/*
 * Sequence kinds; None is the zero value, so unset reads as None.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimSequenceTypes
    {
        None,
        GearingStrategy,
        Custom,
        TankParameters
    }
}
