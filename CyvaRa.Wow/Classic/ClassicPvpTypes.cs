/*
 * Two-state PvP setting: None is 0 and All is 1.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicPvpTypes
    {
        None,
        All,
    }
}
