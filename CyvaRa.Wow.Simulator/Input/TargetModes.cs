/*
 * Target selection modes; Current is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum TargetModes
    {
        Current,
        All,
        AllExceptCurrent,
        Specific,
        Area
    }
}
