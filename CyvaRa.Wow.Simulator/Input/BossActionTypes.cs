namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// None is zero; members carry no explicit values, so order matters for stored integers.
    /// </summary>
    public enum BossActionTypes
    {
        None,
        Melee,
        PhysicalStrike,
        MagicStrike,
        PhysicalSpell,
        MagicSpell,
        PhysicalAoeSpell,
        MagicAoeSpell,
        DamageIncrease,
        PhysicalDamageIncrease,
        MagicDamageIncrease,
        AttackSpeedIncrease,
        StackingDamageIncrease,
        Move,
        Taunt,
        OffTankTaunt,
        RandomDelay,
        /// <summary>
        /// Periodic damage on the tank for the action's duration, ticking at its interval.
        /// </summary>
        Periodic
    }
}
