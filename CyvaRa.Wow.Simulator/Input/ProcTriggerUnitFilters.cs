/*
 * Units that can trigger a proc; Player is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum ProcTriggerUnitFilters
    {
        Player,
        Pet,
        Any
    }
}
