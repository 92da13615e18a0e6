/*
 * Healer positions; Auto is the zero value, so unset reads as Auto.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimHealerPositions
    {
        Auto,
        Melee,
        Ranged
    }
}
