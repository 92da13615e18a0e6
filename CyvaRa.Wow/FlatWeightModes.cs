/*
 * Five flat weight modes with implicit values; Normal is the zero default.
 */
namespace CyvaRa.Wow
{
	public enum FlatWeightModes
	{
		Normal,
		Use,
		Shield,
		UseShield,
		Azerite
	}
}
