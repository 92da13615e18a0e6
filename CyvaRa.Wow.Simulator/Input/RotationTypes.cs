/*
 * Lists the three rotation types: Main, Switcher and Include.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum RotationTypes
    {
        Main,
        Switcher,
        Include
    }
}
