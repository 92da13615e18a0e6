/*
 * Declares enumerations for simulator input options, covering ally healing targets and search
 * order, bloodlust handling, crit chance scope, debug output, gearing metrics, affixes, NPC
 * intervals, buff refresh, proc triggers, raid buffs, ramp patterns and rotation parameter modes,
 * plus the internal absorb-shield contract. Only ReoriginationArrayLevels sets explicit values;
 * every other enum numbers its members from 0 in declaration order.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator
{
    public enum AllyHealTypes
    {
        Direct,
        Hot,
        Shield,
        DamageReduction
    }

    public enum AllyHealers
    {
        /// <summary>
        /// As the first member, None is 0, which is what a default-initialized field holds; Healer2
        /// is 1, so a member's name and its number differ.
        /// </summary>
        None,
        Healer2,
        Healer3,
        Healer4,
        Healer5,
        Healer6,
        TankHealer1,
        TankHealer2,
        TankHealer3,
        TankHealer4
    }

    public enum AllyInjuredFilters
    {
        Injured,
        Uninjured,
        All
    }

    public enum AllySearchOrders
    {
        /// <summary>
        /// MostInjured is 0, so it is the order that a default value selects.
        /// </summary>
        MostInjured,
        Closest,
        Random,
        TypeThenInjured,
        TypeThenClosest,
        TypeThenRandom
    }

    public enum BloodlustModes
    {
        /// <summary>
        /// BossScript is 0, so a BloodlustModes field left at its default means BossScript rather
        /// than Disabled.
        /// </summary>
        BossScript,
        Rotation,
        Disabled
    }

    public enum CritChanceTypes
    {
        Hit,
        All
    }

    public enum DebugActionTypes
    {
        None,
        PrintStats,
        PrintParameter,
        PrintPeriodic
    }

    public enum GearingStrategyMetrics
    {
        /// <summary>
        /// Auto is 0 and therefore the default metric.
        /// </summary>
        Auto,
        Dps,
        Hps,
        Nps
    }

    public enum MythicPlusAffixes
    {
        None,
        Bolstering,
        Fortified,
        Raging,
        Teeming,
        Tyrannical
    }

    public enum NpcIntervalTypes
    {
        None,
        Sec,
        TotalPercent,
        TargetablePercent
    }

    /// <summary>Determines how a buff behaves when refreshed.</summary>
    public enum PeriodicRefreshTypes
    {
        None,
        Replace,
        Roll,
        Legacy,
        Stack,
        Restart,
        Extend
    }

    public enum ProcTriggerTypes
    {
        /// <summary>
        /// Members have no explicit values, so adding a trigger after MoveStopped keeps existing
        /// numbers. Inserting or reordering shifts every member that follows, which matters
        /// wherever these values are stored or compared as numbers.
        /// </summary>
        None,
        SpellCastStart,
        SpellChannelEnd,
        SpellOnCast,
        SpellCast,
        MissileFired,
        SpellHit,
        SpellCrit,
        SpellNonCrit,
        SpellHeal,
        SpellHealCrit,
        SpellHealNonCrit,
        SpellHitOrHeal,
        SpellCritOrHealCrit,
        SpellNonCritOrHealNonCrit,
        SpellOverheal,
        SpellChargeReady,
        PowerDepeleted,
        PowerConsumed,
        PowerGained,
        PowerCapped,
        AlternatePowerDepleted,
        AlternatePowerConsumed,
        AlternatePowerGained,
        AlternatePowerCapped,
        BuffApplied,
        BuffRemoved,
        BuffBeforeRemoved,
        DotApplied,
        DotRemoved,
        DotRefreshed,
        HotApplied,
        HotRemoved,
        HotRefreshed,
        PetSummoned,
        PetDismissed,
        Summoned,
        Dismissed,
        TimerExpired,
        TimerTicked,
        TargetChanged,
        NpcDied,
        IgnoredHit,
        IgnoredCrit,
        IgnoredNonCrit,
        IgnoreDamageRemoved,
        ShieldApplied,
        ShieldRemoved,
        ShieldAbsorbed,
        BeforeBossAttack,
        BeforeDamageTaken,
        DamageTaken,
        PhysicalDamageTaken,
        MagicDamageTaken,
        Blocked,
        BlockCrit,
        Dodged,
        Parried,
        Avoided,
        HealReceived,
        AllyHealReceived,
        BeforeDeath,
        EnemyMissed,
        MoveStarted,
        MoveStopped,
    }

    public enum RaidBuffTypes
    {
        None,
        AgilityStrength,
        AgilityStrengthLow,
        Intellect,
        IntellectLow,
        Stamina,
        StaminaLow,
        PhysicalDebuff,
        MagicalDebuff
    }

    public enum RampPatterns
    {
        Up,
        Down,
        UpThenDown,
        DownThenUp
    }

    /// <summary>
    /// The value is the Reorigination Array multiplier: each level adds 75 secondary stat.
    /// </summary>
    public enum ReoriginationArrayLevels
    {
        Disabled = 0,
        Secondary75 = 1,
        /// <summary>
        /// Example: Secondary150 is 2, and 2 times 75 gives the 150 in its name; Disabled at 0 adds
        /// nothing.
        /// </summary>
        Secondary150 = 2,
        Secondary225 = 3
    }

    public enum RotationParameterModes
    {
        /// <summary>
        /// All is 0 and is the default mode.
        /// </summary>
        All,
        UntilHigher,
        UntilLower
    }

    /// <summary>
    /// Absorb shield attached to a unit; AbsorbDamage takes the incoming damage and returns a
    /// double, and AmountRemaining reports what is left.
    /// </summary>
    internal interface IShield
    {
        double AbsorbDamage(double dmg);

        double AmountRemaining { get; }

        Input.ShieldTypes ShieldType { get; }
        bool IsSingleUse { get; }
        bool IsStagger { get; }
        bool IsGuard { get; }

        string CodeName { get; }

        void Remove();
    }
}
