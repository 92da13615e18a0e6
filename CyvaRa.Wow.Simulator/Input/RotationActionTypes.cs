/*
 * Rotation action kinds; Spell is the zero value, so unset reads as Spell.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum RotationActionTypes
    {
        Spell,
        List,
        Delay,
        Debug,
        ReTarget,
        Switch,
        UseTrinket,
        AutoAttack,
        RacialBuffs
    }
}
