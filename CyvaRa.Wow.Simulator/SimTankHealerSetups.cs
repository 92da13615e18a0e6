/*
 * Tank healer group setups; Raid is the zero value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimTankHealerSetups
    {
        Raid,
        FiveMan
    }
}
