/*
 * Kinds of aura event, numbered 0 to 5, with Applied as the default.
 */
namespace CyvaRa.Wow.Log.Events
{
    public enum SpellAuraEventType
    {
        Applied = 0,
        AppliedDose = 1,
        Refresh = 2,
        Removed = 3,
        RemovedDose = 4,
        Extend = 5,
    }
}
