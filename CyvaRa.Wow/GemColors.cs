namespace CyvaRa.Wow
{
	/// <summary>
	/// Values follow by order from None; the relic colors here differ in number from GameGemColors.
	/// </summary>
	public enum GemColors
	{
		None = 0,
		Red,
		Yellow,
		Blue,
		Green,
		Orange,
		Purple,
		Meta,
		Prismatic,
		/// <summary>
		/// Placed before Cogwheel so IsRelic stays false for it.
		/// </summary>
		Primordial,
		Cogwheel,
		ShaTouched,
		IronRelic,
		BloodRelic,
		ShadowRelic,
		FelRelic,
		ArcaneRelic,
		FrostRelic,
		FireRelic,
		LifeRelic,
		WindRelic,
		HolyRelic
	}
}
