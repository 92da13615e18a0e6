/*
 * Declares four named rule kinds: Stack, One, None and AtLeastOne.
 */
namespace CyvaRa.Wow
{
    public enum AzeriteRuleTypes
    {
        Stack,
        One,
        None,
        AtLeastOne
    }
}
