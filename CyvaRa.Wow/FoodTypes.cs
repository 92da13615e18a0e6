/*
 * Food buff kinds by stat with implicit values; None is zero.
 */
namespace CyvaRa.Wow
{
	public enum FoodTypes
	{
		None,
		PrimaryStat,
		Stamina,
		HighestStat,
		CriticalStrike,
		Haste,
		Mastery,
		Versatility
	}
}
