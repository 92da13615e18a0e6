/*
 * Shield kinds by damage school; All is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum ShieldTypes
    {
        All,
        Physical,
        Magic
    }
}
