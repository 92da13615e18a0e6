/*
 * Stats that strategies weigh through IClassicStrategy.GetWeight, GetWeightCapped and GetCap. Only
 * None has an explicit value; the rest count up from it by declaration order, so Strength is 1 and
 * RangedSpeed is 68. The blank-line groups carry no numeric meaning.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicWowStats
    {
        None = 0,

        Strength,
        Agility,
        Intellect,
        Stamina,
        Armor,
        Spirit,
        BonusArmor,

        CriticalStrike,
        CriticalStrikeRanged,
        CriticalStrikeSpell,
        Hit,
        HitSpell,

        AttackPower,
        AttackPowerMelee,
        AttackPowerRanged,
        AttackPowerBeast,
        AttackSpeed,
        AttackSpeedRanged,
        ArmorPenetration,

        Defense,
        Dodge,
        Parry,
        Block,
        BlockAmount,

        SpellPower,
        SpellPowerArcane,
        SpellPowerFire,
        SpellPowerFrost,
        SpellPowerHeal,
        SpellPowerHoly,
        SpellPowerNature,
        SpellPowerShadow,
        SpellPenetration,
        HealthRegen,
        ManaRegen,
        ArcaneResistance,
        FireResistance,
        FrostResistance,
        HolyResistance,
        NatureResistance,
        ShadowResistance,

        Axe,
        Axe2h,
        Bow,
        Crossbow,
        Dagger,
        Gun,
        Mace,
        Mace2h,
        Sword,
        Sword2h,
        Staff,
        Fist,
        Polearm,

        /// <summary>
        /// The school crits come after the weapon group, so CriticalStrikeArcane is 55 rather than
        /// next to CriticalStrikeSpell (10).
        /// </summary>
        CriticalStrikeArcane,
        CriticalStrikeFire,
        CriticalStrikeFrost,
        CriticalStrikeHoly,
        CriticalStrikeNature,
        CriticalStrikeShadow,

        MainHandDamage,
        OffHandDamage,
        RangedDamage,
        Mana,
        Health,
        MainHandSpeed,
        OffHandSpeed,
        /// <summary>
        /// The last member is 68. New stats added below it keep every earlier value, while an
        /// insertion above would shift them.
        /// </summary>
        RangedSpeed,
    }
}
