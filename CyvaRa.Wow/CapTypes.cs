/*
 * Two cap kinds with implicit values: Normal (the zero default) and AtLeast.
 */
namespace CyvaRa.Wow
{
	public enum CapTypes
	{
		Normal,
		AtLeast
	}
}
