/*
 * Two cast interrupt timings; Immediate is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum CastInterruptModes
    {
        Immediate,
        AfterNextTick
    }
}
