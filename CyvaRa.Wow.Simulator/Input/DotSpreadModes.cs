/*
 * Dot spread choices; None is the zero value, so an unset mode reads as None.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum DotSpreadModes
    {
        None,
        Best,
        Random,
        ClearOrStack,
        ClearOrRefresh
    }
}
