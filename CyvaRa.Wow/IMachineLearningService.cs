/*
 * Generates weight results from training stat values and responses, plus a separate test set.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow
{
	public interface IMachineLearningService
	{
		List<StrategyQualityResult> GenerateWeights(GearingStrategySimple strategy, WowStats[] stats, double[][] statValues, double[] statResponses, double[][] testStatValues, double[] testStatResponses);
	}
}
