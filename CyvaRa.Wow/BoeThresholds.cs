/*
 * Two thresholds, All and None; All is zero, so it is the default.
 */
namespace CyvaRa.Wow
{
	public enum BoeThresholds
	{
		All,
		None,
	}
}
