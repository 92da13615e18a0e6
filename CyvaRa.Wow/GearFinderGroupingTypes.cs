/*
 * Defines nine named constants numbered from zero in declaration order.
 */
namespace CyvaRa.Wow {
    public enum GearFinderGroupingTypes {
        /// <summary>
        /// Zero, so an unassigned field of this type reads as None.
        /// </summary>
        None,
        BonusRoll,
        Legendaries,
        Dungeon,
        LfrWing,
        Raid,
        WorldBoss,
        Crafted,
        WorldQuest,
    }
}
