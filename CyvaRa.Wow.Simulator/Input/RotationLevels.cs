/*
 * Rotation levels; Optimized, not Base, is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum RotationLevels
    {
        Optimized,
        Base
    }
}
