/*
 * Target level offsets where the value is three minus the offset: PlusThree is 0 and Even is 3.
 */
namespace CyvaRa.Wow
{
    public enum TargetLevels
    {
        PlusThree = 0,
        PlusTwo = 1,
        PlusOne = 2,
        Even = 3,
    }
}
