/*
 * Reputation standings numbered 0 to 7 in declaration order; Hated is zero and the default.
 */
namespace CyvaRa.Wow
{
    public enum ReputationLevels
    {
        Hated = 0,
        Acquaintance = 1,
        Buddy = 2,
        Neutral = 3,
        Friendly = 4,
        Honored = 5,
        Revered = 6,
        Exalted = 7,
    }
}
