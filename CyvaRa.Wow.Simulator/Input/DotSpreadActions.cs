/*
 * Actions for a spread dot; Snapshot is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum DotSpreadActions
    {
        Snapshot,
        Apply,
        ExecuteSpell
    }
}
