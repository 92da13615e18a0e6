/*
 * Output detail levels; ResultOnly is the zero value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimOutputLevels
    {
        ResultOnly,
        Report,
        Log
    }
}
