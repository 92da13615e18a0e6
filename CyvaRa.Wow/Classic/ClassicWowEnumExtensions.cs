/*
 * Adds extension methods to the game enums. Spec role checks test membership in the spec sets of
 * ClassicWowConstants. Stat labels come in three forms: an underscore-wrapped token, a long
 * display name and a short display name. Other methods pair slots, give display text for slots and
 * raid buffs, and test for primary stats. Short labels fall back to long labels, and these fall
 * back to CamelCaseToText on the enum name, so a label is returned for every stat value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Classic
{
	public static class ClassicWowEnumExtensions
    {
        /// <summary>
        /// Short labels for ToShortDisplayText; stats missing here get their long label instead.
        /// Armor and BonusArmor share "Armor", so a label cannot be mapped back to a single stat.
        /// Duplicate keys in this initializer would throw when the type is first used.
        /// </summary>
        private static readonly Dictionary<ClassicWowStats, string> _statToShortText = new Dictionary<ClassicWowStats, string>()
        {
            { ClassicWowStats.Strength, "Str" },
            { ClassicWowStats.Agility, "Agi" },
            { ClassicWowStats.Intellect, "Int" },
            { ClassicWowStats.Stamina, "Stam" },
            { ClassicWowStats.Armor, "Armor" },
            { ClassicWowStats.Spirit, "Spi" },
            { ClassicWowStats.BonusArmor, "Armor" },
            { ClassicWowStats.CriticalStrike, "Crit" },
            { ClassicWowStats.CriticalStrikeRanged, "R.Crit" },
            { ClassicWowStats.CriticalStrikeSpell, "S.Crit" },
            { ClassicWowStats.Hit, "Hit" },
            { ClassicWowStats.HitSpell, "S.Hit" },
            { ClassicWowStats.AttackPower, "AP" },
            { ClassicWowStats.AttackPowerRanged, "RAP" },
            { ClassicWowStats.AttackSpeed, "AS" },
            { ClassicWowStats.AttackSpeedRanged, "RAS" },
            { ClassicWowStats.Defense, "Def" },
            { ClassicWowStats.Dodge, "Dodge" },
            { ClassicWowStats.Parry, "Parry" },
            { ClassicWowStats.Block, "Block" },
            { ClassicWowStats.BlockAmount, "B.Amt" },
            { ClassicWowStats.SpellPower, "SP" },
            { ClassicWowStats.SpellPowerArcane, "Arc SP" },
            { ClassicWowStats.SpellPowerFire, "Fire SP" },
            { ClassicWowStats.SpellPowerFrost, "Frst SP" },
            { ClassicWowStats.SpellPowerHeal, "Heal SP" },
            { ClassicWowStats.SpellPowerHoly, "Holy SP" },
            { ClassicWowStats.SpellPowerNature, "Natr SP" },
            { ClassicWowStats.SpellPowerShadow, "Shdw SP" },
            { ClassicWowStats.SpellPenetration, "S.Pen" },
            { ClassicWowStats.HealthRegen, "Hp5" },
            { ClassicWowStats.ManaRegen, "Mp5" },
            { ClassicWowStats.ArcaneResistance, "Arc Rs" },
            { ClassicWowStats.FireResistance, "Fire Rs" },
            { ClassicWowStats.FrostResistance, "Frst Rs" },
            { ClassicWowStats.HolyResistance, "Holy Rs" },
            { ClassicWowStats.NatureResistance, "Natr Rs" },
            { ClassicWowStats.ShadowResistance, "Shdw Rs" },
            { ClassicWowStats.Axe, "Axe" },
            { ClassicWowStats.Axe2h, "2H Axe" },
            { ClassicWowStats.Bow, "Bow" },
            { ClassicWowStats.Crossbow, "C.Bow" },
            { ClassicWowStats.Dagger, "Dagger" },
            { ClassicWowStats.Gun, "Gun" },
            { ClassicWowStats.Mace, "Mace" },
            { ClassicWowStats.Mace2h, "2H Mce" },
            { ClassicWowStats.Sword, "Sword" },
            { ClassicWowStats.Sword2h, "2H Swd" },
            { ClassicWowStats.CriticalStrikeArcane, "Arc Crit" },
            { ClassicWowStats.CriticalStrikeFire, "Fire Crit" },
            { ClassicWowStats.CriticalStrikeFrost, "Frst Crit" },
            { ClassicWowStats.CriticalStrikeHoly, "Holy Crit" },
            { ClassicWowStats.CriticalStrikeNature, "Natr Crit" },
            { ClassicWowStats.CriticalStrikeShadow, "Shdw Crit" },
            { ClassicWowStats.MainHandDamage, "MH Dmg" },
            { ClassicWowStats.OffHandDamage, "OH Dmg" },
            { ClassicWowStats.RangedDamage, "Range Dmg" },
        };

        public static bool IsClassicTank(this SubSpecs subspec)
        {
            // Membership in the tank set only; a spec in no set returns false here and in every
            // other role check.
            return ClassicWowConstants.TankSpecs.Contains(subspec);
        }

        public static bool IsClassicHealer(this SubSpecs subspec)
        {
            return ClassicWowConstants.HealerSpecs.Contains(subspec);
        }

        public static bool IsClassicDps(this SubSpecs subspec)
        {
            // A spec counts as DPS if it is in either the spell or the physical DPS set.
            return ClassicWowConstants.SpellDpsSpecs.Contains(subspec) || ClassicWowConstants.PhysicalDpsSpecs.Contains(subspec);
        }

        public static bool IsClassicSpellDps(this SubSpecs subspec)
        {
            return ClassicWowConstants.SpellDpsSpecs.Contains(subspec);
        }

        public static bool IsClassicCaster(this SubSpecs subspec)
        {
            // Casters are spell DPS plus healers, so a healer is a caster even though IsClassicDps
            // is false unless the spec is also in a DPS set.
            return ClassicWowConstants.SpellDpsSpecs.Contains(subspec) || ClassicWowConstants.HealerSpecs.Contains(subspec);
        }

        /// <summary>
        /// Physical DPS and melee use separate sets, so one check does not imply the other.
        /// </summary>
        public static bool IsClassicPhysicalDps(this SubSpecs subspec) => ClassicWowConstants.PhysicalDpsSpecs.Contains(subspec);

        public static bool IsClassicMelee(this SubSpecs subspec)
        {
            return ClassicWowConstants.MeleeSpecs.Contains(subspec);
        }

        public static bool IsClassicDualWielder(this SubSpecs subspec)
        {
            // Membership in the dual-wield set, checked apart from the melee and DPS sets.
            return ClassicWowConstants.DualWieldSpecs.Contains(subspec);
        }

        public static string ToToken(this ClassicWowStats stat)
        {
            // Wraps the enum name in underscores, e.g. Agility gives "_Agility_"; ClassicEnchant
            // uses this to build its addon summary.
            return "_" + stat.ToString() + "_";
        }

        public static string ToDisplayText(this ClassicWowStats stat)
        {
            // Explicit labels cover stats whose enum names would read poorly when split, such as
            // weapon types turned into plurals and "SpellPowerHeal" shown as "Healing Power".
            switch (stat)
            {
                case ClassicWowStats.CriticalStrike:
                    return "Crit";
                case ClassicWowStats.CriticalStrikeRanged:
                    return "Ranged Crit";
                case ClassicWowStats.CriticalStrikeSpell:
                    return "Spell Crit";
                case ClassicWowStats.HitSpell:
                    return "Spell Hit";
                case ClassicWowStats.AttackPowerMelee:
                    return "Melee AP";
                case ClassicWowStats.AttackPowerRanged:
                    return "Ranged AP";
                case ClassicWowStats.AttackPowerBeast:
                    return "AP v Beasts";
                case ClassicWowStats.AttackSpeedRanged:
                    return "Ranged AS";
                case ClassicWowStats.ArmorPenetration:
                    return "Armor Pen";
                case ClassicWowStats.SpellPowerArcane:
                    return "Arcane SP";
                case ClassicWowStats.SpellPowerFire:
                    return "Fire SP";
                case ClassicWowStats.SpellPowerFrost:
                    return "Frost SP";
                case ClassicWowStats.SpellPowerHeal:
                    return "Healing Power";
                case ClassicWowStats.SpellPowerHoly:
                    return "Holy SP";
                case ClassicWowStats.SpellPowerNature:
                    return "Nature SP";
                case ClassicWowStats.SpellPowerShadow:
                    return "Shadow SP";
                case ClassicWowStats.SpellPenetration:
                    return "Spell Pen";
                case ClassicWowStats.ArcaneResistance:
                    return "Arcane Resist";
                case ClassicWowStats.FireResistance:
                    return "Fire Resist";
                case ClassicWowStats.FrostResistance:
                    return "Frost Resist";
                case ClassicWowStats.HolyResistance:
                    return "Holy Resist";
                case ClassicWowStats.NatureResistance:
                    return "Nature Resist";
                case ClassicWowStats.ShadowResistance:
                    return "Shadow Resist";
                case ClassicWowStats.Axe:
                    return "Axes";
                case ClassicWowStats.Axe2h:
                    return "2H Axes";
                case ClassicWowStats.Bow:
                    return "Bows";
                case ClassicWowStats.Crossbow:
                    return "Crossbows";
                case ClassicWowStats.Dagger:
                    return "Daggers";
                case ClassicWowStats.Gun:
                    return "Guns";
                case ClassicWowStats.Mace:
                    return "Maces";
                case ClassicWowStats.Mace2h:
                    return "2H Maces";
                case ClassicWowStats.Sword:
                    return "Swords";
                case ClassicWowStats.Sword2h:
                    return "2H Swords";
                case ClassicWowStats.Staff:
                    return "Staves";
                case ClassicWowStats.Fist:
                    return "Fists";
                case ClassicWowStats.Polearm:
                    return "Polearms";
                case ClassicWowStats.CriticalStrikeArcane:
                    return "Arcane Crit";
                case ClassicWowStats.CriticalStrikeFire:
                    return "Fire Crit";
                case ClassicWowStats.CriticalStrikeFrost:
                    return "Frost Crit";
                case ClassicWowStats.CriticalStrikeHoly:
                    return "Holy Crit";
                case ClassicWowStats.CriticalStrikeNature:
                    return "Nature Crit";
                case ClassicWowStats.CriticalStrikeShadow:
                    return "Shadow Crit";
                case ClassicWowStats.MainHandDamage:
                    return "MH Damage";
                case ClassicWowStats.OffHandDamage:
                    return "OH Damage";
                case ClassicWowStats.RangedDamage:
                    return "Ranged Dmg";
                case ClassicWowStats.MainHandSpeed:
                    return "MH Speed";
                case ClassicWowStats.OffHandSpeed:
                    return "OH Speed";
                case ClassicWowStats.RangedSpeed:
                    return "Ranged Spd";
                default:
                    // Any stat not listed above is shown as its enum name passed through
                    // CamelCaseToText.
                    return stat.ToString().CamelCaseToText();
            }
        }

        public static string ToShortDisplayText(this ClassicWowStats stat)
        {
            // The short table wins when it has the stat, e.g. Strength gives "Str"; Staff is not
            // in it, so it gets "Staves" from ToDisplayText.
            if (!_statToShortText.TryGetValue(stat, out string shortText))
            {
                return stat.ToDisplayText();
            }
            return shortText;
        }

        public static ClassicSlots OtherSlot(this ClassicSlots slot)
        {
            // Only the paired finger and trinket slots swap; every other slot returns itself, so a
            // caller can test result == slot to spot a slot with no partner.
            switch (slot)
            {
                case ClassicSlots.Finger1:
                    return ClassicSlots.Finger2;
                case ClassicSlots.Trinket1:
                    return ClassicSlots.Trinket2;
                case ClassicSlots.Finger2:
                    return ClassicSlots.Finger1;
                case ClassicSlots.Trinket2:
                    return ClassicSlots.Trinket1;
                default:
                    return slot;
            }
        }

        public static ClassicSlots OtherWeaponSlot(this ClassicSlots slot)
        {
            // The weapon counterpart is kept apart from OtherSlot, which returns MainHand and
            // OffHand unchanged.
            if (slot == ClassicSlots.MainHand)
            {
                return ClassicSlots.OffHand;
            }
            else if (slot == ClassicSlots.OffHand)
            {
                return ClassicSlots.MainHand;
            }
            else
            {
                return slot;
            }
        }

        public static string ToDisplayText(this ClassicSlots slot)
        {
            // Assumes CamelCaseToText returns non-empty text, since the next line reads its last
            // character.
            var display = slot.ToString().CamelCaseToText();

            // A single trailing digit is split off with a space, e.g. text ending "Finger1"
            // becomes "Finger 1"; only the last character is moved.
            if (char.IsDigit(display, display.Length - 1))
            {
                display = display.Substring(0, display.Length - 1) + " " + display[display.Length - 1];
            }

            return display;
        }

        public static string ToDisplayText(this ClassicRaidBuffTypes type)
        {
            // The greater blessings are shown under their shorter names; every other buff goes
            // through CamelCaseToText.
            switch (type)
            {
                case ClassicRaidBuffTypes.GreaterBlessingOfKings:
                    return "Blessing of Kings";
                case ClassicRaidBuffTypes.GreaterBlessingOfMight:
                    return "Blessing of Might";
                case ClassicRaidBuffTypes.GreaterBlessingOfWisdom:
                    return "Blessing of Wisdom";
                default:
                    return type.ToString().CamelCaseToText();
            }
        }

        public static bool IsPrimary(this ClassicWowStats stat)
        {
            // Only these five stats are primary; every other stat, Armor included, returns false.
            switch (stat)
            {
                case ClassicWowStats.Strength:
                case ClassicWowStats.Agility:
                case ClassicWowStats.Intellect:
                case ClassicWowStats.Stamina:
                case ClassicWowStats.Spirit:
                    return true;
            }
            return false;
        }
    }
}
