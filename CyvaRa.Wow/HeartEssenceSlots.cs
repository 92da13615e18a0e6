/*
 * Names one major and three minor essence slots, Major first.
 */
namespace CyvaRa.Wow
{
    public enum HeartEssenceSlots
    {
        Major,
        Minor1,
        Minor2,
        Minor3,
    }
}
