/*
 * Holds error statistics for a strategy's predictions. ToString gives a compact percentage summary
 * of the mean error and its deviation, and Print writes every statistic under a caller-given label
 * to the console.
 */
using System;

namespace CyvaRa.Wow
{
	public class StrategyQualityResult
	{
		public double Mae { get; set; }
		public double MaeStdDev { get; set; }
		public double MaeMax { get; set; }
		public double RSquared { get; set; }

		public override string ToString()
		{
			return $"err: {Mae:P4}, dev: {MaeStdDev:P4}";
		}

		public void Print(string label)
		{
			Console.WriteLine($"{label}:");
			Console.WriteLine($" mean abs error:   {Mae:P2}");
			Console.WriteLine($" mean abs err max: {MaeMax:P2}");
			Console.WriteLine($" mean abs err dev: {MaeStdDev:P2}");
			Console.WriteLine($" r-squared:        {RSquared:F4}");
		}
	}
}
