using System;
using System.Collections.Generic;

namespace CyvaRa.Wow
{
	/// <summary>
	/// Regression helpers over paired x and y arrays.
	/// </summary>
	public interface IMathService
	{
		/// <summary>
		///  Takes X- and Y-input (as arrays) and finds linear regression
		///  Returns Tuple(intercept, slope)
		/// </summary>
		Tuple<double, double> FitToLine(double[] xData, double[] yData);

		/// <summary>
		/// Returns [intercept, x^1, x^2, ... x^order, trainingError, testingError]
		/// or
		/// Returns [intercept, x^-1, x^-2, ... x^-order, trainingError, testingError]
		/// </summary>
		double[] FitToPolynomial(double[] xData, double[] yData, int order);

		/// <summary>
		/// Takes 3 matrices as input: x, an extra left hand column consisting of 1, y, and the calculates regression
		/// Returns [intercept, x^1, x^2, ... x^order]
		/// </summary>
		double[] MultipleLinearRegression(double[][] x, double[] y);

		/// <summary>
		/// Calculates R^2 used for determining a predictor's accuracy at an estimator
		/// </summary>
		double RSquared(double[] regression, double[][] x, double[] y);

		/// <summary>
		/// Calculates R^2 used for determining a predictor's accuracy at an estimator
		/// </summary>
		double RSquared(IEnumerable<double> predicted, IEnumerable<double> observed);
	}
}
