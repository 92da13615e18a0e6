/*
 * Explicit gem color codes with gaps, such as 2 to 4 and 15; they differ from GemColors'
 * sequential values.
 */
namespace CyvaRa.Wow
{
	public enum GameGemColors
	{
		Meta = 1,
		ShaTouched = 5,
		Cogwheel = 6,
		Prismatic = 7,
		IronRelic = 8,
		BloodRelic = 9,
		ShadowRelic = 10,
		FelRelic = 11,
		ArcaneRelic = 12,
		FrostRelic = 13,
		FireRelic = 14,
		LifeRelic = 16,
		WindRelic = 17,
		HolyRelic = 18
	}
}
