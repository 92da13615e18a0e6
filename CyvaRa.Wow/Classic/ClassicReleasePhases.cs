/*
 * The numbers are not phase numbers: Phase32 takes 4, so Phase4 is 5.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicReleasePhases
    {
        None,
        Phase1,
        Phase2,
        Phase3,
        Phase32,
        Phase4,
        Phase5,
        Phase6
    }
}
