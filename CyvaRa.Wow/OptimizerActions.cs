/*
 * Optimizer actions as bit flags; each member is a distinct power of two, so a request for Bis and
 * Score together has value 10.
 */
using System;
namespace CyvaRa.Wow
{
    [Flags]
    public enum OptimizerActions
    {
        None = 0,
        Mods = 1,
        Bis = 2,
        Bib = 4,
        Score = 8,
        RankGems = 16,
        RankEnchants = 32,
        RankItems = 64,
        FindUpgrades = 128,
        PawnString = 256,
        RankAzerite = 512,
        Scraptimize = 1024,
        Raid = 2048,
    }
}
