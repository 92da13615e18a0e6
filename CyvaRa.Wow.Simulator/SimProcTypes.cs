/*
 * Proc chance models; Guaranteed is the zero value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimProcTypes
    {
        Guaranteed,
        Percent,
        RealPpm,
        DeckOfCards
    }
}
