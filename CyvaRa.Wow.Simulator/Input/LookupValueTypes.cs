/*
 * Value kinds a lookup holds; Number is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum LookupValueTypes
    {
        Number,
        Array,
        String
    }
}
