/*
 * Drop chance levels ordered from None (0) up to High (5).
 */
namespace CyvaRa.Wow
{
	public enum DropChanceTypes
	{
		None = 0,
		AlmostZero = 1,
		VeryLow = 2,
		Low = 3,
		Medium = 4,
		High = 5
	}
}
