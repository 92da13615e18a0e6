// Stand-in for the web service, for local runs and tests: the machine learning service behind transformstrategy, a plain least
// squares fit of the stat samples (an intercept and one weight per stat), not the real service's model.
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

namespace WebStandIn
{
    public class MachineLearningService : IMachineLearningService
    {
        private readonly IMathService _math;

        public MachineLearningService(IMathService math)
        {
            _math = math;
        }

        /// <summary>
        /// Fits the samples by least squares and puts the fit into the strategy: the intercept in MlBase, and in MlList one item per
        /// stat (in the order of stats) with the stat's id in S and its weight in C. A stat whose samples all hold the same value
        /// cannot be told from the intercept and gets weight 0. Returns the scores of the fit on the test samples; throws when the
        /// samples cannot determine a fit.
        /// </summary>
        public List<StrategyQualityResult> GenerateWeights(GearingStrategySimple strategy, WowStats[] stats, double[][] statValues,
            double[] statResponses, double[][] testStatValues, double[] testStatResponses)
        {
            if (statValues == null || statValues.Length == 0 || testStatValues == null || testStatValues.Length == 0)
            {
                throw new ArgumentException("There are no stat samples to fit.");
            }
            var varying = Enumerable.Range(0, stats.Length).Where(i => statValues.Any(x => x[i] != statValues[0][i])).ToArray();
            var x = statValues.Select(row => varying.Select(i => row[i]).ToArray()).ToArray();
            // The intercept's column and one for each varying stat must be independent.
            if (Matrix<double>.Build.DenseOfRowArrays(x.Select(row => row.Prepend(1.0).ToArray())).Rank() < varying.Length + 1)
            {
                throw new ArgumentException("The stat samples do not determine a weight for every stat.");
            }
            var fit = _math.MultipleLinearRegression(x, statResponses);

            var regression = new double[stats.Length + 1];
            regression[0] = fit[0];
            for (var j = 0; j < varying.Length; j++)
            {
                regression[varying[j] + 1] = fit[j + 1];
            }
            strategy.MlBase = regression[0];
            strategy.MlList = stats.Select((stat, i) => new MlListItem { C = regression[i + 1], S = new[] { (int)stat } }).ToList();

            var predicted = testStatValues.Select(row => regression[0] + row.Select((value, i) => value * regression[i + 1]).Sum()).ToArray();
            // Errors as fractions of the test responses.
            var errors = predicted.Select((value, k) => Math.Abs(value - testStatResponses[k]) / Math.Abs(testStatResponses[k])).ToArray();
            return new List<StrategyQualityResult>
            {
                new StrategyQualityResult
                {
                    Mae = errors.Average(),
                    MaeStdDev = errors.PopulationStandardDeviation(),
                    MaeMax = errors.Max(),
                    RSquared = _math.RSquared(predicted, testStatResponses)
                }
            };
        }
    }
}
