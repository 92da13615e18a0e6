/*
 * Names the kinds of gear source an upgrade search covers; None is the default.
 */
namespace CyvaRa.Wow
{
    public enum UpgradeFinderTypes
    {
        None,
        WorldBoss,
        Raid,
        Crafted,
        Purchased,
        Dungeon,
        Reputation,
        MythicPlus,
        MythicPlusCache,
        MythicPlusAzerite,
        BonusRoll,
        Warfront,
        Emissary,
    }
}
