/*
 * Three ways to rank bonus rolls: Weighted (the zero default), Biggest and Chance.
 */
namespace CyvaRa.Wow
{
	public enum BonusRollRankingTypes
	{
		Weighted,
		Biggest,
		Chance
	}
}
