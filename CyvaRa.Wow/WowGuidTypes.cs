/*
 * GUID kinds numbered 0 to 4; Invalid is zero, so an unset value reads as Invalid.
 */
namespace CyvaRa.Wow
{
    public enum WowGuidTypes
    {
        Invalid = 0,
        Nil = 1,
        Player = 2,
        Pet = 3,
        Npc = 4,
    }
}
