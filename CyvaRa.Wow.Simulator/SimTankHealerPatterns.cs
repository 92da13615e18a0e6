/*
 * Tank healing patterns; None is the zero value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimTankHealerPatterns
    {
        None,
        HeavyDamage,
        LightDamage
    }
}
