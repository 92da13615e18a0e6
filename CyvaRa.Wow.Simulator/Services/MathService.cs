/*
 * Thin wrappers over MathNet.Numerics for line, polynomial and multiple linear regression fits and
 * for R²; the second R² overload first computes the fitted regression's predictions for its
 * inputs.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow;
using CyvaRa.Wow.Data;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;


namespace CyvaRa.Wow.Simulator.Services
{
    public class MathService : IMathService
    {
        public Tuple<double, double> FitToLine(double[] xData, double[] yData)
        {
            return MathNet.Numerics.Fit.Line(xData, yData).ToTuple();
        }

        public double[] FitToPolynomial(double[] xData, double[] yData, int order)
        {
            return MathNet.Numerics.Fit.Polynomial(xData, yData, order, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
        }

        public double[] MultipleLinearRegression(double[][] x, double[] y)
        {
            // Passing true adds an intercept, so the result holds the intercept first and then one
            // coefficient per column of x, the layout the second RSquared overload reads.
            return MathNet.Numerics.LinearRegression.MultipleRegression.QR(x, y, true);
        }

        public double RSquared(IEnumerable<double> predicted, IEnumerable<double> observed)
        {
            return MathNet.Numerics.GoodnessOfFit.RSquared(predicted, observed);
        }

        public double RSquared(double[] regression, double[][] x, double[] y)
        {
            List<double> predicted = new List<double>();
            foreach (var x0 in x)
            {
                // Each prediction starts at the intercept and adds each input times its
                // coefficient: coefficients [1, 2, 3] and row [4, 5] give 1 + 8 + 15 = 24.
                var val = regression[0];
                for (int jj = 0; jj < x0.Length; jj++)
                {
                    val += (x0[jj] * regression[jj + 1]);
                }
                predicted.Add(val);
            }
            return MathNet.Numerics.GoodnessOfFit.RSquared(predicted, y);
        }
    }
}
