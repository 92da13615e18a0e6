/*
 * Learned value kinds; None is the zero value, so unset reads as None.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum LearnedValueTypes
    {
        None,
        Cooldown,
        SwitchDuration,
        BuffDps
    }
}
