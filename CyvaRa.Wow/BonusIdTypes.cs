namespace CyvaRa.Wow
{
	/// <summary>
	/// Types of item bonus ids. Values from Quality on follow by order, so inserting above
	/// RequiredLevel2 renumbers them.
	/// </summary>
	public enum BonusIdTypes
	{
		None = 0,
		Level = 1,
		Stat = 2,
		Quality,
		Title,
		Name,
		Socket,
		Appearance,
		/// <summary>
		/// Lower required level alters item level
		/// </summary>
		RequiredLevel,
		Unknown,
		Unknown2,
		/// <summary>
		/// Item's item level is reduced up to 7 levels, unknown amount of stat changes but always increase.
		/// </summary>
		Scaling,
		Unknown3,
		/// <summary>
		/// Similar to scaling, but with less level reduction, or increases item level?
		/// </summary>
		Scaling2,
		/// <summary>
		/// Item's level above this number becomes this number
		/// </summary>
		StaticLevel,
		/// <summary>
		/// Allows scaling to 665, when otherwise that would be impossible, but under scaling conditions. Can include 1 or 2 effects
		/// </summary>
		RequiredLevel2 = 18
	}
}
