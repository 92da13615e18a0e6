namespace CyvaRa.Wow
{
    /// <summary>
    /// Details how Spells are scaled in WoW
    /// </summary>
    public enum GameSpellScalingTypes
    {
        /// <summary>
        /// Spells that do not scale
        /// </summary>
        None = 0,

        /// <summary>
        /// Special scaling kinds use negative numbers, keeping them apart from None at zero.
        /// </summary>
        Special1 = -1,

        Special2 = -2,

        Special3 = -3,

        Special4 = -4,

        Special5 = -5
    }
}
