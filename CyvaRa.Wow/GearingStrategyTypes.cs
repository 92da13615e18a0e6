/*
 * Gearing strategy choices: None (the zero default), MachineLearning and Weights.
 */
namespace CyvaRa.Wow
{
	public enum GearingStrategyTypes
	{
		None,
		MachineLearning,
		Weights
	}
}
