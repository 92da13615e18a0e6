/*
 * Static extension methods that convert the game's raw enumerations (armor, weapon, slot, bind
 * type, stat, race, class and gem color) into the program's own enumerations. They also sort stats
 * and sub-specs into groups and roles, and turn enum values into display or short text. Most
 * conversions either read a private static dictionary with TryGetValue, so an unmapped key yields
 * the target enum's zero value, or work on enum names through ToString, camel-case splitting,
 * prefix matching and Enum.Parse. Display and class conversions chain together: the sub-spec
 * display text calls ToClass, which calls SplitCamelCase, and the result then passes through
 * CamelCaseToText. The lookup tables are readonly and are only read after type initialisation, so
 * callers need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Contains extension methods for some Wow enumerations
    /// </summary>
    public static class WowEnumExtensions
    {
        /// <summary>
        /// Returns the display text for the stat, called from ToString
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static string ToDisplayText(this WowStats stat)
        {
            // Four stats get fixed wording because the default camel-case split would give "Pvp
            // Resilience", "Pvp Power", "Main Hand Damage" and "Off Hand Damage" instead.
            switch (stat)
            {
                case WowStats.PvpResilience:
                    return "PvP Resilience";

                case WowStats.PvpPower:
                    return "PvP Power";

                case WowStats.MainHandDamage:
                    return "MH Damage";

                case WowStats.OffHandDamage:
                    return "OH Damage";

                // Any name containing a run of capitals is split before every capital in the run,
                // so such a name needs an explicit case above to read well.
                default:
                    // Otherwise, convert e.g. "CriticalStrike" to "Critical Strike"
                    return stat.ToString().CamelCaseToText();
            }
        }

        /// <summary>
        /// Abbreviations read by ToShortDisplayText. A stat with no entry here, such as Haste or
        /// Mastery, falls back to its enum name there, so adding an abbreviation only needs a new
        /// entry.
        /// </summary>
        static readonly Dictionary<WowStats, string> _statToShortText = new Dictionary<WowStats, string>
        {
            {WowStats.Agility, "Agi" },
            {WowStats.AttackPower, "AP" },
            {WowStats.Avoidance, "Avoid" },
            {WowStats.BonusArmor, "B.Armor" },
            {WowStats.CriticalStrike, "Crit" },
            {WowStats.Intellect, "Int" },
            {WowStats.MainHandDamage, "MH Dmg" },
            {WowStats.MovementSpeed, "Speed" },
            {WowStats.OffHandDamage, "OH Dmg" },
            {WowStats.PvpPower, "PvP Pow" },
            {WowStats.PvpResilience, "PvP Res" },
            {WowStats.SpellPower, "SP" },
            {WowStats.Stamina, "Stam" },
            {WowStats.Strength, "Str" },
            {WowStats.Versatility, "Vers" },
        };

        /// <summary>
        /// Returns the short display text for the stat, called from ToShortString
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static string ToShortDisplayText(this WowStats stat)
        {
            string shortText;
            // TryGetValue avoids a KeyNotFoundException for the many stats that have no
            // abbreviation. On a miss the plain enum name is returned, e.g. WowStats.Haste gives
            // "Haste", not its display text.
            if (!_statToShortText.TryGetValue(stat, out shortText))
                return stat.ToString();

            return shortText;
        }

        /// <summary>
        /// Converts to a "token" that will be substituted with a color, used for
        /// output in the chat window
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static string ToToken(this WowStats stat)
        {
            // The token is the raw enum name between underscores, e.g. WowStats.Haste becomes
            // "_Haste_". Whatever later replaces tokens must therefore match on enum names, not on
            // display text.
            return $"_{stat}_";
        }

        /// <summary>
        /// Converts a camel case string to text separated by spaces, e.g. "CriticalStrike" to
        /// "Critical Strike"
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CamelCaseToText(this string str)
        {
            // A space goes before every uppercase letter except while nothing has been written
            // yet, so a leading capital gets no space and an empty string returns empty. Each
            // capital in a run is split on its own, so "MHDamage" would give "M H Damage". Digits
            // are never split off, so "Finger1" stays "Finger1".
            StringBuilder sb = new StringBuilder();
            foreach (char ch in str)
            {
                if (Char.IsUpper(ch) && sb.Length > 0)
                    sb.Append(" " + ch);
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits camel case into a sequence of strings
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        static List<string> SplitCamelCase(string str)
        {
            // Uses the same boundaries as CamelCaseToText but returns separate words: a new word
            // starts at each uppercase letter after the first character. For example,
            // "DeathKnightBlood" gives ["Death", "Knight", "Blood"] and an empty string gives an
            // empty list.
            var list = new List<string>();

            var sb = new StringBuilder();
            // cnt counts the characters already seen, so the first character never starts a split,
            // even when it is uppercase.
            int cnt = 0;
            foreach (char ch in str)
            {
                if (Char.IsUpper(ch) && cnt > 0)
                {
                    list.Add(sb.ToString());
                    sb.Clear();
                }
                sb.Append(ch);
                cnt++;
            }
            // The loop only adds a word when the next capital appears, so the last word has to be
            // flushed here.
            if (sb.Length > 0)
                list.Add(sb.ToString());
            return list;
        }

        /// <summary>
        /// Returns true if the stat is PvP power or PvP resilience
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsPvp(this WowStats stat)
        {
            return stat == WowStats.PvpPower || stat == WowStats.PvpResilience;
        }

        /// <summary>
        /// Returns true if the stat is a "primary" stat
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsPrimary(this WowStats stat)
        {
            // Membership comes entirely from the StatConstants sets. Nothing here forces a stat
            // into exactly one of primary, secondary or minor.
            return StatConstants.PrimaryStats.Contains(stat);
        }

        /// <summary>
        /// Returns true if the stat is a "secondary" stat
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsSecondary(this WowStats stat)
        {
            return StatConstants.SecondaryStats.Contains(stat);
        }

        /// <summary>
        /// Returns true if the stat is a "minor" stat
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsMinor(this WowStats stat)
        {
            return StatConstants.MinorStats.Contains(stat);
        }

        /// <summary>
        /// Returns true if the stat is prefixed by "Proc"
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsProc(this WowStats stat)
        {
            // Classification is by enum name: any WowStats member whose name begins with "Proc"
            // counts, so renaming a member changes the result.
            return stat.ToString().StartsWith("Proc");            
        }

        /// <summary>
        /// Converts a stat to its corresponding rating multiplier stat, e.g. WowStats.CriticalStrike -> WowStats.CritRatingMultiplier.
        /// Returns None if no match.
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static WowStats ToRatingMultiplier(this WowStats stat)
        {
            // Only the four rating stats have multiplier counterparts. Every other input,
            // including None, falls through the switch to None, so a None result means there is no
            // counterpart.
            switch (stat)
            {
                case WowStats.CriticalStrike:
                    return WowStats.CritRatingMultiplier;

                case WowStats.Haste:
                    return WowStats.HasteRatingMultiplier;

                case WowStats.Mastery:
                    return WowStats.MasteryRatingMultiplier;

                case WowStats.Versatility:
                    return WowStats.VersatilityRatingMultiplier;
            }
            return WowStats.None;
        }

        /// <summary>
        /// Returns true if the stat is a rating stat
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static bool IsRating(this WowStats stat)
        {
            return StatConstants.RatingStats.Contains(stat);
        }

        /// <summary>
        /// Returns true if the spec is a tank
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsTank(this SubSpecs subspec)
        {
            // Tank, healer, spell DPS, physical DPS and melee membership all come from
            // WowConstants sets, so a sub-spec takes part in these roles only once it is listed
            // there.
            return WowConstants.TankSpecs.Contains(subspec);
        }

        /// <summary>
        /// Returns true if the spec is a healer
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsHealer(this SubSpecs subspec)
        {
            return WowConstants.HealerSpecs.Contains(subspec);
        }

        /// <summary>
        /// Returns true if the spec is a spell DPS (maybe melee)
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsSpellDps(this SubSpecs subspec)
        {
            return WowConstants.SpellDpsSpecs.Contains(subspec);
        }

        /// <summary>
        /// Returns true if the spec is a physical DPS
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsPhysicalDps(this SubSpecs subspec)
        {
            return WowConstants.PhysicalDpsSpecs.Contains(subspec);
        }

        /// <summary>
        /// Returns true if the spec is a DPS
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsDps(this SubSpecs subspec)
        {
            // A sub-spec counts as DPS if it is in either the physical or the spell DPS set.
            return subspec.IsPhysicalDps() || subspec.IsSpellDps();
        }

        /// <summary>
        /// Returns true if the spec is melee
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsMelee(this SubSpecs subspec)
        {
            return WowConstants.MeleeSpecs.Contains(subspec);
        }

        /// <summary>
        /// Returns true if the spec is a "caster"
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsCaster(this SubSpecs subspec)
        {
            // Caster is the union of the healer set and the spell DPS set.
            return subspec.IsHealer() || subspec.IsSpellDps();
        }

        /// <summary>
        /// Returns true if the sub-spec fits the role, considering melee classes as tanks and not DPS
        /// </summary>
        /// <param name="subspec"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public static bool IsRole(this SubSpecs subspec, ClassRoles role)
        {
            // Each role is answered from the spec sets above, from the sub-spec's primary stat in
            // StatConstants.PrimaryStatBySpec, or from the armor type of the sub-spec's class. Any
            // role without a case returns false. The *Class roles, such as StrengthClass, test
            // only the primary stat, while the *Dps, *Tank and *Melee variants also require the
            // matching group.
            switch (role)
            {
                case ClassRoles.StrengthClass:
                    // PrimaryStatBySpec is read with its indexer, so every sub-spec passed to a
                    // primary-stat role needs an entry there.
                    return StatConstants.PrimaryStatBySpec[subspec] == WowStats.Strength;

                case ClassRoles.StrengthDps:
                    return subspec.IsDps() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Strength;

                case ClassRoles.StrengthTank:
                    return subspec.IsTank() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Strength;

                case ClassRoles.AgilityClass:
                    return StatConstants.PrimaryStatBySpec[subspec] == WowStats.Agility;

                case ClassRoles.AgilityDps:
                    return subspec.IsDps() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Agility;

                case ClassRoles.AgilityTank:
                    return subspec.IsTank() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Agility;

                case ClassRoles.AgilityMelee:
                    return subspec.IsMelee() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Agility;

                case ClassRoles.IntellectClass:
                    return StatConstants.PrimaryStatBySpec[subspec] == WowStats.Intellect;

                case ClassRoles.IntellectDps:
                    // Because && binds tighter than ||, this reads as (DPS and Intellect) or
                    // Discipline priest, so PriestDiscipline qualifies whatever the DPS sets say.
                    return subspec.IsDps() && StatConstants.PrimaryStatBySpec[subspec] == WowStats.Intellect || subspec == SubSpecs.PriestDiscipline;

                case ClassRoles.Healer:
                    return subspec.IsHealer();

                case ClassRoles.Dps:
                    // PriestDiscipline is added explicitly, so it counts as DPS even when it is in
                    // neither DPS set.
                    return subspec.IsDps() || subspec == SubSpecs.PriestDiscipline;

                case ClassRoles.Tank:
                    return subspec.IsTank();

                case ClassRoles.PhysicalDps:
                    return subspec.IsPhysicalDps();

                case ClassRoles.MeleeDps:
                    // Melee sub-specs that are also tanks are removed, leaving melee damage
                    // dealers only.
                    return subspec.IsMelee() && !subspec.IsTank();

                case ClassRoles.Caster:
                    return subspec.IsCaster();

                case ClassRoles.RangedDps:
                    // Reads as spell DPS, or any Hunter sub-spec except HunterSurvival, or
                    // Discipline priest. ToClass runs only when the sub-spec is not
                    // HunterSurvival, because && short-circuits.
                    return subspec.IsSpellDps() || subspec != SubSpecs.HunterSurvival && subspec.ToClass() == Classes.Hunter || subspec == SubSpecs.PriestDiscipline;

                // The armor roles depend only on the class: ToClass maps the sub-spec to its class
                // and GearConstants.ClassToArmorType gives that class's armor, so every sub-spec
                // of one class gets the same answer.
                case ClassRoles.Plate:
                    return GearConstants.ClassToArmorType[subspec.ToClass()] == ArmorTypes.Plate;

                case ClassRoles.Mail:
                    return GearConstants.ClassToArmorType[subspec.ToClass()] == ArmorTypes.Mail;

                case ClassRoles.Leather:
                    return GearConstants.ClassToArmorType[subspec.ToClass()] == ArmorTypes.Leather;

                case ClassRoles.Cloth:
                    return GearConstants.ClassToArmorType[subspec.ToClass()] == ArmorTypes.Cloth;

                case ClassRoles.NotDps:
                    // NotDps is the union of healers and tanks, not the complement of IsDps, so a
                    // sub-spec in none of the sets fails both IsDps and NotDps.
                    return subspec.IsHealer() || subspec.IsTank();

                case ClassRoles.Melee:
                    return subspec.IsMelee();

                case ClassRoles.NotHealer:
                    // Unlike NotDps this is a true complement: anything outside the healer set
                    // passes.
                    return !subspec.IsHealer();

                case ClassRoles.Physical:
                    // Physical covers physical DPS and tanks, whatever their primary stat.
                    return subspec.IsPhysicalDps() || subspec.IsTank();
            }
            return false;
        }

        /// <summary>
        /// Sub-spec to parent class (e.g. DruidFeral -> Druid)
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static Classes ToClass(this SubSpecs subspec)
        {
            // The class is the first camel-case word of the sub-spec name, e.g. DruidFeral gives
            // "Druid". DeathKnight and DemonHunter are two words, so their first words "Death" and
            // "Demon" are not class names and are matched explicitly. Any other first word is
            // parsed case-insensitively, and Enum.Parse throws ArgumentException if no Classes
            // member has that name.
            var list = SplitCamelCase(subspec.ToString());
            if (list[0] == "Death")
                return Classes.DeathKnight;
            if (list[0] == "Demon")
                return Classes.DemonHunter;
            return (Classes)Enum.Parse(typeof(Classes), list[0], true);
        }

        /// <summary>
        /// Converts from sub-spec to spec (e.g. DruidFeral->DruidFeral, but
        /// a trailing "2h" or "Dw" is removed, e.g. PaladinRetribution2h->PaladinRetribution).
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static Specs ToSpec(this SubSpecs subspec)
        {
            // Removes a two-character "2h" or "Dw" suffix so that weapon variants collapse to one
            // spec, e.g. PaladinRetribution2h becomes PaladinRetribution; names without a suffix
            // are parsed as they are. The check is case-sensitive, and the remaining name must
            // exist in Specs or Enum.Parse throws ArgumentException.
            var str = subspec.ToString();
            if (str.EndsWith("2h") || str.EndsWith("Dw"))
                str = str.Substring(0, str.Length - 2);
            return (Specs)Enum.Parse(typeof(Specs), str, true);
        }

        /// <summary>
        /// Spec to parent class (e.g. DruidFeral -> Druid)
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public static Classes ToClass(this Specs spec)
        {
            // Applies the same first-word rule as the SubSpecs overload to the Specs name, with
            // the same special cases for the two two-word classes.
            var list = SplitCamelCase(spec.ToString());
            if (list[0] == "Death")
                return Classes.DeathKnight;
            if (list[0] == "Demon")
                return Classes.DemonHunter;
            return (Classes)Enum.Parse(typeof(Classes), list[0], true);
        }

        /// <summary>
        /// Returns the set of specializations per class
        /// </summary>
        /// <param name="cls"></param>
        /// <returns></returns>
        public static IEnumerable<Specs> ToSpecs(this Classes cls)
        {
            // Finds specs by name prefix, scanning every Specs value in the order Enum.GetValues
            // returns them; e.g. Druid yields each Specs member whose name starts with "Druid".
            // The iterator is lazy, so the scan runs again on each enumeration.
            var className = cls.ToString();
            foreach (Specs spec in Enum.GetValues(typeof(Specs)))
            {
                if (spec.ToString().StartsWith(className))
                    yield return spec;
            }
        }

        /// <summary>
        /// Return the set of sub-specializations per class
        /// </summary>
        /// <param name="cls"></param>
        /// <returns></returns>
        public static IEnumerable<SubSpecs> ToSubSpecs(this Classes cls)
        {
            // Uses the same prefix rule over SubSpecs, so every sub-spec of the class is returned,
            // including any suffixed variant whose name starts with the class name.
            var className = cls.ToString();
            foreach (SubSpecs spec in Enum.GetValues(typeof(SubSpecs)))
            {
                if (spec.ToString().StartsWith(className))
                    yield return spec;
            }
        }

        /// <summary>
        /// Return the set of applicable sub-specializations for a specialization
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public static IEnumerable<SubSpecs> ToSubSpecs(this Specs spec)
        {
            // A prefix match on the spec name returns the same-named sub-spec and every sub-spec
            // whose name extends it, e.g. PaladinRetribution would also match a
            // PaladinRetribution2h member. A spec name that is a prefix of another spec's name
            // would also pull in that spec's sub-specs.
            var specName = spec.ToString();
            foreach (SubSpecs subspec in Enum.GetValues(typeof(SubSpecs)))
            {
                if (subspec.ToString().StartsWith(specName))
                    yield return subspec;
            }
        }

        /// <summary>
        /// Only the four wearable armor kinds are mapped. Any other game armor subclass has no
        /// entry, and ToReal returns default(ArmorTypes) for it.
        /// </summary>
        static readonly Dictionary<GameArmorSubclasses, ArmorTypes> _gameToRealArmorTypes = new Dictionary<GameArmorSubclasses, ArmorTypes>()
        {
            {GameArmorSubclasses.Cloth, ArmorTypes.Cloth },
            {GameArmorSubclasses.Leather, ArmorTypes.Leather },
            {GameArmorSubclasses.Mail, ArmorTypes.Mail },
            {GameArmorSubclasses.Plate, ArmorTypes.Plate }
        };

        /// <summary>
        /// Converts a game armor subclass to an armor type, or the default if it is not an actual
        /// armor type (something like shield or miscellaneous)
        /// </summary>
        /// <param name="subcls"></param>
        /// <returns></returns>
        public static ArmorTypes ToReal(this GameArmorSubclasses subcls)
        {
            ArmorTypes armor;
            // The bool result is not needed: on a miss TryGetValue sets armor to
            // default(ArmorTypes), the enum's zero value, and that value is returned.
            _gameToRealArmorTypes.TryGetValue(subcls, out armor);
            return armor;
        }

        /// <summary>
        /// Several game subclasses collapse into one WeaponTypes value (Axe and Axe2 both give Axe,
        /// and the same holds for Mace and Sword), so the mapping cannot be reversed. Unmapped
        /// subclasses convert to default(WeaponTypes).
        /// </summary>
        static readonly Dictionary<GameWeaponSubclasses, WeaponTypes> _gameToRealWeaponTypes = new Dictionary<GameWeaponSubclasses, WeaponTypes>()
        {
            { GameWeaponSubclasses.Axe, WeaponTypes.Axe},
            { GameWeaponSubclasses.Axe2, WeaponTypes.Axe},
            { GameWeaponSubclasses.Bow, WeaponTypes.Bow},
            { GameWeaponSubclasses.Crossbow, WeaponTypes.Crossbow},
            { GameWeaponSubclasses.Dagger, WeaponTypes.Dagger},
            { GameWeaponSubclasses.FistWeapon, WeaponTypes.Fist},
            { GameWeaponSubclasses.Gun, WeaponTypes.Gun},
            { GameWeaponSubclasses.Mace, WeaponTypes.Mace},
            { GameWeaponSubclasses.Mace2, WeaponTypes.Mace},
            { GameWeaponSubclasses.Polearm, WeaponTypes.Polearm},
            { GameWeaponSubclasses.Staff, WeaponTypes.Staff},
            { GameWeaponSubclasses.Sword, WeaponTypes.Sword},
            { GameWeaponSubclasses.Sword2, WeaponTypes.Sword},
            { GameWeaponSubclasses.Wand, WeaponTypes.Wand},
            { GameWeaponSubclasses.Warglaive, WeaponTypes.Warglaive},
        };

        /// <summary>
        /// Follows the same lookup pattern as the armor overload: a miss returns the zero value of
        /// WeaponTypes instead of throwing.
        /// </summary>
        public static WeaponTypes ToReal(this GameWeaponSubclasses subcls)
        {
            WeaponTypes weapon;
            _gameToRealWeaponTypes.TryGetValue(subcls, out weapon);
            return weapon;
        }

        /// <summary>
        /// Each game slot maps to one program slot. Finger and Trinket go to the first slot of each
        /// pair. MainHand, OneHand, TwoHand, Ranged and Crossbow all go to MainHand, while both
        /// off-hand kinds and Shield go to OffHand. A game slot that is not listed converts to
        /// default(Slots).
        /// </summary>
        static readonly Dictionary<GameInventorySlots, Slots> _gameToRealSlots = new Dictionary<GameInventorySlots, Slots>()
        {
            { GameInventorySlots.Back, Slots.Back },
            { GameInventorySlots.Chest, Slots.Chest },
            { GameInventorySlots.Feet, Slots.Feet },
            { GameInventorySlots.Finger, Slots.Finger1 },
            { GameInventorySlots.Hands, Slots.Hands },
            { GameInventorySlots.Head, Slots.Head },
            { GameInventorySlots.Legs, Slots.Legs },
            { GameInventorySlots.MainHand, Slots.MainHand },
            { GameInventorySlots.Neck, Slots.Neck },
            { GameInventorySlots.OffHandArmor, Slots.OffHand },
            { GameInventorySlots.OffHandWeapon, Slots.OffHand },
            { GameInventorySlots.OneHand, Slots.MainHand },
            { GameInventorySlots.Ranged, Slots.MainHand },
            { GameInventorySlots.Shield, Slots.OffHand },
            { GameInventorySlots.Shoulder, Slots.Shoulder },
            { GameInventorySlots.Trinket, Slots.Trinket1 },
            { GameInventorySlots.TwoHand, Slots.MainHand },
            { GameInventorySlots.Waist, Slots.Waist },
            { GameInventorySlots.Wrist, Slots.Wrist },
            { GameInventorySlots.Crossbow, Slots.MainHand },
        };

        /// <summary>
        /// Reverse table for non-weapon slots only. Both rings map to Finger and both trinkets to
        /// Trinket, while MainHand, OffHand and None have no entry, so ToGameArmorSlot gives null
        /// for them.
        /// </summary>
        static readonly Dictionary<Slots, GameInventorySlots> _realToGameSlots = new Dictionary<Slots, GameInventorySlots>()
        {
            { Slots.Back, GameInventorySlots.Back },
            { Slots.Chest, GameInventorySlots.Chest },
            { Slots.Feet, GameInventorySlots.Feet },
            { Slots.Finger1, GameInventorySlots.Finger },
            { Slots.Finger2, GameInventorySlots.Finger },
            { Slots.Hands, GameInventorySlots.Hands },
            { Slots.Head, GameInventorySlots.Head },
            { Slots.Legs, GameInventorySlots.Legs },
            { Slots.Neck, GameInventorySlots.Neck },
            { Slots.Shoulder, GameInventorySlots.Shoulder },
            { Slots.Trinket1, GameInventorySlots.Trinket },
            { Slots.Trinket2, GameInventorySlots.Trinket },
            { Slots.Waist, GameInventorySlots.Waist },
            { Slots.Wrist, GameInventorySlots.Wrist },
        };

        /// <summary>
        /// Converts a real slot to a game slot, or returns null if there is no corresponding game slot
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static GameInventorySlots? ToGameArmorSlot(this Slots slot)
        {
            GameInventorySlots gameSlot;
            // A miss returns null rather than a default enum value, so callers can tell slots with
            // no game counterpart apart from a real match.
            if (_realToGameSlots.TryGetValue(slot, out gameSlot))
                return gameSlot;
            return null;
        }

        /// <summary>
        /// Converts a game inventory slot to a Wowstat slot, or the default if there is no match
        /// </summary>
        /// <param name="invSlot"></param>
        /// <returns></returns>
        public static Slots ToRealSlot(this GameInventorySlots invSlot)
        {
            Slots slot;
            // Unmatched game slots return default(Slots) because TryGetValue zeroes the out value
            // on a miss. Finger and Trinket always give the first slot of their pair; OtherSlot
            // gives the second.
            _gameToRealSlots.TryGetValue(invSlot, out slot);
            return slot;
        }

        /// <summary>
        /// Since Slots.Finger2==Slots.Finger1 in GameInventorySlot (and same for Trikents), these methods get the other index
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static Slots OtherSlot(this Slots slot)
        {
            // Swaps each paired slot with its partner, e.g. Finger1 gives Finger2 and Trinket2
            // gives Trinket1. Every other slot is returned unchanged, so two calls in a row return
            // the input.
            switch (slot)
            {
                case Slots.Finger1:
                    return Slots.Finger2;
                case Slots.Trinket1:
                    return Slots.Trinket2;
                case Slots.Finger2:
                    return Slots.Finger1;
                case Slots.Trinket2:
                    return Slots.Trinket1;
            }
            return slot;
        }

        /// <summary>
        /// Swaps MainHand and OffHand and returns every other slot unchanged; as with OtherSlot,
        /// applying it twice returns the original slot.
        /// </summary>
        public static Slots OtherWeaponSlot(this Slots slot)
        {
            if (slot == Slots.MainHand)
                return Slots.OffHand;
            if (slot == Slots.OffHand)
                return Slots.MainHand;
            return slot;
        }

        /// <summary>
        /// Converts trinket2 to trinket1 and finger2 to finger1
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static Slots NormalizedSlot(this Slots slot)
        {
            // Turns the second slot of each pair into the first, the same side that ToRealSlot
            // produces, so both rings or both trinkets compare equal after this call. All other
            // slots pass through.
            switch (slot)
            {
                case Slots.Finger2:
                    return Slots.Finger1;
                case Slots.Trinket2:
                    return Slots.Trinket1;
            }
            return slot;
        }

        /// <summary>
        /// Only weapon, off-hand and shield game slots have an item subclass. Armor slots such as
        /// Head have no entry and convert to default(ItemSubclasses), and Ranged and Crossbow both
        /// give Ranged.
        /// </summary>
        static readonly Dictionary<GameInventorySlots, ItemSubclasses> _gameToRealSubclasses = new Dictionary<GameInventorySlots, ItemSubclasses>()
        {
            { GameInventorySlots.MainHand, ItemSubclasses.MainHand },
            { GameInventorySlots.OffHandArmor, ItemSubclasses.OffHand },
            { GameInventorySlots.OffHandWeapon, ItemSubclasses.OffHand },
            { GameInventorySlots.OneHand, ItemSubclasses.OneHand },
            { GameInventorySlots.Ranged, ItemSubclasses.Ranged },
            { GameInventorySlots.Shield, ItemSubclasses.Shield },
            { GameInventorySlots.TwoHand, ItemSubclasses.TwoHand },
            { GameInventorySlots.Crossbow, ItemSubclasses.Ranged },
        };

        /// <summary>
        /// A miss returns the zero value of ItemSubclasses through TryGetValue's out parameter
        /// instead of throwing.
        /// </summary>
        public static ItemSubclasses ToRealSubclass(this GameInventorySlots invSlot)
        {
            ItemSubclasses cls;
            _gameToRealSubclasses.TryGetValue(invSlot, out cls);
            return cls;
        }

        /// <summary>
        /// Converts a game bind type to a real bind type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static ItemBindTypes ToReal(this GameBindTypes type)
        {
            // Each game bind type maps to the same-named ItemBindTypes value; any value without a
            // case returns ItemBindTypes.None.
            switch (type)
            {
                case GameBindTypes.BindOnPickup:
                    return ItemBindTypes.BindOnPickup;
                case GameBindTypes.BindOnEquip:
                    return ItemBindTypes.BindOnEquip;
                case GameBindTypes.BindOnUse:
                    return ItemBindTypes.BindOnUse;
                case GameBindTypes.BindOnAccount:
                    return ItemBindTypes.BindOnAccount;
            }
            return ItemBindTypes.None;
        }

        /// <summary>
        /// Pandaren maps to Factions.None because Races has a single Pandaren for both sides;
        /// ToRealRace takes the side from GameRaces.PandarenAlliance or PandarenHorde instead.
        /// Faction reads this table with the indexer, so a race without an entry throws
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Races, Factions> _raceToFaction = new Dictionary<Races, Factions>
        {
             { Races.BloodElf, Factions.Horde },
             { Races.Draenei, Factions.Alliance },
             { Races.Dwarf, Factions.Alliance },
             { Races.Gnome, Factions.Alliance },
             { Races.Goblin, Factions.Horde },
             { Races.Human, Factions.Alliance },
             { Races.NightElf, Factions.Alliance },
             { Races.None, Factions.None },
             { Races.Orc, Factions.Horde },
             { Races.Pandaren, Factions.None },
             { Races.Tauren, Factions.Horde },
             { Races.Troll, Factions.Horde },
             { Races.Undead, Factions.Horde },
             { Races.Worgen, Factions.Alliance },
             { Races.Nightborne, Factions.Horde },
             { Races.HighmountainTauren, Factions.Horde },
             { Races.VoidElf, Factions.Alliance },
             { Races.LightforgedDraenei, Factions.Alliance },
             { Races.DarkIronDwarf, Factions.Alliance },
             { Races.MagharOrc, Factions.Horde },
             { Races.ZandalariTroll, Factions.Horde },
             { Races.KulTiranHuman, Factions.Alliance },
        };

        /// <summary>
        /// Converts a race to its faction
        /// </summary>
        /// <param name="race"></param>
        /// <returns></returns>
        public static Factions Faction(this Races race)
        {
            return _raceToFaction[race];
        }

        /// <summary>
        /// Maps Battle.net raw stat codes to WowStats, and ITEM_MOD_EXTRA_ARMOR and
        /// ITEM_MOD_BONUS_ARMOR both become BonusArmor. A raw type without an entry converts to
        /// default(WowStats) in ToReal.
        /// </summary>
        static readonly Dictionary<RawStatTypes, WowStats> _rawToRealStat = new Dictionary<RawStatTypes, WowStats>()
        {
            { RawStatTypes.ITEM_MOD_AGILITY, WowStats.Agility},
            { RawStatTypes.ITEM_MOD_ATTACK_POWER, WowStats.AttackPower},
            { RawStatTypes.ITEM_MOD_EXTRA_ARMOR, WowStats.BonusArmor},
            { RawStatTypes.ITEM_MOD_BONUS_ARMOR, WowStats.BonusArmor},
            { RawStatTypes.ITEM_MOD_CRIT_RATING, WowStats.CriticalStrike},
            { RawStatTypes.ITEM_MOD_HASTE_RATING, WowStats.Haste},
            { RawStatTypes.ITEM_MOD_INTELLECT, WowStats.Intellect},
            { RawStatTypes.ITEM_MOD_MASTERY_RATING, WowStats.Mastery},
            { RawStatTypes.ITEM_MOD_PVP_POWER, WowStats.PvpPower},
            { RawStatTypes.ITEM_MOD_RESILIENCE_RATING, WowStats.PvpResilience},
            { RawStatTypes.ITEM_MOD_SPELL_POWER, WowStats.SpellPower},
            { RawStatTypes.ITEM_MOD_SPIRIT, WowStats.Spirit},
            { RawStatTypes.ITEM_MOD_STAMINA, WowStats.Stamina},
            { RawStatTypes.ITEM_MOD_STRENGTH, WowStats.Strength},
            { RawStatTypes.ITEM_MOD_VERSATILITY, WowStats.Versatility},
            { RawStatTypes.ITEM_MOD_LEECH, WowStats.Leech},
            { RawStatTypes.ITEM_MOD_INDESTRUCTIBLE, WowStats.Indestructible},
            { RawStatTypes.ITEM_MOD_AVOIDANCE, WowStats.Avoidance},
            { RawStatTypes.ITEM_MOD_SPEED, WowStats.MovementSpeed},
            { RawStatTypes.ITEM_MOD_DODGE_RATING, WowStats.Dodge},
            { RawStatTypes.ITEM_MOD_PARRY_RATING, WowStats.Parry},
        };

        /// <summary>
        /// Converts the raw stat type in Battle.net API to the a WowStat
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static WowStats ToReal(this RawStatTypes stat)
        {
            WowStats realStat;
            // Missing raw types give the zero value of WowStats rather than an exception, so
            // callers see any unmapped stat as that default.
            _rawToRealStat.TryGetValue(stat, out realStat);
            return realStat;
        }

        /// <summary>
        /// Converts a color from the gem object in Battle.net to the GemColor enumeration
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static GemColors ToReal(this GameGemColors color)
        {
            // Converts by name, case-insensitively, so each GameGemColors name must also exist in
            // GemColors or Enum.Parse throws ArgumentException.
            return (GemColors)Enum.Parse(typeof(GemColors), color.ToString(), true);
        }

        /// <summary>
        /// True for secondary professions
        /// </summary>
        /// <param name="prof"></param>
        /// <returns></returns>
        public static bool IsSecondary(this ProfessionTypes prof)
        {
            // Relies on the numeric order of ProfessionTypes: every value from Archaeology to
            // Jewelcrafting inclusive counts as secondary, so reordering or inserting members in
            // that enum changes the answer.
            if (prof >= ProfessionTypes.Archaeology && prof <= ProfessionTypes.Jewelcrafting)
                return true;
            return false;
        }

        /// <summary>
        /// Sub-specs that never use an off hand; CanUseOffHand returns false only for these. All
        /// three Hunter sub-specs are listed here, though only HunterSurvival is also in the
        /// two-hander set below.
        /// </summary>
        static readonly HashSet<SubSpecs> _noOh = new HashSet<SubSpecs>
        {
            SubSpecs.DeathKnightBlood,
            SubSpecs.DeathKnightUnholy,
            SubSpecs.DruidFeral,
            SubSpecs.DruidGuardian,
            SubSpecs.HunterBeastMastery,
            SubSpecs.HunterMarksmanship,
            SubSpecs.HunterSurvival,
            SubSpecs.MonkBrewmaster,
            SubSpecs.PaladinRetribution,
            SubSpecs.WarriorArms,
        };

        /// <summary>
        /// Dual-wielding sub-specs, read by IsDualWielder. This set shares no member with _noOh, so
        /// every dual wielder also passes CanUseOffHand.
        /// </summary>
        static readonly HashSet<SubSpecs> _dw = new HashSet<SubSpecs>
        {
            SubSpecs.DeathKnightFrost,
            SubSpecs.DemonHunterHavoc,
            SubSpecs.DemonHunterVengeance,
            SubSpecs.MonkWindwalker,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanEnhancement,
            SubSpecs.WarriorFury,
        };

        /// <summary>
        /// Two-hander sub-specs, read by IsTwoHander; the set equals _noOh without
        /// HunterBeastMastery and HunterMarksmanship.
        /// </summary>
        static readonly HashSet<SubSpecs> _2h = new HashSet<SubSpecs>
        {
            SubSpecs.DeathKnightBlood,
            SubSpecs.DeathKnightUnholy,
            SubSpecs.DruidFeral,
            SubSpecs.DruidGuardian,
            SubSpecs.HunterSurvival,
            SubSpecs.MonkBrewmaster,
            SubSpecs.PaladinRetribution,
            SubSpecs.WarriorArms,
        };

        /// <summary>
        /// True if the spec supports an off hand
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool CanUseOffHand(this SubSpecs subspec)
        {
            // Defined by exclusion, so any sub-spec not listed in _noOh, healers and casters
            // included, counts as able to use an off hand.
            return !_noOh.Contains(subspec);
        }

        /// <summary>
        /// Returns true if a spec can use a shield
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool CanUseShield(this SubSpecs subspec)
        {
            // Only these five sub-specs return true; every other sub-spec, including other specs
            // of the same classes, returns false.
            switch (subspec)
            {
                case SubSpecs.PaladinHoly:
                case SubSpecs.PaladinProtection:
                case SubSpecs.ShamanElemental:
                case SubSpecs.ShamanRestoration:
                case SubSpecs.WarriorProtection:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if a spec can dual wield
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsDualWielder(this SubSpecs subspec)
        {
            return _dw.Contains(subspec);
        }

        /// <summary>
        /// True if a spec uses a two-hander
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static bool IsTwoHander(this SubSpecs subspec)
        {
            return _2h.Contains(subspec);
        }

        /// <summary>
        /// Text for display to user
        /// </summary>
        /// <param name="cls"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Classes cls)
        {
            // Splits the class name at capitals, e.g. DeathKnight becomes "Death Knight".
            return cls.ToString().CamelCaseToText();
        }

        /// <summary>
        /// Text for display to user
        /// </summary>
        /// <param name="subspec"></param>
        /// <returns></returns>
        public static string ToDisplayText(this SubSpecs subspec)
        {
            // Strips the class name and then splits the rest at capitals, e.g. HunterBeastMastery
            // gives "Beast Mastery" and DeathKnightFrost gives "Frost". Replace removes every
            // occurrence of the class name, not only the prefix. A "2h" suffix stays attached, as
            // in "Retribution2h", while "Dw" starts with a capital and becomes its own word.
            return subspec.ToString().Replace(subspec.ToClass().ToString(), "").CamelCaseToText();
        }

        /// <summary>
        /// Text for display to user
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Specs spec)
        {
            // Strips the class name in the same way as the SubSpecs overload, e.g. DruidFeral
            // gives "Feral".
            return spec.ToString().Replace(spec.ToClass().ToString(), "").CamelCaseToText();
        }

        /// <summary>
        /// Converts a region to its equivalent for Battle.net requests
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public static string ToBnet(this WowRegions region)
        {
            // The lower-cased enum name is used directly as the Battle.net region string, so
            // WowRegions member names must match what Battle.net expects. ToLower uses the current
            // culture.
            return region.ToString().ToLower();
        }

        /// <summary>
        /// Returns the set of gems that match
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static IEnumerable<GemColors> ToMatching(this GemColors color)
        {
            // Lazily yields the colors a gem of this color counts as. Green yields Yellow, Blue,
            // Prismatic; Orange yields Red, Yellow, Prismatic; Purple yields Red, Blue, Prismatic.
            // Any other color yields itself and then Prismatic, e.g. Red gives Red, Prismatic.
            switch (color)
            {
                case GemColors.Green:
                    yield return GemColors.Yellow;
                    yield return GemColors.Blue;
                    break;

                case GemColors.Orange:
                    yield return GemColors.Red;
                    yield return GemColors.Yellow;
                    break;

                case GemColors.Purple:
                    yield return GemColors.Red;
                    yield return GemColors.Blue;
                    break;

                case GemColors.Prismatic:
                    yield return GemColors.Prismatic;
                    // yield break stops before the shared Prismatic at the end, so Prismatic is
                    // yielded once; Meta and Cogwheel likewise yield only themselves.
                    yield break;

                case GemColors.Meta:
                case GemColors.Cogwheel:
                    yield return color;
                    yield break;

                default:
                    yield return color;
                    break;
            }
            // The colored cases and the default case leave the switch with break and reach this
            // line, which is how they also match Prismatic.
            yield return GemColors.Prismatic;
        }

        /// <summary>
        /// Formatted text for display to user
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Slots slot)
        {
            // CamelCaseToText does not split digits, so a trailing digit is separated here:
            // Finger1 gives "Finger 1", and MainHand gives "Main Hand" with no digit step. Only
            // the last character is checked, so a multi-digit suffix would be split before its
            // last digit only.
            var str = slot.ToString().CamelCaseToText();
            if (Char.IsDigit(str[str.Length - 1]))
                str = str.Substring(0, str.Length - 1) + " " + str[str.Length - 1];
            return str;
        }

        /// <summary>
        /// Fixed short labels for the chat list. ToShortText reads this table with the indexer, so
        /// a Slots value without an entry throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Slots, string> _slotShortText = new Dictionary<Slots, string>
        {
            { Slots.Back, "Back" },
            { Slots.Chest, "Chest" },
            { Slots.Feet, "Feet" },
            { Slots.Finger1, "Ring 1" },
            { Slots.Finger2, "Ring 2" },
            { Slots.Hands, "Hands" },
            { Slots.Head, "Head" },
            { Slots.Legs, "Legs" },
            { Slots.MainHand, "Main" },
            { Slots.Neck, "Neck" },
            { Slots.None, "None" },
            { Slots.OffHand, "Off" },
            { Slots.Shoulder, "Shldr" },
            { Slots.Trinket1, "Trnkt 1" },
            { Slots.Trinket2, "Trnkt 2" },
            { Slots.Waist, "Waist" },
            { Slots.Wrist, "Wrist" },
        };

        /// <summary>
        /// Slot-to-text for a visual list in chat window
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static string ToShortText(this Slots slot)
        {
            return _slotShortText[slot];
        }

        /// <summary>
        /// Converts a gem color to a socket color
        /// </summary>
        /// <param name="gemColor"></param>
        /// <returns></returns>
        public static SocketColors ToSocketColor(this GemColors gemColor)
        {
            // Prismatic, Meta, Cogwheel and Primordial gems all map to a prismatic socket. Any
            // other color converts by name, so it needs a same-named SocketColors member or
            // Enum.Parse throws ArgumentException.
            if (gemColor == GemColors.Prismatic || gemColor == GemColors.Meta || gemColor == GemColors.Cogwheel || gemColor == GemColors.Primordial)
                return SocketColors.Prismatic;
            return (SocketColors)Enum.Parse(typeof(SocketColors), gemColor.ToString(), true);
        }

        /// <summary>
        /// True if the keyword should be treated as a "consumable" (i.e., don't check gear)
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsConsumable(this RaidBuffTypes type)
        {
            // Only these two raid buff types count as consumables; every other type returns false.
            return type == RaidBuffTypes.BonusStatOrDps || type == RaidBuffTypes.Healer;
        }

        /// <summary>
        /// Converts enum ID to a proper name
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Difficulties id)
        {
            // Several difficulties share a label: Normal5, Classic40 and NormalScenario all give
            // "Normal", and Heroic5 and HeroicScenario give "Heroic", so the text cannot be mapped
            // back. Values without a case, such as Normal, Heroic and Mythic, return their enum
            // name.
            switch (id)
            {
                case Difficulties.Normal5:
                    return "Normal";

                case Difficulties.Heroic5:
                    return "Heroic";

                case Difficulties.Mythic5:
                    return "Mythic";

                case Difficulties.OldNormal10:
                    return "Normal 10";

                case Difficulties.OldNormal25:
                    return "Normal 25";

                case Difficulties.OldHeroic10:
                    return "Heroic 10";

                case Difficulties.OldHeroic25:
                    return "Heroic 25";
                case Difficulties.Lfr:
                    return "LFR";

                case Difficulties.Challenge5:
                    return "Challenge Mode";

                case Difficulties.Classic40:
                    return "Normal";

                case Difficulties.HeroicScenario:
                    return "Heroic";

                case Difficulties.NormalScenario:
                    return "Normal";
            }
            return id.ToString();
        }

        /// <summary>
        /// Returns short text, e.g. "25H" for Difficulties.OldHeroic25
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string ToShortText(this Difficulties id)
        {
            // The old 10- and 25-player difficulties put the size first, as in "25H". The
            // five-player and raid forms share one letter each, and unlisted values such as
            // Challenge5 return their enum name.
            switch (id)
            {
                case Difficulties.OldNormal10:
                    return "10N";

                case Difficulties.OldNormal25:
                    return "25N";

                case Difficulties.OldHeroic10:
                    return "10H";

                case Difficulties.OldHeroic25:
                    return "25H";    
     
                case Difficulties.Lfr:
                    return "L";

                case Difficulties.Normal5:
                case Difficulties.Normal:
                    return "N";

                case Difficulties.Heroic5:
                case Difficulties.Heroic:
                    return "H";

                case Difficulties.Mythic:
                case Difficulties.Mythic5:
                    return "M";
            }
            return id.ToString();

        }

        /// <summary>
        /// Converts a LogRankingTypes to display text
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ToDisplayText(this LogRankingTypes val)
        {
            // Each ranking type gets an abbreviated or descriptive label; any other value returns
            // its enum name.
            switch (val)
            {
                case LogRankingTypes.Dps:
                    return "DPS";

                case LogRankingTypes.Hps:
                    return "HPS";

                case LogRankingTypes.Hit:
                    return "Biggest Hit";

                case LogRankingTypes.Speed:
                    return "Fastest Kill";

                case LogRankingTypes.Herps:
                    return "Heal Req/sec";

                case LogRankingTypes.Tank:
                    return "TMI";
            }
            return val.ToString();
        }

        /// <summary>
        /// Lowest level and highest level for filtering or selecting item levels
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static Tuple<int, int> ToLevelRange(this LogFilterItemLevels val)
        {
            // The defaults of 0 and int.MaxValue mean an unlisted value matches every level. Each
            // listed range is inclusive and starts one above the previous high, so the ranges from
            // None to T18MythicWf cover all levels without gaps or overlap. None ends at 624,
            // Dungeon is 625 to 639, and T18MythicWf is open-ended from 738.
            int low = 0;
            int high = int.MaxValue;
            switch (val)
            {
                case LogFilterItemLevels.None:
                    high = 624;
                    break;

              case LogFilterItemLevels.Dungeon:
                    low = 625;
                    high = 639;
                    break;

                case LogFilterItemLevels.T17LfrLow:
                    low = 640;
                    high = 647;
                    break;

                case LogFilterItemLevels.T17Lfr:
                    low = 648;
                    high = 654;
                    break;

                case LogFilterItemLevels.T17NormalLow:
                    low = 655;
                    high = 662;
                    break;

                case LogFilterItemLevels.T17Normal:
                    low = 663;
                    high = 669;
                    break;

                case LogFilterItemLevels.T17HeroicLow:
                    low = 670;
                    high = 677;
                    break;

                case LogFilterItemLevels.T17Heroic:
                    low = 678;
                    high = 684;
                    break;

                case LogFilterItemLevels.T17MythicLow:
                    low = 685;
                    high = 692;
                    break;

                case LogFilterItemLevels.T17Mythic:
                    low = 693;
                    high = 699;
                    break;

                case LogFilterItemLevels.T17MythicHigh:
                    low = 700;
                    high = 707;
                    break;

              case LogFilterItemLevels.T18Heroic:
                    low = 708;
                    high = 714;
                    break;

                case LogFilterItemLevels.T18MythicLow:
                    low = 715;
                    high = 722;
                    break;

                case LogFilterItemLevels.T18Mythic:
                    low = 723;
                    high = 729;
                    break;

                case LogFilterItemLevels.T18MythicHigh:
                    low = 730;
                    high = 737;
                    break;

                // Only low is set, so high stays int.MaxValue and this range has no upper bound.
                case LogFilterItemLevels.T18MythicWf:
                    low = 738;
                    break;
            }

            return Tuple.Create(low, high);
        }

        /// <summary>
        /// Groups of levels for searching and filtering
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ToDisplayText(this LogFilterItemLevels val)
        {
            // Each label is paired with the numeric range from ToLevelRange; values without a
            // case, None included, use their enum name.
            string text;
            switch (val)
            {
                case LogFilterItemLevels.Dungeon:
                    text = "Entry Level";
                    break;

                case LogFilterItemLevels.T17LfrLow:
                    text = "HM LFR";
                    break;

                case LogFilterItemLevels.T17Lfr:
                    text = "BF LFR";
                    break;

                case LogFilterItemLevels.T17NormalLow:
                    text = "HM Normal";
                    break;

                case LogFilterItemLevels.T17Normal:
                    text = "BF Normal";
                    break;

                case LogFilterItemLevels.T17HeroicLow:
                    text = "HM Heroic";
                    break;

                case LogFilterItemLevels.T17Heroic:
                    text = "BF Heroic";
                    break;

                case LogFilterItemLevels.T17MythicLow:
                    text = "HC Normal";
                    break;

                case LogFilterItemLevels.T17Mythic:
                    text = "BF Mythic";
                    break;

                case LogFilterItemLevels.T17MythicHigh:
                    text = "HC Heroic";
                    break;

                case LogFilterItemLevels.T18Heroic:
                    text = "HC Heroic WF";
                    break;

                case LogFilterItemLevels.T18MythicLow:
                    text = "HC Mythic";
                    break;

                case LogFilterItemLevels.T18Mythic:
                    text = "HC Full Mythic";
                    break;

                case LogFilterItemLevels.T18MythicHigh:
                    text = "HC Mythic WF";
                    break;

                case LogFilterItemLevels.T18MythicWf:
                    text = "Max";
                    break;
                default:
                    text = val.ToString();
                    break;
            }

            // The bounds choose the format: a low of 0 means "and lower", a high of int.MaxValue
            // means "and up", and otherwise both ends are shown. For example, Dungeon gives "Entry
            // Level (625-639)", None gives "None (624 and lower)" and T18MythicWf gives "Max (738
            // and up)". The low check runs first.
            var level = ToLevelRange(val);
            if (level.Item1 == 0)
                return text + " (" + level.Item2 + " and lower)";
            if (level.Item2 == int.MaxValue)
                return text + " (" + level.Item1 + " and up)";

            return text + " (" + level.Item1 + "-" + level.Item2 + ")";
        }

        /// <summary>
        /// Converts set bonus filter to display text
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ToDisplayText(this LogFilterSetBonuses val)
        {
            // Each set-bonus combination gets a fixed label, e.g. T17L_4andT18_2 gives "T17 LFR 4
            // and T18 2-Piece"; any value without a case returns its enum name.
            switch (val)
            {
                case LogFilterSetBonuses.T17_2:
                    return "T17 2-Piece";

                case LogFilterSetBonuses.T17_4:
                    return "T17 4-Piece";

                case LogFilterSetBonuses.T17L_2:
                    return "T17 LFR 2-Piece";

                case LogFilterSetBonuses.T17L_2andT17_2:
                    return "T17 LFR and T17 2-Piece";

                case LogFilterSetBonuses.T17L_4:
                    return "T17 LFR 4-Piece";

                case LogFilterSetBonuses.T17L_4andT17_2:
                    return "T17 LFR 4 and T17 2-Piece";

                case LogFilterSetBonuses.T17L_2andT17_4:
                    return "T17 LFR 2 and T17 4-Piece";

                case LogFilterSetBonuses.T18_2:
                    return "T18 2-Piece";

                case LogFilterSetBonuses.T17_2andT18_2:
                    return "T17 and T18 2-Piece";

                case LogFilterSetBonuses.T18_4:
                    return "T18 4-Piece";

                case LogFilterSetBonuses.T17L_2andT18_2:
                    return "T17 LFR and T18 2-Piece";

                case LogFilterSetBonuses.T17L_4andT18_2:
                    return "T17 LFR 4 and T18 2-Piece";

                case LogFilterSetBonuses.T17L_2andT18_4:
                    return "T17 LFR 2 and T18 4-Piece";
            }
            return val.ToString();
        }

        /// <summary>
        /// T17 or T18 trinket filtering to display
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ToDisplayText(this LogFilterTrinkets val)
        {
            // Each trinket combination gets a fixed label; any value without a case returns its
            // enum name.
            switch (val)
            {
                case LogFilterTrinkets.T17:
                    return "1 T17 Trinket";

                case LogFilterTrinkets.T17x2:
                    return "2 T17 Trinkets";

                case LogFilterTrinkets.T18:
                    return "1 T18 Trinket";

                case LogFilterTrinkets.T17_T18:
                    return "1 T17 and T18 Trinket";

                case LogFilterTrinkets.T18x2:
                    return "2 T18 Trinkets";
            }
            return val.ToString();
        }

        /// <summary>
        /// Converts a race to display text
        /// </summary>
        /// <param name="race"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Races race)
        {
            // Only multi-word races need a case, because single-word names such as Human or Orc
            // already read correctly as the enum name. CamelCaseToText would give the same text
            // for most of these, but "Maghar Orc" rather than "Mag'har Orc".
            switch (race)
            {
                case Races.BloodElf:
                    return "Blood Elf";
                case Races.NightElf:
                    return "Night Elf";
                case Races.HighmountainTauren:
                    return "Highmountain Tauren";
                case Races.LightforgedDraenei:
                    return "Lightforged Draenei";
                case Races.VoidElf:
                    return "Void Elf";
                case Races.DarkIronDwarf:
                    return "Dark Iron Dwarf";
                case Races.MagharOrc:
                    return "Mag'har Orc";
                case Races.ZandalariTroll:
                    return "Zandalari Troll";
                case Races.KulTiranHuman:
                    return "Kul Tiran Human";
            }
            return race.ToString();
        }

        /// <summary>
        /// Converts a Runeforge to its display name, e.g. FallenCrusaderRazorice -> 
        /// 
        /// "FC Main, Razor Off" or
        /// "Razor Main, FC Off" or 
        /// "Fallen Crusader x2" or
        /// "Razorice x2"
        /// </summary>
        /// <param name="rune"></param>
        /// <returns></returns>
        public static string ToDisplayText(this Runeforges rune)
        {
            // Four combined runeforges get custom labels. Any other runeforge is split at
            // capitals, so a member named FallenCrusaderRazorice would read "Fallen Crusader
            // Razorice".
            switch (rune)
            {
                case Runeforges.FallenCrusader2:
                    return "Fallen Crusader x2";
                case Runeforges.Razorice2:
                    return "Razorice x2";
                case Runeforges.RazorFallen:
                    return "Razor Main, FC Off";
                case Runeforges.FallenRazor:
                    return "FC Main, Razor Off";
            }
            return rune.ToString().CamelCaseToText();
        }
       
        /// <summary>
        /// Numbered for sorting
        /// </summary>
        /// <param name="diff"></param>
        /// <returns></returns>
        public static int ToOrder(this Difficulties diff)
        {
            // Lfr, Normal, Heroic and Mythic sort as 1 to 4. Every other difficulty, including the
            // five-player and old sized ones, gets 0 and sorts ahead of them.
            switch (diff)
            {
                case Difficulties.Lfr:
                    return 1;
                case Difficulties.Normal:
                    return 2;
                case Difficulties.Heroic:
                    return 3;
                case Difficulties.Mythic:
                    return 4;
            }
            return 0;
        }

        /// <summary>
        /// Converts a target level to a level difference
        /// </summary>
        /// <param name="lvl"></param>
        /// <returns></returns>
        public static int ToLevelDifference(this TargetLevels lvl)
        {
            // Counts down from 3 by the enum's underlying value: a value of 0 gives 3, a value of
            // 3 gives 0, and values above 3 give a negative difference.
            return 3 - (int)lvl;
        }

        /// <summary>
        /// Converts a game class to a real class
        /// </summary>
        /// <param name="cls"></param>
        /// <returns></returns>
        public static Classes ToRealClass(this GameClasses cls)
        {
            // Converts by enum name through TrEnum.Parse, so each GameClasses member needs a
            // Classes member with the same name.
            return TrEnum.Parse<Classes>(cls.ToString());
        }

        /// <summary>
        /// Converts an armory race to a real race
        /// </summary>
        /// <param name="armoryRace"></param>
        /// <param name="faction">Faction for pandas only</param>
        /// <returns></returns>
        public static Races ToRealRace(this GameRaces armoryRace, out Factions faction)
        {
            // Pandaren arrive as two game races, one per side, while Races has a single Pandaren.
            // The faction therefore comes from the game race and not from _raceToFaction, which
            // lists Pandaren with Factions.None.
            if (armoryRace == GameRaces.PandarenAlliance)
            {
                faction = Factions.Alliance;
                return Races.Pandaren;
            }
            if (armoryRace == GameRaces.PandarenHorde)
            {
                faction = Factions.Horde;
                return Races.Pandaren;
            }
            // Other races convert by name through TrEnum.Parse and take their faction from
            // _raceToFaction; Faction throws KeyNotFoundException if the parsed race has no entry.
            var race = TrEnum.Parse<Races>(armoryRace.ToString());
            faction = race.Faction();
            return race;
        }

        /// <summary>
        /// True if the gem is either an Artifact, or a Relic (giving artifact power)
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static bool IsRelic(this GemColors color)
        {
            // Relies on declaration order in GemColors: every value numerically greater than
            // Cogwheel counts as a relic, so any member placed after Cogwheel becomes one.
            return color > GemColors.Cogwheel;
        }

        /// <summary>
        /// Only Replenishment potions are tied to a role, Healer; every other potion type gives
        /// ClassRoles.None.
        /// </summary>
        public static ClassRoles ToRole(this PotionTypes type)
        {
            if (type == PotionTypes.Replenishment)
                return ClassRoles.Healer;
            return ClassRoles.None;
        }

        /// <summary>
        /// Builds a string from segments, each starting with the next character of ck and then
        /// filled from y. Segment lengths go 1, 2, 3, 4, 3, 2, 1, 2, 3, 4 and so on, so the number
        /// of y characters per segment runs 0, 1, 2, 3, 2, 1, 0, 1 and so on. Characters of ck are
        /// reused from the start once ck runs out. The tuple returns the built string together with
        /// ck unchanged.
        /// </summary>
        public static Tuple<string, string> H(string y, string ck)
        {
            var output = new List<char>();
            // segmentStart and segmentEnd bound the current segment within output, with the end
            // exclusive. direction is +1 while segments grow and -1 while they shrink, keyIndex
            // points at the next ck character, and inputIndex at the next y character.
            int segmentStart = 0;
            int segmentEnd = 0;
            int direction = 1;
            int keyIndex = 0;
            int inputIndex = 0;
            Action insertKeyChar = () =>
            {
                // A new segment starts only when the current one is full, so calling this on every
                // pass of the outer loop adds nothing in mid-segment.
                if (output.Count == segmentEnd)
                {
                    // The new length is the previous length plus direction; on the first call
                    // start and end are both 0, which gives length 1. A growing length that
                    // reaches 4 flips direction to -1 for the next segment, and a shrinking length
                    // that reaches 1 flips it back to +1, so lengths bounce between 1 and 4.
                    var segmentLength = segmentEnd - segmentStart + direction;
                    if (direction == 1 && segmentLength == 4)
                        direction = -1;
                    else if (direction == -1 && segmentLength == 1)
                        direction = 1;
                    // The segment bounds are set before the key character is added, so that
                    // character is the segment's first element and the remaining length minus one
                    // positions are left for y.
                    segmentEnd = output.Count + segmentLength;
                    segmentStart = output.Count;
                    // ck must be non-empty whenever y is, or this index throws
                    // IndexOutOfRangeException; after the last ck character keyIndex wraps back to
                    // 0.
                    output.Add(ck[keyIndex++]);
                    if (keyIndex >= ck.Length)
                        keyIndex = 0;
                }
            };
            // Worked example: y = "abcdef" and ck = "XY" give the segments X, Ya, Xbc and Ydef, so
            // the result is "XYaXbcYdef". Because the first segment holds only a key character, a
            // non-empty result always starts with two key characters. An empty y gives an empty
            // string. The loop stops once y is used up, so the last segment may be shorter than
            // planned and no key character follows it.
            while (inputIndex < y.Length)
            {
                insertKeyChar();
                // Fills the rest of the current segment from y and stops early if y runs out.
                while (output.Count < segmentEnd && inputIndex < y.Length)
                    output.Add(y[inputIndex++]);
            }
            return Tuple.Create(new string(output.ToArray()), ck);
        }
    }
}
