/*
 * Armor categories with explicit values, and None is the zero default.
 */
namespace CyvaRa.Wow
{
	public enum ArmorTypes
	{
		None = 0,
		Plate = 1,
		Mail = 2,
		Leather = 3,
		Cloth = 4
	}
}
