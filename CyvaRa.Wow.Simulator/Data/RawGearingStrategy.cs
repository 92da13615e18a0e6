/*
 * Holds a gearing strategy, its spec, role and item-level range, plus stat samples, responses and
 * test data for weight generation and its results.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Data
{
    public class RawGearingStrategy
	{
		public GearingStrategySimple Strategy;
		public SubSpecs SubSpec;
		public ClassRoles Role;
		public int MinIlvl;
		public int MaxIlvl;

		public WowStats[] Stats;
		public double[][] StatValues;
		public double[] StatResponses;
		public double[][] TestValues;
		public double[] TestResponses;
		public List<StrategyQualityResult> Results;
	}
}
