/*
 * Accumulates running statistics for a stream of doubles: count, sum, sum of squares, minimum,
 * maximum and a current average. Values enter through AddValue, or through Combine, which merges
 * another tracker. Both route sums through CombineDouble, which moves a partial sum into a bin
 * list once it passes 1e15, and AverageDouble divides each part by the count separately.
 * CalculateStats must be called afterwards to fill StdDev and Error, since neither AddValue nor
 * Combine updates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Simulator
{
    public class MetricTracker
    {
        public string Name;
        public long Count;

        internal double Total;
        internal double TotalSquared;
        /// <summary>
        /// Partial sums set aside after the running total passed the threshold; the full sum is
        /// Total plus all bins.
        /// </summary>
        private List<double> TotalBins = new List<double>();
        private List<double> TotalSquaredBins = new List<double>();

        public double Avg;
        public double Error;
        public double StdDev;

        /// <summary>
        /// Sentinel values meaning no value has been seen; CalculateStats turns them into 0.
        /// </summary>
        public double Min = double.MaxValue;
        public double Max = double.MinValue;

        public MetricTracker Clone()
        {
            var clone = (MetricTracker)MemberwiseClone();
            // MemberwiseClone shares the list references, so the bins are copied to keep the clone
            // independent.
            clone.TotalBins = new List<double>(TotalBins);
            clone.TotalSquaredBins = new List<double>(TotalSquaredBins);
            return clone;
        }

        public void Reset()
        {
            Count = 0;
            Total = 0;
            TotalBins.Clear();
            TotalSquared = 0;
            TotalSquaredBins.Clear();
            Avg = 0;
            Error = 0;
            StdDev = 0;
            Min = double.MaxValue;
            Max = double.MinValue;
        }

        public void Combine(MetricTracker other)
        {
            Count += other.Count;
            // Each of the other tracker's bins, and then its running total, is added one at a
            // time, so the combined sum can be re-binned as it grows.
            foreach (var val in other.TotalBins)
            {
                Total = CombineDouble(Total, val, TotalBins);
            }
            Total = CombineDouble(Total, other.Total, TotalBins);
            foreach (var val in other.TotalSquaredBins)
            {
                TotalSquared = CombineDouble(TotalSquared, val, TotalSquaredBins);
            }
            TotalSquared = CombineDouble(TotalSquared, other.TotalSquared, TotalSquaredBins);
            Avg = AverageDouble(Total, TotalBins, Count);
            Min = Math.Min(Min, other.Min);
            Max = Math.Max(Max, other.Max);
        }

        public void AddValue(double val)
        {
            Count++;
            Total = CombineDouble(Total, val, TotalBins);
            TotalSquared = CombineDouble(TotalSquared, val * val, TotalSquaredBins);
            Avg = AverageDouble(Total, TotalBins, Count);
            Min = Math.Min(Min, val);
            Max = Math.Max(Max, val);
        }

        public void CalculateStats()
        {
            if (Min == double.MaxValue)
            {
                Min = 0;
            }
            if (Max == double.MinValue)
            {
                Max = 0;
            }

            // With fewer than two samples the n-1 divisor would be zero or negative, so StdDev and
            // Error keep their previous values.
            if (Count < 2)
            {
                // zero precision
                return;
            }
            var totalSqAvg = AverageDouble(TotalSquared, TotalSquaredBins, Count - 1);
            // Sample variance is the sum of squares over n-1 minus avg squared times n over n-1.
            // For values 2 and 4 this gives 20/1 - 9*2/1 = 2, so StdDev is about 1.414 and Error
            // is 1.96*1.414/sqrt(2) = 1.96.
            StdDev = Math.Sqrt(totalSqAvg - Avg * Avg * Count / (Count - 1));
            Error = 1.96 * StdDev / Math.Sqrt(Count); // 2 sigma is 95%
        }

        public static double CalculateDifferenceError(double dev1, double n1, double dev2, double n2, bool highConfidence = false)
        {
            var sP = Math.Sqrt(((n1 - 1) * dev1 * dev1 + (n2 - 1) * dev2 * dev2) / (n1 + n2 - 2));
            // A z of 2.33 is used for higher confidence, and 1.96 by default.
            var z = highConfidence ? 2.33 : 1.96;
            // pooled standard deviation * z * sqrt(1/n1 + 1/n2)
            return z * sP * Math.Sqrt(1 / n1 + 1 / n2);
        }

        public static bool IsDifferenceSignificant(double mean1, double dev1, double n1, double mean2, double dev2, double n2, bool highConfidence = false)
        {
            var error = CalculateDifferenceError(dev1, n1, dev2, n2, highConfidence);
            // Two means count as significantly different when their gap exceeds the combined error
            // margin.
            return Math.Abs(mean1 - mean2) > error;
        }

        private static double CombineDouble(double thisVal, double otherVal, List<double> bins)
        {
            var res = thisVal + otherVal;
            // When the sum would pass 1e15, the old sum goes into the bins and the count restarts
            // from the new value; for example, 9e14 plus 2e14 stores 9e14 and returns 2e14. Only
            // upward growth is checked.
            if (res > 999999999999999.0)
            {
                bins.Add(thisVal);
                res = otherVal;
            }
            return res;
        }

        private static double AverageDouble(double val, List<double> bins, double n)
        {
            // An empty tracker averages to 0 instead of dividing by zero.
            if (n == 0)
            {
                return 0;
            }
            if (bins == null || bins.Count() == 0)
            {
                return val / n;
            }
            var avg = val / n;
            // Each part is divided by n before adding, so the large partial sums are never added
            // to each other.
            foreach (var v in bins)
            {
                avg += v / n;
            }
            return avg;
        }

        private static double AverageDouble(double val, List<double> bins, long n)
        {
            return AverageDouble(val, bins, (double)n);
        }
    }
}
