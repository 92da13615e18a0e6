/*
 * Single-target or area rotation; SingleTarget is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum RotationModes
    {
        SingleTarget,
        Aoe
    }
}
