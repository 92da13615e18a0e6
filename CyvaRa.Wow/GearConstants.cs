/*
 * Static lookup tables and helpers that describe which gear each class and subspec can use. They
 * cover slots, armor types, weapon types and item subclasses, along with quality, slot and
 * damage-range multipliers, set tier codes and gem-socket matching. The main query is
 * GetItemRelevantSlots. It filters an item by class restriction, artifact ownership, armor type,
 * Azerite class, primary stat and weapon type, then lazily yields the slots the subspec could fill
 * with it; CanUseInSlot builds on it, while GetPhysicallyPossibleWeaponSlots and CanWinItem apply
 * looser class-only rules. Placeholder items come from encoded ids, and each creator has a
 * matching parser so the id alone rebuilds the item. All tables are static readonly and no method
 * here writes to them, so every caller shares the same instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Because IsMatch is declared as an extension method on Item and GemColors, this class has to
    /// stay static, non-generic and top-level for those extensions to compile; nested classes
    /// SpellIds and ItemIds hold id constants only.
    /// </summary>
    public static class GearConstants
    {
        public const double DEFAULT_GEM_AMOUNT = 40;
        public const double DEFAULT_ENCHANT_AMOUNT = 37;
        public const double SetGiftOfTheLoaAmount = 150;

        /// <summary>
        /// Used as the ScaleAmount of mode 0 fake proc trinkets in CreateFakeProcTrinket; modes 1
        /// and 2 use the literal 2000 instead.
        /// </summary>
        public const double FAKE_STATIC_PROC_AMOUNT = 1000;

        /// <summary>
        /// Prefix of every blank-item id. With its leading minus sign it is six characters long, so
        /// the two-digit slot and subspec fields that CreateBlankItem appends sit at string indices
        /// 6–7 and 8–9. GetBlankItem and IsBlankItem rely on those fixed offsets and on a total
        /// length of 10, so changing this prefix's length breaks both parsers.
        /// </summary>
        private const string BLANK_BASE = "-12345";

        public const int AZERITE_EMPOWERED_SPELL_ID = 263978;

        /// <summary>
        /// Multiplies a coefficient by WowConstants.SpellScaling(-1, playerLevel) and rounds with
        /// Math.Round's default midpoint-to-even rule, so the result is a whole number; the helper
        /// on the next line follows the same pattern with its own coefficient.
        /// </summary>
        public static double SetSeaSistersIntellect(int playerLevel) => Math.Round(0.26479101181030273 * WowConstants.SpellScaling(-1, playerLevel));
        public static double SetBrainTrustBlockAmount(int playerLevel) => Math.Round(0.5266881585121155 * WowConstants.SpellScaling(-1, playerLevel));

        #region Sets

        /// <summary>
        /// The ten tier codes run from -200 to -209 and are negative, unlike the positive set ids
        /// in SetIdToTier; every array returned by InterestingSetIdsBySpec and every member of
        /// StaticStatSetTiers is drawn from these values.
        /// </summary>
        public static readonly int[] OptimizerSetTiers = new int[]
        {
            -200, -201, -202, -203, -204, -205, -206, -207, -208, -209
        };
        /// <summary>
        /// Maps each set id to one tier code. Every tier in OptimizerSetTiers appears exactly once
        /// as a value, so the reverse search in GetSetIdFromTier finds a single answer. Key order
        /// is not numeric: for example, 1333 maps to -204 and 1334 to -205.
        /// </summary>
        public static readonly Dictionary<int, int> SetIdToTier = new Dictionary<int, int>()
        {
            { 1338, -200 },
            { 1337, -201 },
            { 1336, -202 },
            { 1335, -203 },
            { 1333, -204 },
            { 1334, -205 },
            { 1439, -206 },
            { 1440, -207 },
            { 1442, -208 },
            { 1443, -209 }
        };
        /// <summary>
        /// Reverse lookup by a linear scan over the ten pairs. For example, -204 returns 1333. Any
        /// tier not present as a value, such as -210 or a positive set id, returns 0, so callers
        /// must treat 0 as "no set".
        /// </summary>
        public static int GetSetIdFromTier(int tier)
        {
            foreach(var kvp in SetIdToTier)
            {
                if (kvp.Value == tier)
                    return kvp.Key;
            }
            return 0;
        }
        /// <summary>
        /// Membership is tested by tier code, not by set id, so a set id has to go through
        /// SetIdToTier before it can be checked here.
        /// </summary>
        public static readonly HashSet<int> StaticStatSetTiers = new HashSet<int>()
        {
            -204, -205, -207, -208
        };

        /// <summary>
        /// These shared tier-code arrays are returned by reference from InterestingSetIdsBySpec, so
        /// a caller that writes into a returned array changes it for every later call. Every array
        /// contains -208, and only the caster variants and cloth contain -206.
        /// </summary>
        private static readonly int[] _shieldTankSets = new int[] { -200, -201, -207, -208 };
        private static readonly int[] _strengthTankSets = new int[] { -200, -201, -208 };
        private static readonly int[] _strengthSets = new int[] { -200, -208 };
        private static readonly int[] _mailSets = new int[] { -202, -208 };
        private static readonly int[] _mailCasterSets = new int[] { -202, -206, -208 };
        private static readonly int[] _leatherSets = new int[] { -203, -208 };
        private static readonly int[] _leatherCasterSets = new int[] { -203, -206, -208 };
        private static readonly int[] _clothSets = new int[] { -204, -205, -206, -208 };

        /// <summary>
        /// The result holds tier codes from OptimizerSetTiers, not set ids; use GetSetIdFromTier to
        /// turn them into set ids. Explicitly named subspecs are handled first, and every other
        /// subspec is resolved by its class's armor type.
        /// </summary>
        public static int[] InterestingSetIdsBySpec(SubSpecs subspec)
        {
            switch (subspec)
            {
                case SubSpecs.PaladinProtection:
                case SubSpecs.WarriorProtection:
                    return _shieldTankSets;
                case SubSpecs.DeathKnightBlood:
                    return _strengthTankSets;
                case SubSpecs.DeathKnightFrost:
                case SubSpecs.DeathKnightUnholy:
                case SubSpecs.PaladinRetribution:
                case SubSpecs.WarriorArms:
                case SubSpecs.WarriorFury:
                    return _strengthSets;
                case SubSpecs.DemonHunterHavoc:
                    // Each agility leather or mail spec named in these cases gets a new array with
                    // -209 appended, built by Concat and ToArray on every call. For example,
                    // RogueOutlaw returns {-203, -208, -209}, and ShamanEnhancement returns {-202,
                    // -208, -209}.
                    return _leatherSets.Concat( new int[] { -209 } ).ToArray();
                case SubSpecs.MonkBrewmaster:
                    return _leatherSets.Concat(new int[] { -209 }).ToArray();
                case SubSpecs.MonkWindwalker:
                    return _leatherSets.Concat(new int[] { -209 }).ToArray();
                case SubSpecs.RogueAssassination:
                    return _leatherSets.Concat(new int[] { -209 }).ToArray();
                case SubSpecs.RogueOutlaw:
                    return _leatherSets.Concat(new int[] { -209 }).ToArray();
                case SubSpecs.RogueSubtlety:
                    return _leatherSets.Concat(new int[] { -209 }).ToArray();
                case SubSpecs.ShamanEnhancement:
                    return _mailSets.Concat(new int[] { -209 }).ToArray();
                default:
                    // This branch covers every subspec not named in a case above.
                    // ClassToArmorType's indexer throws KeyNotFoundException if ToClass returns a
                    // class missing from that table, though every Classes value listed there,
                    // including None, is present.
                    var c = subspec.ToClass();
                    if (ClassToArmorType[c] == ArmorTypes.Mail)
                    {
                        // Mail and leather specs split on IsCaster. A subspec of a Mail class for
                        // which IsCaster() is true gets {-202, -206, -208}, and a non-caster gets
                        // {-202, -208}; leather works the same way with -203.
                        if (!subspec.IsCaster())
                            return _mailSets;
                        else
                            return _mailCasterSets;
                    }
                    else if (ClassToArmorType[c] == ArmorTypes.Leather)
                    {
                        if (!subspec.IsCaster())
                            return _leatherSets;
                        else
                            return _leatherCasterSets;
                    }
                    else
                    {
                        // Cloth and every other armor type land here, including a Plate subspec
                        // not named above such as a paladin healer and ArmorTypes.None, and all of
                        // them receive _clothSets.
                        return _clothSets;
                    }
            }
        }

        #endregion

        /// <summary>
        /// Only Assassination and Subtlety count here; Outlaw does not. StandardWeaponSpeed uses
        /// this check to pick the 1.8 speed.
        /// </summary>
        public static bool IsDaggerSpec(SubSpecs subspec)
        {
            return subspec == SubSpecs.RogueAssassination || subspec == SubSpecs.RogueSubtlety;
        }
        /// <summary>
        /// The checks run in order, so hunters (3.0), Feral (1.0) and Guardian (2.5) get fixed
        /// speeds before the dagger test (1.8) or IsTwoHander (3.6) can apply. Any subspec that
        /// passes none of them gets 2.6; for example, RogueSubtlety returns 1.8.
        /// </summary>
        public static double StandardWeaponSpeed(SubSpecs subspec)
        {
            if (subspec == SubSpecs.HunterBeastMastery || subspec == SubSpecs.HunterMarksmanship) return 3.0;
            if (subspec == SubSpecs.DruidFeral) return 1.0;
            if (subspec == SubSpecs.DruidGuardian) return 2.5;
            if (IsDaggerSpec(subspec)) return 1.8;
            if (subspec.IsTwoHander()) return 3.6;
            return 2.6;
        }
        /// <summary>
        /// Lists the same sixteen slots as SlotsOrdered, with no shirt or tabard, but in a
        /// different order: head, chest, legs, then weapons, trinkets and the smaller pieces.
        /// Iteration follows list order.
        /// </summary>
        public static readonly List<Slots> SlotsBySize = new List<Slots>
        {
            Slots.Head,
            Slots.Chest,
            Slots.Legs,
            Slots.MainHand,
            Slots.OffHand,
            Slots.Trinket1,
            Slots.Trinket2,
            Slots.Shoulder,
            Slots.Hands,
            Slots.Waist,
            Slots.Feet,
            Slots.Wrist,
            Slots.Back,
            Slots.Neck,
            Slots.Finger1,
            Slots.Finger2,
        };

        /// <summary>
        /// Gives one weapon subclass for each of the 36 specs. SubSpecs.None has no entry, so
        /// indexing with it throws. Only the two ranged hunter specs map to Ranged;
        /// SubSpecToItemSubclasses holds the fuller per-spec sets.
        /// </summary>
        public static readonly Dictionary<SubSpecs, ItemSubclasses> SubClassToWeaponSubclass = new Dictionary<SubSpecs, ItemSubclasses>
        {
            { SubSpecs.DeathKnightBlood, ItemSubclasses.TwoHand },
            { SubSpecs.DeathKnightFrost, ItemSubclasses.OneHand },
            { SubSpecs.DeathKnightUnholy, ItemSubclasses.TwoHand },
            { SubSpecs.DemonHunterHavoc, ItemSubclasses.OneHand },
            { SubSpecs.DemonHunterVengeance, ItemSubclasses.OneHand },
            { SubSpecs.DruidBalance, ItemSubclasses.TwoHand },
            { SubSpecs.DruidFeral, ItemSubclasses.TwoHand },
            { SubSpecs.DruidGuardian, ItemSubclasses.TwoHand },
            { SubSpecs.DruidRestoration, ItemSubclasses.OneHand },
            { SubSpecs.HunterBeastMastery, ItemSubclasses.Ranged },
            { SubSpecs.HunterMarksmanship, ItemSubclasses.Ranged },
            { SubSpecs.HunterSurvival, ItemSubclasses.TwoHand },
            { SubSpecs.MageArcane, ItemSubclasses.TwoHand },
            { SubSpecs.MageFire, ItemSubclasses.TwoHand },
            { SubSpecs.MageFrost, ItemSubclasses.TwoHand },
            { SubSpecs.MonkBrewmaster, ItemSubclasses.TwoHand },
            { SubSpecs.MonkMistweaver, ItemSubclasses.OneHand },
            { SubSpecs.MonkWindwalker, ItemSubclasses.OneHand },
            { SubSpecs.PaladinHoly, ItemSubclasses.OneHand },
            { SubSpecs.PaladinProtection, ItemSubclasses.OneHand },
            { SubSpecs.PaladinRetribution, ItemSubclasses.TwoHand },
            { SubSpecs.PriestDiscipline, ItemSubclasses.OneHand },
            { SubSpecs.PriestHoly, ItemSubclasses.OneHand },
            { SubSpecs.PriestShadow, ItemSubclasses.TwoHand },
            { SubSpecs.RogueAssassination, ItemSubclasses.OneHand },
            { SubSpecs.RogueOutlaw, ItemSubclasses.OneHand },
            { SubSpecs.RogueSubtlety, ItemSubclasses.OneHand },
            { SubSpecs.ShamanElemental, ItemSubclasses.OneHand },
            { SubSpecs.ShamanEnhancement, ItemSubclasses.OneHand },
            { SubSpecs.ShamanRestoration, ItemSubclasses.OneHand },
            { SubSpecs.WarlockAffliction, ItemSubclasses.TwoHand },
            { SubSpecs.WarlockDemonology, ItemSubclasses.TwoHand },
            { SubSpecs.WarlockDestruction, ItemSubclasses.TwoHand },
            { SubSpecs.WarriorArms, ItemSubclasses.TwoHand },
            { SubSpecs.WarriorFury, ItemSubclasses.TwoHand},
            { SubSpecs.WarriorProtection, ItemSubclasses.OneHand },
        };

        /// <summary>
        /// None and Cloth both map to 0, so the game value 0 cannot be turned back into a single
        /// ArmorTypes value; Leather, Mail and Plate map to 1, 2 and 3.
        /// </summary>
        public static readonly Dictionary<ArmorTypes, int> ArmorTypeToGameArmorType = new Dictionary<ArmorTypes, int>()
        {
            { ArmorTypes.None, 0 },
            { ArmorTypes.Cloth, 0 },
            { ArmorTypes.Leather, 1 },
            { ArmorTypes.Mail, 2 },
            { ArmorTypes.Plate, 3 },
        };

        /// <summary>
        /// Only Poor (0.9) and Common (0.95) scale armor down, and every better quality uses 1.0. A
        /// quality missing from the table throws on indexer lookup.
        /// </summary>
        public static readonly Dictionary<ItemQualities, double> ArmorQualityMult = new Dictionary<ItemQualities, double>()
        {
            { ItemQualities.Poor, 0.9 },
            { ItemQualities.Common, 0.95 },
            { ItemQualities.Uncommon, 1.0 },
            { ItemQualities.Rare, 1.0 },
            { ItemQualities.Epic, 1.0 },
            { ItemQualities.Legendary, 1.0 },
            { ItemQualities.Artifact, 1.0 },
            { ItemQualities.Heirloom, 1.0 },
        };
        /// <summary>
        /// Same shape as ArmorQualityMult but with harsher weapon penalties: Poor 0.6 and Common
        /// 0.965.
        /// </summary>
        public static readonly Dictionary<ItemQualities, double> WeaponQualityMult = new Dictionary<ItemQualities, double>()
        {
            { ItemQualities.Poor, 0.6 },
            { ItemQualities.Common, 0.965 },
            { ItemQualities.Uncommon, 1.0 },
            { ItemQualities.Rare, 1.0 },
            { ItemQualities.Epic, 1.0 },
            { ItemQualities.Legendary, 1.0 },
            { ItemQualities.Artifact, 1.0 },
            { ItemQualities.Heirloom, 1.0 },
        };
        /// <summary>
        /// Keyed by integer inventory-type codes, labelled by the inline comments. Only the nine
        /// armor-bearing types have nonzero shares, and they add up exactly:
        /// 0.13+0.12+0.16+0.09+0.14+0.11+0.07+0.10+0.08 = 1.00. Keys run 0 to 23, and any other
        /// code throws on indexer lookup.
        /// </summary>
        public static readonly Dictionary<int, double> ArmorSlotMult = new Dictionary<int, double>()
        {
            { 0, 0 },// MISC
            { 1, 0.13 },// HEAD
            { 2, 0.0},// NECK
            { 3, 0.12 },// SHOULDERS
            { 4, 0.0},// SHIRTS
            { 5, 0.16 },// CHESTS
            { 6, 0.09 },// WAISTS
            { 7, 0.14 },// LEGS
            { 8, 0.11 },// FEET
            { 9, 0.07},// WRISTS
            { 10, 0.10 },// HANDS
            { 11, 0.0},// FINGERS
            { 12, 0.0},// (trinkets)
            { 13, 0.0},
            { 14, 0.0},// shields or off hands
            { 15, 0.0},// ranged?
            { 16, 0.08 },// CLOAKS
            { 17, 0.0},// 2h weapons
            { 18, 0.0},
            { 19, 0.0},
            { 20, 0.0},
            { 21, 0.0},// main hand weapons
            { 22, 0.0},// off hands
            { 23, 0.0},// held in off hand
        };
        /// <summary>
        /// Fractions per weapon type range from 0.00 for Gun to 0.35 for Axe. OffHand and Shield
        /// have no entry, so indexing with them throws.
        /// </summary>
        public static readonly Dictionary<WeaponTypes, double> WeaponTypeToDamageRange = new Dictionary<WeaponTypes, double>
        {
            { WeaponTypes.Axe, 0.35 },
            { WeaponTypes.Bow, 0.15 },
            { WeaponTypes.Crossbow, 0.20 },
            { WeaponTypes.Dagger, 0.25 },
            { WeaponTypes.Fist, 0.175 },
            { WeaponTypes.Gun, 0.00 },
            { WeaponTypes.Mace, 0.125 },
            { WeaponTypes.Polearm, 0.3 },
            { WeaponTypes.Staff, 0.15 },
            { WeaponTypes.Sword, 0.25 },
            { WeaponTypes.Wand, 0.25 },
            { WeaponTypes.Warglaive, 0.225 },
        };
        /// <summary>
        /// Tank specs map to Stamina instead of a primary stat, and SubSpecs.None maps to
        /// WowStats.None; every other spec maps to Strength, Agility or Intellect.
        /// </summary>
        public static readonly Dictionary<SubSpecs, WowStats> GearSpecStat = new Dictionary<SubSpecs, WowStats>
        {
            { SubSpecs.None, WowStats.None },
            { SubSpecs.DeathKnightBlood, WowStats.Stamina },
            { SubSpecs.DeathKnightFrost, WowStats.Strength },
            { SubSpecs.DeathKnightUnholy, WowStats.Strength },
            { SubSpecs.DemonHunterHavoc, WowStats.Agility },
            { SubSpecs.DemonHunterVengeance, WowStats.Stamina },
            { SubSpecs.DruidBalance, WowStats.Intellect },
            { SubSpecs.DruidFeral, WowStats.Agility },
            { SubSpecs.DruidGuardian, WowStats.Stamina },
            { SubSpecs.DruidRestoration, WowStats.Intellect },
            { SubSpecs.HunterBeastMastery, WowStats.Agility },
            { SubSpecs.HunterMarksmanship, WowStats.Agility },
            { SubSpecs.HunterSurvival, WowStats.Agility },
            { SubSpecs.MageArcane, WowStats.Intellect },
            { SubSpecs.MageFire, WowStats.Intellect },
            { SubSpecs.MageFrost, WowStats.Intellect },
            { SubSpecs.MonkBrewmaster, WowStats.Stamina },
            { SubSpecs.MonkMistweaver, WowStats.Intellect },
            { SubSpecs.MonkWindwalker, WowStats.Agility },
            { SubSpecs.PaladinHoly, WowStats.Intellect },
            { SubSpecs.PaladinProtection, WowStats.Stamina },
            { SubSpecs.PaladinRetribution, WowStats.Strength },
            { SubSpecs.PriestDiscipline, WowStats.Intellect },
            { SubSpecs.PriestHoly, WowStats.Intellect },
            { SubSpecs.PriestShadow, WowStats.Intellect },
            { SubSpecs.RogueAssassination, WowStats.Agility },
            { SubSpecs.RogueOutlaw, WowStats.Agility },
            { SubSpecs.RogueSubtlety, WowStats.Agility },
            { SubSpecs.ShamanElemental, WowStats.Intellect },
            { SubSpecs.ShamanEnhancement, WowStats.Agility },
            { SubSpecs.ShamanRestoration, WowStats.Intellect },
            { SubSpecs.WarlockAffliction, WowStats.Intellect },
            { SubSpecs.WarlockDemonology, WowStats.Intellect },
            { SubSpecs.WarlockDestruction, WowStats.Intellect },
            { SubSpecs.WarriorArms, WowStats.Strength },
            { SubSpecs.WarriorFury, WowStats.Strength  },
            { SubSpecs.WarriorProtection, WowStats.Stamina },
        };

        /// <summary>
        /// Every Classes value, including None, has an entry, so the class-indexed lookups in
        /// GetPhysicallyPossibleWeaponSlots do not throw for these classes. Hunter's set is empty,
        /// Demon Hunter allows only Warglaive, and OffHand counts as a one-hand type for the
        /// classes that can hold it.
        /// </summary>
        public static readonly Dictionary<Classes, HashSet<WeaponTypes>> ClassToOneHandWeaponTypes = new Dictionary<Classes, HashSet<WeaponTypes>>
        {
            { Classes.None, new HashSet<WeaponTypes>() },
            { Classes.DeathKnight, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Mace, WeaponTypes.Sword } },
            { Classes.DemonHunter, new HashSet<WeaponTypes>{ WeaponTypes.Warglaive } },
            { Classes.Druid, new HashSet<WeaponTypes>{ WeaponTypes.Dagger, WeaponTypes.Fist, WeaponTypes.Mace, WeaponTypes.OffHand } },
            { Classes.Hunter, new HashSet<WeaponTypes>{ } },
            { Classes.Mage, new HashSet<WeaponTypes>{ WeaponTypes.Dagger, WeaponTypes.Sword, WeaponTypes.OffHand } },
            { Classes.Monk, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Fist, WeaponTypes.Mace, WeaponTypes.Sword, WeaponTypes.OffHand } },
            { Classes.Paladin, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Mace, WeaponTypes.Sword, WeaponTypes.OffHand } },
            { Classes.Priest, new HashSet<WeaponTypes>{ WeaponTypes.Dagger, WeaponTypes.Mace, WeaponTypes.OffHand } },
            { Classes.Rogue, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Dagger, WeaponTypes.Fist, WeaponTypes.Mace, WeaponTypes.Sword } },
            { Classes.Shaman, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Dagger, WeaponTypes.Fist, WeaponTypes.Mace, WeaponTypes.OffHand } },
            { Classes.Warlock, new HashSet<WeaponTypes>{ WeaponTypes.Dagger, WeaponTypes.Sword, WeaponTypes.OffHand } },
            { Classes.Warrior, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Dagger, WeaponTypes.Fist, WeaponTypes.Mace, WeaponTypes.Sword } },
        };
        /// <summary>
        /// Demon Hunter and Rogue have empty sets, so no two-handed item can pass the two-hand
        /// check for them in GetPhysicallyPossibleWeaponSlots.
        /// </summary>
        public static readonly Dictionary<Classes, HashSet<WeaponTypes>> ClassToTwoHandWeaponTypes = new Dictionary<Classes, HashSet<WeaponTypes>>
        {
            { Classes.None, new HashSet<WeaponTypes>() },
            { Classes.DeathKnight, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Mace, WeaponTypes.Sword, WeaponTypes.Polearm } },
            { Classes.DemonHunter, new HashSet<WeaponTypes>{ } },
            { Classes.Druid, new HashSet<WeaponTypes>{ WeaponTypes.Polearm, WeaponTypes.Staff, WeaponTypes.Mace } },
            { Classes.Hunter, new HashSet<WeaponTypes>{ WeaponTypes.Polearm } },
            { Classes.Mage, new HashSet<WeaponTypes>{ WeaponTypes.Staff } },
            { Classes.Monk, new HashSet<WeaponTypes>{ WeaponTypes.Polearm, WeaponTypes.Staff } },
            { Classes.Paladin, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Mace, WeaponTypes.Sword, WeaponTypes.Polearm } },
            { Classes.Priest, new HashSet<WeaponTypes>{ WeaponTypes.Staff } },
            { Classes.Rogue, new HashSet<WeaponTypes>{ } },
            { Classes.Shaman, new HashSet<WeaponTypes>{ WeaponTypes.Staff, WeaponTypes.Axe, WeaponTypes.Mace } },
            { Classes.Warlock, new HashSet<WeaponTypes>{ WeaponTypes.Staff } },
            { Classes.Warrior, new HashSet<WeaponTypes>{ WeaponTypes.Axe, WeaponTypes.Mace, WeaponTypes.Polearm, WeaponTypes.Staff, WeaponTypes.Sword } },
        };
        /// <summary>
        /// Only Hunter (bow, crossbow, gun) and Mage, Priest and Warlock (wand) have ranged types;
        /// every other class has an empty set.
        /// </summary>
        public static readonly Dictionary<Classes, HashSet<WeaponTypes>> ClassToRangedWeaponTypes = new Dictionary<Classes, HashSet<WeaponTypes>>
        {
            { Classes.None, new HashSet<WeaponTypes>() },
            { Classes.DeathKnight, new HashSet<WeaponTypes>{ } },
            { Classes.DemonHunter, new HashSet<WeaponTypes>{ } },
            { Classes.Druid, new HashSet<WeaponTypes>{ } },
            { Classes.Hunter, new HashSet<WeaponTypes>{ WeaponTypes.Bow, WeaponTypes.Crossbow, WeaponTypes.Gun } },
            { Classes.Mage, new HashSet<WeaponTypes>{ WeaponTypes.Wand } },
            { Classes.Monk, new HashSet<WeaponTypes>{ } },
            { Classes.Paladin, new HashSet<WeaponTypes>{ } },
            { Classes.Priest, new HashSet<WeaponTypes>{ WeaponTypes.Wand } },
            { Classes.Rogue, new HashSet<WeaponTypes>{ } },
            { Classes.Shaman, new HashSet<WeaponTypes>{ } },
            { Classes.Warlock, new HashSet<WeaponTypes>{ WeaponTypes.Wand } },
            { Classes.Warrior, new HashSet<WeaponTypes>{ } },
        };

        /// <summary>
        /// Lists every item subclass each subspec may equip; None maps to an empty set. The
        /// protection paladin and warrior entries hold MainHand, OneHand and Shield but no OffHand
        /// or TwoHand.
        /// </summary>
        public static readonly Dictionary<SubSpecs, HashSet<ItemSubclasses>> SubSpecToItemSubclasses = new Dictionary<SubSpecs, HashSet<ItemSubclasses>>
        {
            { SubSpecs.None, new HashSet<ItemSubclasses>{ } },
            { SubSpecs.DeathKnightBlood, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.DeathKnightFrost, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.DeathKnightUnholy, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.DemonHunterHavoc, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.DemonHunterVengeance, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.DruidBalance, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand } },
            { SubSpecs.DruidFeral, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand, ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.DruidGuardian, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand, ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.DruidRestoration, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand } },
            { SubSpecs.HunterBeastMastery, new HashSet<ItemSubclasses>{ ItemSubclasses.Ranged } },
            { SubSpecs.HunterMarksmanship, new HashSet<ItemSubclasses>{ ItemSubclasses.Ranged } },
            { SubSpecs.HunterSurvival, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.MageArcane, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.MageFire, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.MageFrost, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.MonkBrewmaster, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.MonkMistweaver, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand } },
            { SubSpecs.MonkWindwalker, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.PaladinHoly, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Shield } },
            { SubSpecs.PaladinProtection, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OneHand, ItemSubclasses.Shield } },
            { SubSpecs.PaladinRetribution, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.PriestDiscipline, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.PriestHoly, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.PriestShadow, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.RogueAssassination, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.RogueOutlaw, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.RogueSubtlety, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.ShamanElemental, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Shield } },
            { SubSpecs.ShamanEnhancement, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand } },
            { SubSpecs.ShamanRestoration, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Shield } },
            { SubSpecs.WarlockAffliction, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.WarlockDemonology, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.WarlockDestruction, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OffHand, ItemSubclasses.OneHand, ItemSubclasses.TwoHand, ItemSubclasses.Wand } },
            { SubSpecs.WarriorArms, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.WarriorFury, new HashSet<ItemSubclasses>{ ItemSubclasses.TwoHand } },
            { SubSpecs.WarriorProtection, new HashSet<ItemSubclasses>{ ItemSubclasses.MainHand, ItemSubclasses.OneHand, ItemSubclasses.Shield } },
        };
        /// <summary>
        /// Covers every Classes value; InterestingSetIdsBySpec, CreateBlankItem and
        /// GetItemRelevantSlots all read this to choose or check armor type.
        /// </summary>
        public static readonly Dictionary<Classes, ArmorTypes> ClassToArmorType = new Dictionary<Classes, ArmorTypes>
        {
            { Classes.None, ArmorTypes.None },
            { Classes.DeathKnight, ArmorTypes.Plate },
            { Classes.DemonHunter, ArmorTypes.Leather },
            { Classes.Druid, ArmorTypes.Leather },
            { Classes.Hunter, ArmorTypes.Mail },
            { Classes.Mage, ArmorTypes.Cloth },
            { Classes.Monk, ArmorTypes.Leather },
            { Classes.Paladin, ArmorTypes.Plate },
            { Classes.Priest, ArmorTypes.Cloth },
            { Classes.Rogue, ArmorTypes.Leather },
            { Classes.Shaman, ArmorTypes.Mail },
            { Classes.Warlock, ArmorTypes.Cloth },
            { Classes.Warrior, ArmorTypes.Plate },
        };

        /// <summary>
        /// Only Head, Shoulder and Chest are in this set.
        /// </summary>
        public static readonly HashSet<Slots> AzeriteSlots = new HashSet<Slots>()
        {
            Slots.Head, Slots.Shoulder, Slots.Chest,
        };

        /// <summary>
        /// These eight slots exclude Back. As a result, CreateBlankItem sets no ArmorType for a
        /// blank cloak, and the armor-type check in GetItemRelevantSlots never applies to a Back
        /// item.
        /// </summary>
        public static readonly HashSet<Slots> ArmorSlots = new HashSet<Slots>
        {
            Slots.Head,
            Slots.Shoulder,
            Slots.Chest,
            Slots.Wrist,
            Slots.Hands,
            Slots.Waist,
            Slots.Legs,
            Slots.Feet,
        };
        /// <summary>
        /// Items in these slots are exempt from the primary-stat requirement in
        /// GetItemRelevantSlots.
        /// </summary>
        public static readonly HashSet<Slots> AccessorySlots = new HashSet<Slots>
        {
            Slots.Neck,
            Slots.Finger1,
            Slots.Finger2,
            Slots.Trinket1,
            Slots.Trinket2,
        };
        public static readonly HashSet<Slots> WeaponSlots = new HashSet<Slots>
        {
            Slots.MainHand,
            Slots.OffHand,
        };
        /// <summary>
        /// Holds both weapon slots and both ring slots; SpecialEnchantSlots below is the
        /// weapon-only subset.
        /// </summary>
        public static readonly HashSet<Slots> EnchantSlots = new HashSet<Slots>
        {
            Slots.MainHand,
            Slots.OffHand,
            Slots.Finger1,
            Slots.Finger2,
        };
        public static readonly HashSet<Slots> SpecialEnchantSlots = new HashSet<Slots>
        {
            Slots.MainHand,
            Slots.OffHand,
        };
        /// <summary>
        /// Same sixteen slots as SlotsBySize in a different order: weapons first, then head down to
        /// feet, then rings and trinkets.
        /// </summary>
        public static readonly List<Slots> SlotsOrdered = new List<Slots>
        {
            Slots.MainHand,
            Slots.OffHand,
            Slots.Head,
            Slots.Neck,
            Slots.Shoulder,
            Slots.Back,
            Slots.Chest,
            Slots.Wrist,
            Slots.Hands,
            Slots.Waist,
            Slots.Legs,
            Slots.Feet,
            Slots.Finger1,
            Slots.Finger2,
            Slots.Trinket1,
            Slots.Trinket2,
        };

        /// <summary>
        /// The order is part of the fake-trinket id scheme: a stat's index times 3 is its offset
        /// from 8888888. Reordering or inserting an entry shifts the id of every stat after it, and
        /// adding one extends the valid block by three ids.
        /// </summary>
        private static readonly WowStats[] _fakeProcStats = new WowStats[]
        {
            WowStats.Strength, WowStats.Agility, WowStats.Intellect, WowStats.CriticalStrike, WowStats.Haste, WowStats.Mastery, WowStats.Versatility, WowStats.BonusArmor, WowStats.Armor, WowStats.Stamina, WowStats.Avoidance, WowStats.Leech, WowStats.MovementSpeed
        };

        /// <summary>
        /// With 13 stats the block is 39 ids wide, so valid ids run from 8888888 up to but not
        /// including 8888927.
        /// </summary>
        public static bool IsFakeTrinket(int id) => id >= 8888888 && id < 8888888 + (_fakeProcStats.Length * 3);

        /// <summary>
        /// Inverts CreateFakeProcTrinket by counting ids in the same stat-then-mode order. For
        /// example, 8888901 is offset 13, which is the fifth stat (Haste) with mode 1, since 13 =
        /// 4×3 + 1.
        /// </summary>
        public static Item GetFakeProcTrinket(int id)
        {
            int base_id = 8888888;
            // This applies the same range test as IsFakeTrinket, so ids outside the block return
            // null before the loops run.
            if (id < base_id || id >= base_id + (_fakeProcStats.Length * 3)) return null;
            foreach(var stat in _fakeProcStats)
            {
                // The inner loop steps through modes 0, 1 and 2 in the same order that
                // CreateFakeProcTrinket adds the mode to the id.
                for(var i = 0; i < 3; i++)
                {
                    if (id == base_id) return CreateFakeProcTrinket(stat, i);
                    base_id++;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a synthetic trinket whose id is 8888888 + statIndex×3 + mode. It throws
        /// NotImplementedException for a stat outside _fakeProcStats or a mode other than 0, 1 or
        /// 2, so GetFakeProcTrinket only ever passes valid pairs.
        /// </summary>
        public static Item CreateFakeProcTrinket(WowStats stat, int mode)
        {
            int id = 8888888;
            // This membership check has to come first: IndexOf would return -1 for an unknown
            // stat, giving an id below 8888888 that IsFakeTrinket and GetFakeProcTrinket would not
            // recognize.
            if (!_fakeProcStats.Contains(stat)) throw new NotImplementedException($"Can't create a fake proc stat trinket for {stat}.");

            var statindex = Array.IndexOf(_fakeProcStats, stat);

            // Intellect has index 2, so mode 2 gives 8888888 + 6 + 2 = 8888896.
            id += statindex * 3; // 3 modes per each stat
            id += mode; // mode offset

            // Every fake trinket sits in Trinket1 at item level 340, whatever its stat or mode.
            var ret = new Item
            {
                Id = id,
                Name = "Fake As Fuuu",
                ItemLevel = 340,
                Slot = Slots.Trinket1,
            };

            // All three modes grant a static amount of the chosen stat. Mode 0 uses Chance 1 with
            // a 600000 ms duration and cooldown on heal events; mode 1 has Rppm 1 and a 15000 ms
            // duration on heal events. Mode 2 is a Use item lasting 15000 ms with a 60000 ms
            // cooldown and no triggering events.
            if (mode == 0)
                ret.ProcInfo = new ItemProcInfo
                {
                    ScaleAmount = FAKE_STATIC_PROC_AMOUNT,
                    IsStatic = true,
                    DurationMs = 600000,
                    Chance = 1,
                    CooldownMs = 600000,
                    Stat = stat,
                    TriggeringEvents = TrinketProcEventCategories.Heal,
                };
            else if (mode == 1)
                ret.ProcInfo = new ItemProcInfo
                {
                    ScaleAmount = 2000,
                    IsStatic = true,
                    DurationMs = 15000,
                    Rppm = 1,
                    Stat = stat,
                    TriggeringEvents = TrinketProcEventCategories.Heal,
                };
            else if (mode == 2)
                ret.ProcInfo = new ItemProcInfo
                {
                    ScaleAmount = 2000,
                    IsStatic = true,
                    DurationMs = 15000,
                    CooldownMs = 60000,
                    Use = true,
                    Stat = stat,
                };
            else throw new NotImplementedException($"mode {mode} not supported for fake proc trinkets.");

            return ret;
        }

        /// <summary>
        /// Creates a placeholder Epic item at item level 340 whose id encodes its slot and subspec,
        /// so GetBlankItem can rebuild it from the id alone. Armor slots get the class's armor
        /// type, and weapon slots get a weapon type, subclass, speed and near-zero damage. All
        /// other slots keep only the base fields.
        /// </summary>
        public static Item CreateBlankItem(Slots slot, SubSpecs subspec)
        {
            // The id is the prefix plus two-digit slot and subspec numbers. For example, slot 3
            // and subspec 12 give "-12345" + "03" + "12" = -123450312. A slot or subspec value of
            // 100 or more makes the string longer than 10 characters, which GetBlankItem will not
            // accept.
            int id = int.Parse(BLANK_BASE + ((int)slot).ToString().PadLeft(2, '0') + ((int)subspec).ToString().PadLeft(2, '0'));
            var ret = new Item
            {
                Id = id,
                Name = "Blank",
                Icon = "inv_misc_questionmark",
                Slot = slot,
                Quality = ItemQualities.Epic,
                ItemLevel = 340,
                IsBlank = true,
            };

            // Copying the class's armor type lets a blank armor piece pass the armor-type check in
            // GetItemRelevantSlots.
            if(ArmorSlots.Contains(slot))
            {
                ret.ArmorType = ClassToArmorType[subspec.ToClass()];
            }
            else if (slot == Slots.MainHand)
            {
                // Every main-hand case shares this Dps. The switch only chooses the weapon type,
                // subclass and speed, and damage is derived from those three after it.
                ret.Dps = 0.001;
                // Each case picks a subclass contained in that subspec's SubSpecToItemSubclasses
                // set. Speeds are 3.6 for two-handers, 3.0 for the bow, 1.8 for daggers and 2.6
                // for every other one-hander.
                switch(subspec)
                {
                    case SubSpecs.DeathKnightBlood:
                    case SubSpecs.DeathKnightUnholy:
                    case SubSpecs.PaladinRetribution:
                    case SubSpecs.WarriorArms:
                    case SubSpecs.WarriorFury:
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.TwoHand;
                        ret.WeaponSpeed = 3.6;
                        break;
                    case SubSpecs.DeathKnightFrost:
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 2.6;
                        break;
                    case SubSpecs.DemonHunterHavoc:
                    case SubSpecs.DemonHunterVengeance:
                        ret.WeaponType = WeaponTypes.Warglaive;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 2.6;
                        break;
                    case SubSpecs.DruidBalance:
                    case SubSpecs.DruidRestoration:
                    case SubSpecs.MageArcane:
                    case SubSpecs.MageFire:
                    case SubSpecs.MageFrost:
                    case SubSpecs.PriestShadow:
                    case SubSpecs.ShamanElemental:
                    case SubSpecs.WarlockAffliction:
                    case SubSpecs.WarlockDemonology:
                    case SubSpecs.WarlockDestruction:
                        ret.WeaponType = WeaponTypes.Dagger;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 1.8;
                        break;
                    case SubSpecs.DruidFeral:
                    case SubSpecs.DruidGuardian:
                    case SubSpecs.HunterSurvival:
                    case SubSpecs.MonkBrewmaster:
                        ret.WeaponType = WeaponTypes.Polearm;
                        ret.Subclass = ItemSubclasses.TwoHand;
                        ret.WeaponSpeed = 3.6;
                        break;
                    case SubSpecs.HunterBeastMastery:
                    case SubSpecs.HunterMarksmanship:
                        ret.WeaponType = WeaponTypes.Bow;
                        ret.Subclass = ItemSubclasses.Ranged;
                        ret.WeaponSpeed = 3.0;
                        break;
                    case SubSpecs.MonkMistweaver:
                    case SubSpecs.PaladinHoly:
                    case SubSpecs.PriestDiscipline:
                    case SubSpecs.PriestHoly:
                    case SubSpecs.ShamanEnhancement:
                    case SubSpecs.ShamanRestoration:
                        ret.WeaponType = WeaponTypes.Mace;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 2.6;
                        break;
                    case SubSpecs.MonkWindwalker:
                        ret.WeaponType = WeaponTypes.Fist;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 2.6;
                        break;
                    case SubSpecs.PaladinProtection:
                    case SubSpecs.RogueOutlaw:
                    case SubSpecs.WarriorProtection:
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 2.6;
                        break;
                    case SubSpecs.RogueAssassination:
                    case SubSpecs.RogueSubtlety:
                        ret.WeaponType = WeaponTypes.Dagger;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.WeaponSpeed = 1.8;
                        break;
                    default:
                        // All 36 specs have a case above, so only values outside them, such as
                        // SubSpecs.None, reach here and throw.
                        throw new ArgumentException();
                }
                // WeaponType, Dps and WeaponSpeed must all be set before these calls, which is why
                // every case sets all three.
                ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
            }
            else if (slot == Slots.OffHand)
            {
                // Specs that only use a two-hander and have no case here reach the default and
                // throw: Blood, Unholy, Feral, Guardian, the three hunter specs, Brewmaster,
                // Retribution and Arms. Callers must not ask for a blank off hand for them.
                switch (subspec)
                {
                    case SubSpecs.DeathKnightFrost:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 2.6;
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        
                        break;
                    case SubSpecs.DemonHunterHavoc:
                    case SubSpecs.DemonHunterVengeance:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 2.6;
                        ret.WeaponType = WeaponTypes.Warglaive;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);

                        break;
                    case SubSpecs.DruidBalance:
                    case SubSpecs.DruidRestoration:
                    case SubSpecs.MageArcane:
                    case SubSpecs.MageFire:
                    case SubSpecs.MageFrost:
                    case SubSpecs.MonkMistweaver:
                    case SubSpecs.PriestDiscipline:
                    case SubSpecs.PriestHoly:
                    case SubSpecs.PriestShadow:
                    case SubSpecs.ShamanElemental:
                    case SubSpecs.WarlockAffliction:
                    case SubSpecs.WarlockDemonology:
                    case SubSpecs.WarlockDestruction:
                        // Caster off-hand items and shields set only the weapon type and subclass,
                        // so they carry no Dps, speed or damage.
                        ret.WeaponType = WeaponTypes.OffHand;
                        ret.Subclass = ItemSubclasses.OffHand;
                        break;
                    case SubSpecs.MonkWindwalker:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 2.6;
                        ret.WeaponType = WeaponTypes.Fist;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);

                        break;
                    case SubSpecs.ShamanEnhancement:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 2.6;
                        ret.WeaponType = WeaponTypes.Mace;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);

                        break;
                    case SubSpecs.PaladinHoly:
                    case SubSpecs.PaladinProtection:
                    case SubSpecs.ShamanRestoration:
                    case SubSpecs.WarriorProtection:
                        ret.WeaponType = WeaponTypes.Shield;
                        ret.Subclass = ItemSubclasses.Shield;
                        break;
                    // Fury's blank off hand is a two-handed sword at 3.6, which matches
                    // GetItemRelevantSlots yielding OffHand for two-handers under WarriorFury.
                    case SubSpecs.WarriorFury:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 3.6;
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.TwoHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);

                        break;
                    case SubSpecs.RogueOutlaw:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 2.6;
                        ret.WeaponType = WeaponTypes.Sword;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);

                        break;
                    case SubSpecs.RogueAssassination:
                    case SubSpecs.RogueSubtlety:
                        ret.Dps = 0.001;
                        ret.WeaponSpeed = 1.8;
                        ret.WeaponType = WeaponTypes.Dagger;
                        ret.Subclass = ItemSubclasses.OneHand;
                        ret.DamageMin = StatConstants.WeaponMinDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        ret.DamageMax = StatConstants.WeaponMaxDamage(ret.WeaponType, ret.Dps, ret.WeaponSpeed);
                        break;
                    default:
                        throw new ArgumentException();
                }
            }

            // Neck, back, ring and trinket slots skip every branch above and come back with only
            // the base fields.
            return ret;
        }

        /// <summary>
        /// Parses an id made by CreateBlankItem and returns a new item, or null if the id is not in
        /// blank form or a digit pair is not a defined enum value. For example, -123450312 yields
        /// slot 3 and subspec 12. The final call can still throw for a weapon slot whose subspec
        /// has no case.
        /// </summary>
        public static Item GetBlankItem(int id)
        {
            // Zero and positive ids are returned as null before any string work is done.
            if (id >= 0) return null;

            string sid = id.ToString();

            // A length of 10 counts the minus sign: 1 + 5 prefix digits + 2 slot digits + 2
            // subspec digits.
            if (sid.Length != 10 || !sid.StartsWith(BLANK_BASE)) return null;

            int slot, subspec;
            slot = int.Parse(sid.Substring(6, 2));
            subspec = int.Parse(sid.Substring(8, 2));
            // Rejects digit pairs that parse as numbers but are not defined Slots or SubSpecs
            // values, so CreateBlankItem is never called with such a value.
            if (!TrEnum.IsDefined<Slots>(slot)) return null;
            if (!TrEnum.IsDefined<SubSpecs>(subspec)) return null;

            return CreateBlankItem((Slots)slot, (SubSpecs)subspec);
        }
        /// <summary>
        /// Checks only the sign, the length and the prefix, without parsing or validating the digit
        /// pairs. It can therefore return true for an id on which GetBlankItem returns null, such
        /// as one whose slot digits name no Slots value.
        /// </summary>
        public static bool IsBlankItem(int id)
        {
            if (id >= 0) return false;

            string sid = id.ToString();

            return sid.Length == 10 && sid.StartsWith(BLANK_BASE);
        }
        /// <summary>
        /// Only three subspecs differ from 1.0: DemonHunterVengeance returns 1.75, DruidGuardian
        /// 3.2 and MonkBrewmaster 1.25. Every other subspec, named or not, returns 1.0.
        /// </summary>
        public static double DefaultArmorMultiplier(SubSpecs subspec)
        {
            switch (subspec)
            {
                case SubSpecs.DeathKnightBlood:
                    return 1.0;
                case SubSpecs.DemonHunterVengeance:
                    return 1.75;
                case SubSpecs.DruidGuardian:
                    return 3.2;
                case SubSpecs.MonkBrewmaster:
                    return 1.25;
                case SubSpecs.PaladinProtection:
                    return 1.0;
                case SubSpecs.WarriorProtection:
                    return 1.0;
                default:
                    return 1.0;
            }
        }
        /// <summary>
        /// Delegates to GetItemRelevantSlots with allowWrongStatWeapons left false, so wrong-stat
        /// weapons are rejected. The first matching slot returns true and stops the lazy
        /// enumeration early.
        /// </summary>
        public static bool CanUseInSlot(Item item, Slots slot, SubSpecs subspec)
        {
            // Finger2 and Trinket2 are mapped through OtherSlot before comparing, because the
            // enumeration reports rings and trinkets by the item's own Slot.
            if (slot == Slots.Finger2 || slot == Slots.Trinket2) slot = slot.OtherSlot();
            foreach (var itemslot in GetItemRelevantSlots(item, subspec))
            {
                if (itemslot == slot) return true;
            }
            return false;
        }
        /// <summary>
        /// Filters only items whose IsWeapon is false, by their WeaponType. Every item with
        /// IsWeapon true returns true, as does any non-weapon item whose WeaponType is not OffHand,
        /// Shield or Dagger.
        /// </summary>
        public static bool CanWinItem(Item item, SubSpecs subspec)
        {
            if (!item.IsWeapon)
            {
                var cl = subspec.ToClass();
                switch (item.WeaponType)
                {
                    case WeaponTypes.OffHand:
                        // Off-hand held items are limited by class, not spec, to Druid, Mage,
                        // Monk, Priest and Warlock.
                        if (cl == Classes.Druid || cl == Classes.Mage || cl == Classes.Monk || cl == Classes.Priest || cl == Classes.Warlock) return true;
                        return false;
                    case WeaponTypes.Shield:
                        if (cl == Classes.Paladin || cl == Classes.Shaman || cl == Classes.Warrior) return true;
                        return false;
                    // Daggers are accepted for the listed caster and healer specs and the two
                    // dagger rogue specs. RogueOutlaw and every other spec return false.
                    case WeaponTypes.Dagger:
                        switch (subspec)
                        {
                            case SubSpecs.DruidBalance:
                            case SubSpecs.DruidRestoration:
                            case SubSpecs.MageArcane:
                            case SubSpecs.MageFire:
                            case SubSpecs.MageFrost:
                            case SubSpecs.MonkMistweaver:
                            case SubSpecs.PriestDiscipline:
                            case SubSpecs.PriestHoly:
                            case SubSpecs.PriestShadow:
                            case SubSpecs.RogueAssassination:
                            case SubSpecs.RogueSubtlety:
                            case SubSpecs.ShamanElemental:
                            case SubSpecs.ShamanRestoration:
                            case SubSpecs.WarlockAffliction:
                            case SubSpecs.WarlockDemonology:
                            case SubSpecs.WarlockDestruction:
                                return true;
                        }
                        return false;
                    default:
                        return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Lazy iterator that yields weapon slots based on class weapon-type tables only, with no
        /// stat checks; items whose IsWeapon is false yield nothing. WarriorFury is tested in the
        /// two-hander branch before the dual-wield branch, so it only receives two-handed items
        /// here. A two-handed axe gives Fury both MainHand and OffHand.
        /// </summary>
        public static IEnumerable<Slots> GetPhysicallyPossibleWeaponSlots(Item item, SubSpecs subspec)
        {
            if (item.IsWeapon)
            {
                // Hunters
                if (subspec == SubSpecs.HunterBeastMastery || subspec == SubSpecs.HunterMarksmanship)
                {
                    // BM and Marksmanship hunters accept only the class's ranged types and never
                    // receive OffHand from this method.
                    if (ClassToRangedWeaponTypes[subspec.ToClass()].Contains(item.WeaponType))
                    {
                        yield return Slots.MainHand;
                    }
                }
                else if (subspec.IsTwoHander() || subspec == SubSpecs.WarriorFury)
                {
                    // A two-handed subclass is required in addition to the weapon type, so a
                    // one-handed axe fails this check for a two-hander spec even though Axe is in
                    // its class's two-hand set.
                    if (item.Subclass == ItemSubclasses.TwoHand && ClassToTwoHandWeaponTypes[subspec.ToClass()].Contains(item.WeaponType))
                    {
                        yield return Slots.MainHand;
                        if (subspec == SubSpecs.WarriorFury)
                        {
                            yield return Slots.OffHand;
                        }
                    }
                }
                else if (subspec.IsDualWielder() || subspec == SubSpecs.WarriorProtection || subspec == SubSpecs.PaladinProtection)
                {
                    // Dual wielders and the two protection specs accept any subclass except
                    // TwoHand whose type is in the class's one-hand set, but this method yields
                    // only MainHand for them.
                    if (item.Subclass != ItemSubclasses.TwoHand && ClassToOneHandWeaponTypes[subspec.ToClass()].Contains(item.WeaponType))
                    {
                        yield return Slots.MainHand;
                    }
                }
                else
                {
                    // For the remaining specs, two-handed items are checked against the two-hand
                    // types; anything else passes if its type is in either the one-hand or the
                    // ranged set, which is how wands qualify.
                    if (item.Subclass == ItemSubclasses.TwoHand)
                    {
                        if (ClassToTwoHandWeaponTypes[subspec.ToClass()].Contains(item.WeaponType))
                        {
                            yield return Slots.MainHand;
                        }
                    }
                    else if (ClassToOneHandWeaponTypes[subspec.ToClass()].Contains(item.WeaponType) || ClassToRangedWeaponTypes[subspec.ToClass()].Contains(item.WeaponType))
                    {
                        yield return Slots.MainHand;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy iterator; no check runs until enumeration. Items are dropped for a class
        /// restriction or a wrong artifact. Neck, back and Finger1 items are then yielded outright,
        /// non-weapons go through armor, Azerite and stat checks, and weapons through per-type spec
        /// lists. allowWrongStatWeapons bypasses only the weapon and shield stat tests, never the
        /// spec lists.
        /// </summary>
        public static IEnumerable<Slots> GetItemRelevantSlots(Item item, SubSpecs subspec, bool allowWrongStatWeapons = false)
        {
            var cls = subspec.ToClass();
            // A null or empty Classes collection means the item is unrestricted; otherwise the
            // subspec's class has to be listed.
            if ((item.Classes?.Count ?? 0) > 0 && !item.Classes.Contains(cls))
                yield break;

            // A Legion artifact must appear in ItemIds.Artifacts and map to subspec.ToSpec(); both
            // ids of a spec's pair map to the same spec, so either one passes.
            if(item.IsLegionArtifact)
            {
                if (!GearConstants.ItemIds.Artifacts.TryGetValue(item.Id, out var s) || subspec.ToSpec() != s) yield break;
            }

            {
                // These three slots are yielded with no stat, armor or Azerite checks. A ring
                // whose Slot is Finger2 falls through to the checks below instead.
                if (item.Slot == Slots.Neck || item.Slot == Slots.Back || item.Slot == Slots.Finger1)
                {
                    yield return item.Slot;
                }
                else if (!item.IsWeapon)
                {
                    // Items whose IsWeapon is false are still sorted by WeaponType, so held
                    // off-hand items and shields are handled here before the generic armor and
                    // accessory rules.
                    switch (item.WeaponType)
                    {
                        case WeaponTypes.OffHand:
                            // Off-hand held items depend only on IsCaster and carry no stat check.
                            if (subspec.IsCaster())
                            {
                                yield return Slots.OffHand;
                            }
                            break;
                        case WeaponTypes.Shield:
                            // The two spec lists are disjoint, so a shield yields OffHand at most
                            // once. Intellect shields go to the holy paladin and the shaman specs
                            // listed, and Strength shields go to the protection specs.
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.PaladinHoly || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                            {
                                yield return Slots.OffHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.PaladinProtection || subspec == SubSpecs.WarriorProtection))
                            {
                                yield return Slots.OffHand;
                            }
                            break;
                        default:
                            // An armor piece whose type differs from the class's ends enumeration.
                            // For example, a leather chest for a Mage (Cloth) yields nothing;
                            // pieces with ArmorTypes.None skip this check.
                            if (ArmorSlots.Contains(item.Slot) && item.ArmorType != ArmorTypes.None && GearConstants.ClassToArmorType[cls] != item.ArmorType)
                                yield break;

                            // A null Azerites dictionary makes the lifted comparison false and
                            // passes; a non-empty one must contain the class.
                            if (item.Azerites?.Count > 0 && !item.Azerites.ContainsKey(cls))
                                yield break;

                            // Every slot except accessories must carry the spec's primary stat
                            // from StatConstants.PrimaryStatBySpec, or the item yields nothing.
                            if (!AccessorySlots.Contains(item.Slot) && !item.Stats.ContainsKey(StatConstants.PrimaryStatBySpec[subspec]))
                                yield break;

                            // In a non-armor slot, an item with Armor or BonusArmor is kept only
                            // for tanks. The break leaves the switch, and the method then ends
                            // without yielding.
                            if (!ArmorSlots.Contains(item.Slot))
                            {
                                if (item.Stats.ContainsKey(WowStats.BonusArmor) || item.Stats.ContainsKey(WowStats.Armor))
                                {
                                    if (!subspec.IsTank()) break;
                                }
                            }
                            // A trinket carrying some primary stat other than the spec's is kept
                            // only by a tank whose trinket also has Stamina. For example, an
                            // Intellect-and-Stamina trinket stays for WarriorProtection, and
                            // trinkets with no primary stat pass untouched.
                            if (item.Slot == Slots.Trinket1)
                            {
                                if (item.Stats.Keys.Any(x => x.IsPrimary()))
                                {
                                    if (!item.Stats.ContainsKey(StatConstants.PrimaryStatBySpec[subspec]))
                                    {
                                        if (!subspec.IsTank() || !item.Stats.ContainsKey(WowStats.Stamina)) break;
                                    }
                                }
                            }

                            // The item's own Slot is yielded, so trinkets report Trinket1 and
                            // armor pieces their own slot.
                            yield return item.Slot;
                            break;
                    }
                }
                else
                {
                    // Each weapon type has per-stat spec lists. A spec yields only if the item
                    // carries that list's stat, or allowWrongStatWeapons is set. Dual-wielding
                    // specs also receive OffHand, and Fury receives OffHand for its two-handers.
                    if (item.WeaponType == WeaponTypes.Polearm)
                    {
                        // Item id 167864 passes all three polearm stat tests, so every spec in
                        // these lists may take it whatever its stats.
                        if ((item.Stats.ContainsKey(WowStats.Strength) || item.Id == 167864|| allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightBlood || subspec == SubSpecs.DeathKnightUnholy || subspec == SubSpecs.PaladinRetribution || subspec == SubSpecs.WarriorArms || subspec == SubSpecs.WarriorFury))
                        {
                            yield return Slots.MainHand;
                            if (subspec == SubSpecs.WarriorFury)
                            {
                                yield return Slots.OffHand;
                            }
                        }
                        if ((item.Stats.ContainsKey(WowStats.Agility) || item.Id == 167864|| allowWrongStatWeapons) && (subspec == SubSpecs.DruidFeral || subspec == SubSpecs.DruidGuardian || subspec == SubSpecs.HunterSurvival || subspec == SubSpecs.MonkBrewmaster))
                        {
                            yield return Slots.MainHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Intellect) || item.Id == 167864|| allowWrongStatWeapons) && (subspec == SubSpecs.DruidBalance || subspec == SubSpecs.DruidRestoration || subspec == SubSpecs.MonkMistweaver || subspec == SubSpecs.PaladinHoly))
                        {
                            yield return Slots.MainHand;
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Staff)
                    {
                        // Intellect staves go to any IsCaster spec except PaladinHoly, which is
                        // left out of this list.
                        if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && subspec.IsCaster() && subspec != SubSpecs.PaladinHoly)
                        {
                            yield return Slots.MainHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidFeral || subspec == SubSpecs.DruidGuardian || subspec == SubSpecs.HunterSurvival || subspec == SubSpecs.MonkBrewmaster))
                        {
                            yield return Slots.MainHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.WarriorArms || subspec == SubSpecs.WarriorFury))
                        {
                            yield return Slots.MainHand;
                            if (subspec == SubSpecs.WarriorFury)
                            {
                                yield return Slots.OffHand;
                            }
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Fist)
                    {
                        // Agility fists go to both hands for any Demon Hunter spec, Windwalker,
                        // Outlaw and Enhancement. Strength fists go only to WarriorProtection, and
                        // only in the main hand.
                        if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidBalance || subspec == SubSpecs.DruidRestoration || subspec == SubSpecs.MonkMistweaver || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                        {
                            yield return Slots.MainHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (cls == Classes.DemonHunter || subspec == SubSpecs.MonkWindwalker || subspec == SubSpecs.RogueOutlaw || subspec == SubSpecs.ShamanEnhancement))
                        {
                            yield return Slots.MainHand;
                            yield return Slots.OffHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && subspec == SubSpecs.WarriorProtection)
                        {
                            yield return Slots.MainHand;
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Axe)
                    {
                        // Axes, maces and swords all split on subclass. Two-handed ones go to
                        // two-hand specs, with an extra OffHand for Fury. One-handed ones give
                        // OffHand to DeathKnightFrost and agility dual wielders, while the
                        // protection specs get MainHand only.
                        if (item.Subclass == ItemSubclasses.TwoHand)
                        {
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.PaladinHoly || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && subspec == SubSpecs.HunterSurvival)
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightBlood || subspec == SubSpecs.DeathKnightUnholy || subspec == SubSpecs.PaladinRetribution || subspec == SubSpecs.WarriorArms || subspec == SubSpecs.WarriorFury))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.WarriorFury)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                        else
                        {
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.MonkMistweaver || subspec == SubSpecs.PaladinHoly || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (cls == Classes.DemonHunter || subspec == SubSpecs.MonkWindwalker || subspec == SubSpecs.RogueOutlaw || subspec == SubSpecs.ShamanEnhancement))
                            {
                                yield return Slots.MainHand;
                                yield return Slots.OffHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightFrost || subspec == SubSpecs.PaladinProtection || subspec == SubSpecs.WarriorProtection))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.DeathKnightFrost)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Mace)
                    {
                        if (item.Subclass == ItemSubclasses.TwoHand)
                        {
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidBalance || subspec == SubSpecs.DruidRestoration || subspec == SubSpecs.PaladinHoly || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidFeral || subspec == SubSpecs.DruidGuardian || subspec == SubSpecs.HunterSurvival))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightBlood || subspec == SubSpecs.DeathKnightUnholy || subspec == SubSpecs.PaladinRetribution || subspec == SubSpecs.WarriorArms || subspec == SubSpecs.WarriorFury))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.WarriorFury)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                        else
                        {
                            // One-handed Intellect maces include every Priest spec through the
                            // class test, alongside the listed druid, monk, paladin and shaman
                            // specs.
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidBalance || subspec == SubSpecs.DruidRestoration || subspec == SubSpecs.MonkMistweaver || subspec == SubSpecs.PaladinHoly || cls == Classes.Priest || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (subspec == SubSpecs.MonkWindwalker || subspec == SubSpecs.RogueOutlaw || subspec == SubSpecs.ShamanEnhancement))
                            {
                                yield return Slots.MainHand;
                                yield return Slots.OffHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightFrost || subspec == SubSpecs.PaladinProtection || subspec == SubSpecs.WarriorProtection))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.DeathKnightFrost)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Sword)
                    {
                        if (item.Subclass == ItemSubclasses.TwoHand)
                        {
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && subspec == SubSpecs.PaladinHoly)
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && subspec == SubSpecs.HunterSurvival)
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightBlood || subspec == SubSpecs.DeathKnightUnholy || subspec == SubSpecs.PaladinRetribution || subspec == SubSpecs.WarriorArms || subspec == SubSpecs.WarriorFury))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.WarriorFury)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                        else
                        {
                            if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (cls == Classes.Mage || subspec == SubSpecs.MonkMistweaver || subspec == SubSpecs.PaladinHoly || cls == Classes.Warlock))
                            {
                                yield return Slots.MainHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons) && (cls == Classes.DemonHunter || subspec == SubSpecs.MonkWindwalker || subspec == SubSpecs.RogueOutlaw))
                            {
                                yield return Slots.MainHand;
                                yield return Slots.OffHand;
                            }
                            if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.DeathKnightFrost || subspec == SubSpecs.PaladinProtection || subspec == SubSpecs.WarriorProtection))
                            {
                                yield return Slots.MainHand;
                                if (subspec == SubSpecs.DeathKnightFrost)
                                {
                                    yield return Slots.OffHand;
                                }
                            }
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Dagger)
                    {
                        if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.DruidBalance || subspec == SubSpecs.DruidRestoration || cls == Classes.Mage || cls == Classes.Priest || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration || cls == Classes.Warlock))
                        {
                            yield return Slots.MainHand;
                        }
                        // Agility daggers give both hands to Assassination and Subtlety, only the
                        // off hand to Outlaw, and nothing to any other agility spec.
                        if ((item.Stats.ContainsKey(WowStats.Agility) || allowWrongStatWeapons))
                        {
                            if (subspec == SubSpecs.RogueAssassination || subspec == SubSpecs.RogueSubtlety)
                            {
                                yield return Slots.MainHand;
                                yield return Slots.OffHand;
                            }
                            if (subspec == SubSpecs.RogueOutlaw)
                            {
                                yield return Slots.OffHand;
                            }
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Warglaive && cls == Classes.DemonHunter)
                    {
                        // Warglaives check only that the class is Demon Hunter, with no stat test,
                        // and always fill both hands.
                        yield return Slots.MainHand;
                        yield return Slots.OffHand;
                    }
                    else if (item.WeaponType == WeaponTypes.OffHand)
                    {
                        // Mirrors the non-weapon branch: an off-hand held item counted as a weapon
                        // goes to IsCaster specs with no stat check.
                        if (subspec.IsCaster())
                        {
                            yield return Slots.OffHand;
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Shield)
                    {
                        if ((item.Stats.ContainsKey(WowStats.Intellect) || allowWrongStatWeapons) && (subspec == SubSpecs.PaladinHoly || subspec == SubSpecs.ShamanElemental || subspec == SubSpecs.ShamanRestoration))
                        {
                            yield return Slots.OffHand;
                        }
                        if ((item.Stats.ContainsKey(WowStats.Strength) || allowWrongStatWeapons) && (subspec == SubSpecs.PaladinProtection || subspec == SubSpecs.WarriorProtection))
                        {
                            yield return Slots.OffHand;
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Wand)
                    {
                        // Wands have no stat check and fill only the main hand for Mage, Priest
                        // and Warlock.
                        if (cls == Classes.Mage || cls == Classes.Priest || cls == Classes.Warlock)
                        {
                            yield return Slots.MainHand;
                        }
                    }
                    else if (item.WeaponType == WeaponTypes.Bow || item.WeaponType == WeaponTypes.Gun || item.WeaponType == WeaponTypes.Crossbow)
                    {
                        // Bows, guns and crossbows go only to BM and Marksmanship; Survival gets
                        // nothing from them.
                        if (subspec == SubSpecs.HunterBeastMastery || subspec == SubSpecs.HunterMarksmanship)
                        {
                            yield return Slots.MainHand;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 1.15 raised to (to - from)/15. For example, from 340 to 355 gives 1.15, and from
        /// 355 to 340 gives 1/1.15 ≈ 0.8696; fractional steps scale smoothly.
        /// </summary>
        public static double ScaleCoefficient(int from, int to)
        {
            // An item level of 0 at either end is treated as unknown and leaves amounts unscaled.
            if (from == 0 || to == 0 || from == to) return 1;
            return 1.0 / Math.Pow(1.15, (from - to) / 15.0);
        }

        /// <summary>
        /// Socket-side rules come first. A Prismatic socket accepts anything, even a null gem; a
        /// None socket accepts nothing. Only then is a null gem rejected and the colour compared.
        /// </summary>
        public static bool IsMatch(this Item gem, GemColors socketColor)
        {
            if (socketColor == GemColors.Prismatic) return true;
            if (socketColor == GemColors.None) return false;
            if (gem == null) return false;
            return gem.Color.IsMatch(socketColor);
        }
        /// <summary>
        /// A Prismatic gem colour matches every socket, even None when this overload is called
        /// directly. Orange fits Red or Yellow sockets, Purple fits Red or Blue, and Green fits
        /// Yellow or Blue. Meta, Cogwheel and ShaTouched each match only themselves.
        /// </summary>
        public static bool IsMatch(this GemColors gemColor, GemColors socketColor)
        {
            if (gemColor == GemColors.Prismatic) return true;
            if (gemColor == GemColors.None) return false;

            switch (socketColor)
            {
                case GemColors.Red:
                    return gemColor == GemColors.Red || gemColor == GemColors.Orange || gemColor == GemColors.Purple;
                case GemColors.Yellow:
                    return gemColor == GemColors.Yellow || gemColor == GemColors.Orange || gemColor == GemColors.Green;
                case GemColors.Blue:
                    return gemColor == GemColors.Blue || gemColor == GemColors.Green || gemColor == GemColors.Purple;
                case GemColors.Meta:
                    return gemColor == GemColors.Meta;
                case GemColors.Cogwheel:
                    return gemColor == GemColors.Cogwheel;
                case GemColors.ShaTouched:
                    return gemColor == GemColors.ShaTouched;
                case GemColors.Prismatic:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps upgrade ids to upgrade step counts; several ids share a count, and each group
        /// restarts at 0 or 1. Keys 00 and 01 are ordinary decimal literals for 0 and 1. Ids
        /// missing from the table throw on indexer lookup, so callers need TryGetValue for unknown
        /// ids.
        /// </summary>
        public static readonly Dictionary<int, int> UpgradeIdToLevel = new Dictionary<int, int>
        {
            { 00, 0 },
            { 01, 1 },

            { 373, 1 },
            { 374, 2 },

            { 375, 1 },
            { 376, 2 },
            { 377, 3 },

            { 378, 1 },

            { 379, 1 },
            { 380, 2 },


            { 445, 0 },
            { 446, 1 },
            { 447, 2 },

            { 451, 0 },
            { 452, 1 },

            { 453, 0 },
            { 454, 1 },
            { 455, 2 },

            { 456, 0 },
            { 457, 1 },

            { 458, 0 },
            { 459, 1 },
            { 460, 2 },
            { 461, 3 },
            { 462, 4 },

            { 465, 0 },
            { 466, 1 },
            { 467, 2 },

            { 468, 0 },
            { 469, 1 },
            { 470, 2 },
            { 471, 3 },
            { 472, 4 },

            { 476, 0 },

            { 479, 0 },

            { 491, 0 },
            { 492, 1 },
            { 493, 2 },
            { 494, 0 },
            { 495, 1 },
            { 496, 2 },
            { 497, 3 },
            { 498, 4 },
            { 504, 3 },
            { 505, 4 },
            { 506, 5 },
            { 507, 6 },

            { 529, 0 },
            { 530, 1 },
            { 531, 2 },
        };

        /// <summary>
        /// Three Azerite spell ids, each with two stats. A negative amount is read by
        /// FlattenAzeriteStaticStats as a rating to scale with its sign removed. In each entry the
        /// first stat's magnitude is exactly twice the second: 0.222856 = 2 × 0.111428.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<WowStats, double>> AzeriteStaticStats = new Dictionary<int, Dictionary<WowStats, double>>
        {
            { 264108, new Dictionary<WowStats, double>
            {
                { WowStats.Mastery, -0.222856 },
                { WowStats.Leech, -0.111428 },
            } },
            { 267665, new Dictionary<WowStats, double>
            {
                { WowStats.Haste, -0.222856 },
                { WowStats.Avoidance, -0.111428 },
            } },
            { 267879, new Dictionary<WowStats, double>
            {
                { WowStats.Versatility, -0.222856 },
                { WowStats.MovementSpeed, -0.111428 },
            } }
        };

        /// <summary>
        /// Builds a new lookup on each call without touching AzeriteStaticStats. For each spell and
        /// stat it fills 31 amounts for item levels 275 to 425 in steps of 5, so index i stands for
        /// level 275 + 5i; item level 340 is index 13. Non-negative amounts go through
        /// rawRepo.ScaleTrinket, and negative ones through ScaleTrinketRating with the Trinket1
        /// slot.
        /// </summary>
        public static Dictionary<int, Dictionary<WowStats, double[]>> FlattenAzeriteStaticStats(IRawDataRepository rawRepo)
        {
            var MINIMUM_TRINKET_ITEM_LEVEL = 275;
            var ret = new Dictionary<int, Dictionary<WowStats, double[]>>();
            // 31 entries cover 275 + 5×30 = 425 as the highest item level.
            var itemlevelCount = 31;
            foreach (var kvp in AzeriteStaticStats)
            {
                ret[kvp.Key] = new Dictionary<WowStats, double[]>();
                foreach (var ikvp in kvp.Value)
                {
                    var trueamount = ikvp.Value;
                    var amount = ret[kvp.Key][ikvp.Key] = new double[itemlevelCount];
                    for (var i = 0; i < amount.Length; i++)
                    {
                        // The sign of the stored amount picks the scaling path: in the table as
                        // given every value is negative, so each one goes through
                        // ScaleTrinketRating with its magnitude.
                        if (trueamount >= 0)
                            amount[i] = rawRepo.ScaleTrinket(MINIMUM_TRINKET_ITEM_LEVEL + i * 5, trueamount);
                        else
                            amount[i] = rawRepo.ScaleTrinketRating(MINIMUM_TRINKET_ITEM_LEVEL + i * 5, -trueamount, Slots.Trinket1);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the second artifact id for the subspecs that have one. Each id returned here
        /// also appears in ItemIds.Artifacts, mapped to the same spec. Subspecs with a single
        /// artifact id, such as DeathKnightBlood, get 0.
        /// </summary>
        public static int OtherArtifactItemId(SubSpecs subspec)
        {
            switch (subspec)
            {
                case SubSpecs.DeathKnightFrost: return 128293;
                case SubSpecs.DemonHunterHavoc: return 127830;
                case SubSpecs.DemonHunterVengeance: return 128831;
                case SubSpecs.DruidFeral: return 128859;
                case SubSpecs.DruidGuardian: return 128822;
                case SubSpecs.MageFire: return 133959;
                case SubSpecs.MonkWindwalker: return 133948;
                case SubSpecs.PaladinProtection: return 128867;
                case SubSpecs.PriestShadow: return 133958;
                case SubSpecs.RogueAssassination: return 128869;
                case SubSpecs.RogueOutlaw: return 134552;
                case SubSpecs.RogueSubtlety: return 128479;
                case SubSpecs.ShamanElemental: return 128936;
                case SubSpecs.ShamanEnhancement: return 128873;
                case SubSpecs.ShamanRestoration: return 128934;
                case SubSpecs.WarlockDemonology: return 137246;
                case SubSpecs.WarriorFury: return 134553;
                case SubSpecs.WarriorProtection: return 128288;
                default: return 0;
            }
        }

        public static class SpellIds
        {
            public const int ArchiveOfTheTitans = 280555;
            public const int LaserMatrix = 280559;
            /// <summary>
            /// Spell ids are tested by set membership; the set has four entries.
            /// </summary>
            public static readonly HashSet<int> NonLinearAzerites = new HashSet<int>
            {
                273521,
                276021,
                278738,
                272911,
            };
        }
        /// <summary>
        /// Item id constants grouped under one nested class; GetItemRelevantSlots reads Artifacts
        /// from here.
        /// </summary>
        public static class ItemIds
        {
            public const int HeartOfAzeroth = 158075;
            public const int VeiledCrystal = 152877;
            public const int UmbraShard = 152876;
            public const int ShadowDust = 152875;
            public const int Expulsom = 152668;
            public const int RoyalQuartz = 154125;
            public const int Laribole = 154124;
            public const int Amberblaze = 154123;
            public const int TidalAmethyst = 154122;
            public const int ScarletDiamond = 154121;
            public const int Owlseye = 154120;
            public const int KrakensEye = 153706;
            public const int Kyanite = 153705;
            public const int Viridium = 153704;
            public const int Solstone = 153703;
            public const int Kubiline = 153702;
            public const int Rubellite = 153701;
            public const int GoldenBeryl = 153700;
            /// <summary>
            /// Holds three gem item ids that are tested by membership, separate from the named gem
            /// constants above.
            /// </summary>
            public static readonly HashSet<int> JcGems = new HashSet<int>
            {
                153707, 153708, 153709
            };
            public static readonly HashSet<int> UnscaledItems = new HashSet<int>
            {
            };
            public static readonly HashSet<int> NotStatTrinkets = new HashSet<int>
            {
            };
            /// <summary>
            /// The first block gives one id for each of the 36 specs, and the second block adds the
            /// extra ids that OtherArtifactItemId returns. Several ids therefore map to one spec,
            /// and GetItemRelevantSlots only checks that the spec an id maps to matches the
            /// subspec.
            /// </summary>
            public static readonly Dictionary<int, Specs> Artifacts = new Dictionary<int, Specs>
            {
                { 128402, Specs.DeathKnightBlood },
                { 128292, Specs.DeathKnightFrost },
                { 128403, Specs.DeathKnightUnholy },
                { 127829, Specs.DemonHunterHavoc },
                { 128832, Specs.DemonHunterVengeance },
                { 128858, Specs.DruidBalance },
                { 128860, Specs.DruidFeral },
                { 128821, Specs.DruidGuardian },
                { 128306, Specs.DruidRestoration },
                { 128861, Specs.HunterBeastMastery },
                { 128826, Specs.HunterMarksmanship },
                { 128808, Specs.HunterSurvival },
                { 127857, Specs.MageArcane },
                { 128820, Specs.MageFire },
                { 128862, Specs.MageFrost },
                { 128938, Specs.MonkBrewmaster },
                { 128937, Specs.MonkMistweaver },
                { 128940, Specs.MonkWindwalker },
                { 128823, Specs.PaladinHoly },
                { 128866, Specs.PaladinProtection },
                { 120978, Specs.PaladinRetribution },
                { 128868, Specs.PriestDiscipline },
                { 128825, Specs.PriestHoly },
                { 128827, Specs.PriestShadow },
                { 128870, Specs.RogueAssassination },
                { 128872, Specs.RogueOutlaw },
                { 128476, Specs.RogueSubtlety },
                { 128935, Specs.ShamanElemental },
                { 128819, Specs.ShamanEnhancement },
                { 128911, Specs.ShamanRestoration },
                { 128942, Specs.WarlockAffliction },
                { 128943, Specs.WarlockDemonology },
                { 128941, Specs.WarlockDestruction },
                { 128910, Specs.WarriorArms },
                { 128908, Specs.WarriorFury },
                { 128289, Specs.WarriorProtection },

                { 128293, Specs.DeathKnightFrost },
                { 127830, Specs.DemonHunterHavoc },
                { 128831, Specs.DemonHunterVengeance },
                { 128859, Specs.DruidFeral },
                { 128822, Specs.DruidGuardian },
                { 133959, Specs.MageFire },
                { 133948, Specs.MonkWindwalker },
                { 128867, Specs.PaladinProtection },
                { 133958, Specs.PriestShadow },
                { 128869, Specs.RogueAssassination },
                { 134552, Specs.RogueOutlaw },
                { 128479, Specs.RogueSubtlety },
                { 128936, Specs.ShamanElemental },
                { 128873, Specs.ShamanEnhancement },
                { 128934, Specs.ShamanRestoration },
                { 137246, Specs.WarlockDemonology },
                { 134553, Specs.WarriorFury },
                {128288, Specs.WarriorProtection},
            };
            /// <summary>
            /// Four sets of five item ids each, grouped as their names show; HashSet membership
            /// ignores the order in which they are listed.
            /// </summary>
            public static readonly HashSet<int> LegendaryRing640 = new HashSet<int>
            {
                118292, 118293, 118294, 118290, 118291
            };
            public static readonly HashSet<int> LegendaryRing680 = new HashSet<int>
            {
                118295, 118299, 118296, 118297, 118298
            };
            public static readonly HashSet<int> LegendaryRing690 = new HashSet<int>
            {
                118302, 118303, 118300, 118304, 118301
            };
            public static readonly HashSet<int> LegendaryRing710 = new HashSet<int>
            {
                118309, 118308, 118307, 118306, 118305
            };
        }
    }
}
