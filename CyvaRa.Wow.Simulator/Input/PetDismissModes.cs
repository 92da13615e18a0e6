/*
 * Pet dismiss choices; All is the zero value, so unset reads as All.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum PetDismissModes
    {
        All,
        Oldest,
        Random,
        Current
    }
}
