/*
 * Plain record of one power cost: a power type with flat, per-second and percentage amounts.
 */
namespace CyvaRa.Wow.Raw
{
	public class RawPowerCost
	{
		public int PowerType { get; set; }
		public double Cost { get; set; }
		public double CostPerSecond { get; set; }
		public double CostBasePercent { get; set; }
		public double CostBasePercentPerSecond { get; set; }
		public double CostTotalPercent { get; set; }
	}
}
