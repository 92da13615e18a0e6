namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Values are implicit from zero. Add new sources only at the end to keep existing numbers
    /// stable.
    /// </summary>
    public enum ClassicUpgradeFinderTypes
    {
        None,
        WorldBoss,
        Raid,
        Crafted,
        Purchased,
        Dungeon,
        Reputation,
        Pvp,
    }
}
