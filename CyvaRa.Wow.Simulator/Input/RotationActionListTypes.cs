/*
 * Rotation action list kinds; Auto is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum RotationActionListTypes
    {
        Auto,
        OnDemand
    }
}
