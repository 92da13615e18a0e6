/*
 * Pet targeting policies; FollowMaster is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum PetTargetingModes
    {
        FollowMaster,
        StickToCurrent,
        Exclusive
    }
}
