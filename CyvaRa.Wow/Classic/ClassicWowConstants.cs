/*
 * Holds the fixed game data for a level-60 Classic character model: item-level and profession
 * limits, spec groupings by role and by shield or dual-wield use, race and class stat tables,
 * talent stat modifiers, and dungeon, raid and boss names. Stat modifiers are split by
 * WowStatCombineTypes into Add and Multiply tables, keyed by race, or by class and zero-based
 * talent index, alongside per-class base stats. Zone keys such as "molten-core" link the ordered
 * zone arrays, the two name maps and the boss lists. Apart from the two zone-name predicates,
 * everything is data built once during type initialization, and no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// All members are const or static readonly, so nothing has to be created or called before use.
    /// Const values are copied into each caller when it compiles, so a change to one reaches
    /// callers only after they are rebuilt; the static readonly collections are read at run time. A
    /// key written twice in any Dictionary initializer here makes Add throw during type
    /// initialization, so the first use of the class fails with TypeInitializationException, while
    /// a repeated HashSet entry is silently dropped. The item-level limits keep the order 1 ≤ 30 ≤
    /// 100.
    /// </summary>
    public static class ClassicWowConstants
    {
        // Make it so you can't simply generate an ilvl 1 in order to mimic player specs
        // and win. All bibs MUST be an ilvl of at least 1. If an ilvl 10 is compared to the
        // ilvl 1, an ilvl 1 will be generated and compared to the seed bib.
        public const int MIN_BIB_ILVL = 1;

        // Strats need to be at least ilvl 30. Nobody really needs to grab a strat
        // at ilvl 10.
        public const int MIN_STRAT_ILVL = 30;

        // Cap item level at 100
        public const int ITEM_LEVEL_CAP = 100;

        // Player level is always 60
        public const int PlayerLevel = 60;

        // Player's profession skill cap
        public const int PROFESSION_MAX = 300;

        // Generic realm name
        public const string GENERIC_REALM = "Special Classic Land";

        // The version of Strat code generation logic that generates and parses live strat codes. This won't count
        // for WhatIf strat codes.
        // The expectation is that at any time, the version for LiveClassicWow is updated, this version updated as well.
        public const int STRAT_CODE_VERSION = 1;

        // Release phases scale item level
        public const ClassicReleasePhases RELEASE_PHASE = ClassicReleasePhases.Phase3;

        /// <summary>
        /// Computed once, during type initialization, by calling TrEnum.GetLength for the
        /// ClassicWowStats enum, so each later read returns the stored number without calling it
        /// again. It is the only field in this class that gets its value from a method call; every
        /// other field is literal data. If that call throws, the exception surfaces as a
        /// TypeInitializationException the first time any static member of the class is touched,
        /// not just this field.
        /// </summary>
        public static readonly int STAT_COUNT = TrEnum.GetLength<ClassicWowStats>();

        /// <summary>
        /// TankSpecs, HealerSpecs, SpellDpsSpecs and PhysicalDpsSpecs hold 3, 5, 9 and 11 specs.
        /// Checked against AllSpecs, each of its 28 entries sits in exactly one of them, so a
        /// spec's role can be found by testing the four sets in turn, and exactly one test
        /// succeeds. HashSet gives constant-time Contains but no defined enumeration order, so code
        /// that needs a stable order should walk AllSpecs and test membership here.
        /// </summary>
        public static readonly HashSet<SubSpecs> TankSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidGuardian,
            SubSpecs.PaladinProtection,
            SubSpecs.WarriorProtection,
        };

        /// <summary>
        /// Five specs from four classes, with Priest supplying two (Discipline and Holy), so a
        /// mapping from class to healer spec cannot assume one per class. Priest Shadow is in
        /// SpellDpsSpecs instead, and Paladin Holy is the only Paladin spec here. Membership is by
        /// exact enum value, so a value added to SubSpecs belongs to no role set until it is listed
        /// in one of them.
        /// </summary>
        public static readonly HashSet<SubSpecs> HealerSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidRestoration,
            SubSpecs.PaladinHoly,
            SubSpecs.PriestDiscipline,
            SubSpecs.PriestHoly,
            SubSpecs.ShamanRestoration,
        };

        /// <summary>
        /// Nine specs: all three Mage and all three Warlock specs plus Druid Balance, Priest Shadow
        /// and Shaman Elemental. The role sets are independent of the equipment sets, so Shaman
        /// Elemental is also in ShieldSpecs; knowing a spec's role says nothing about whether it
        /// carries a shield or a second weapon.
        /// </summary>
        public static readonly HashSet<SubSpecs> SpellDpsSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidBalance,
            SubSpecs.MageArcane,
            SubSpecs.MageFire,
            SubSpecs.MageFrost,
            SubSpecs.PriestShadow,
            SubSpecs.ShamanElemental,
            SubSpecs.WarlockAffliction,
            SubSpecs.WarlockDemonology,
            SubSpecs.WarlockDestruction,
        };

        /// <summary>
        /// Eleven specs from six classes, the largest role set. Every spec here except the three
        /// Hunter specs is also in MeleeSpecs, so a spec found in this set but not in MeleeSpecs is
        /// always a Hunter spec with the sets as written. Druid Feral is the only Druid spec here,
        /// while Druid Guardian counts as a tank.
        /// </summary>
        public static readonly HashSet<SubSpecs> PhysicalDpsSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidFeral,
            SubSpecs.HunterBeastMastery,
            SubSpecs.HunterMarksmanship,
            SubSpecs.HunterSurvival,
            SubSpecs.PaladinRetribution,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanEnhancement,
            SubSpecs.WarriorArms,
            SubSpecs.WarriorFury,
        };

        /// <summary>
        /// Equals TankSpecs combined with PhysicalDpsSpecs, less the three Hunter specs: 3 + 11 − 3
        /// = 11 entries. It is written out, not computed from those sets, so a spec added to
        /// TankSpecs or PhysicalDpsSpecs does not appear here unless it is also typed in; that
        /// relation holds only while both lists are edited together. No healer or spell damage spec
        /// is included.
        /// </summary>
        public static readonly HashSet<SubSpecs> MeleeSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidGuardian,
            SubSpecs.PaladinProtection,
            SubSpecs.WarriorProtection,
            SubSpecs.DruidFeral,
            SubSpecs.PaladinRetribution,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanEnhancement,
            SubSpecs.WarriorArms,
            SubSpecs.WarriorFury,
        };

        /// <summary>
        /// Four specs across Paladin, Shaman and Warrior. None of them is in DualWieldSpecs, so no
        /// spec is marked for both a shield and a second weapon. Shaman Enhancement is absent here
        /// and listed in DualWieldSpecs instead, which means weapon-slot rules for one class depend
        /// on the spec, not the class.
        /// </summary>
        public static readonly HashSet<SubSpecs> ShieldSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.PaladinProtection,
            SubSpecs.ShamanElemental,
            SubSpecs.ShamanRestoration,
            SubSpecs.WarriorProtection,
        };

        /// <summary>
        /// Eight specs: all three Hunter and all three Rogue specs, Shaman Enhancement and Warrior
        /// Fury. Membership is per spec, never per class: Warrior's three specs fall one each into
        /// this set (Fury), ShieldSpecs (Protection) and neither (Arms), and Shaman's are split
        /// between this set and ShieldSpecs, so a class-level check would give the wrong answer for
        /// both classes.
        /// </summary>
        public static readonly HashSet<SubSpecs> DualWieldSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.HunterBeastMastery,
            SubSpecs.HunterMarksmanship,
            SubSpecs.HunterSurvival,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanEnhancement,
            SubSpecs.WarriorFury,
        };

        /// <summary>
        /// Unlike the sets above this is a List, so it keeps insertion order and can be indexed: 28
        /// specs grouped by class in alphabetical class order and alphabetical within each class,
        /// from Druid Balance at index 0 to Warrior Protection at index 27. Any code that stores or
        /// transmits a position in this list depends on that order, so inserting a spec in the
        /// middle shifts the index of every entry after it.
        /// </summary>
        public static readonly List<SubSpecs> AllSpecs = new List<SubSpecs>
        {
            SubSpecs.DruidBalance,
            SubSpecs.DruidFeral,
            SubSpecs.DruidGuardian,
            SubSpecs.DruidRestoration,
            SubSpecs.HunterBeastMastery,
            SubSpecs.HunterMarksmanship,
            SubSpecs.HunterSurvival,
            SubSpecs.MageArcane,
            SubSpecs.MageFire,
            SubSpecs.MageFrost,
            SubSpecs.PaladinHoly,
            SubSpecs.PaladinProtection,
            SubSpecs.PaladinRetribution,
            SubSpecs.PriestDiscipline,
            SubSpecs.PriestHoly,
            SubSpecs.PriestShadow,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanElemental,
            SubSpecs.ShamanEnhancement,
            SubSpecs.ShamanRestoration,
            SubSpecs.WarlockAffliction,
            SubSpecs.WarlockDemonology,
            SubSpecs.WarlockDestruction,
            SubSpecs.WarriorArms,
            SubSpecs.WarriorFury,
            SubSpecs.WarriorProtection,
        };

        /// <summary>
        /// Nine entries: Races.None first, then the eight playable races in alphabetical order.
        /// None has no row in RaceBuffs, so code going from this list into RaceBuffs has to skip it
        /// or use TryGetValue, since the Dictionary indexer throws KeyNotFoundException for an
        /// absent key. Because None sits at index 0, each real race's index here is one more than
        /// its place in the alphabetical run.
        /// </summary>
        public static readonly List<Races> AvailableRaces = new List<Races>
        {
            Races.None,
            Races.Dwarf,
            Races.Gnome,
            Races.Human,
            Races.NightElf,
            Races.Orc,
            Races.Tauren,
            Races.Troll,
            Races.Undead,
        };

        /// <summary>
        /// Thirteen entries: ProfessionTypes.None at index 0, then twelve professions in
        /// alphabetical order, gathering and crafting mixed together. Nothing here stores a skill
        /// value per profession; the one shared ceiling is PROFESSION_MAX, 300, which applies
        /// equally to every entry.
        /// </summary>
        public static readonly List<ProfessionTypes> AvailableProfessions = new List<ProfessionTypes>
        {
            ProfessionTypes.None,
            ProfessionTypes.Alchemy,
            ProfessionTypes.Blacksmithing,
            ProfessionTypes.Cooking,
            ProfessionTypes.Enchanting,
            ProfessionTypes.Engineering,
            ProfessionTypes.FirstAid,
            ProfessionTypes.Fishing,
            ProfessionTypes.Herbalism,
            ProfessionTypes.Leatherworking,
            ProfessionTypes.Mining,
            ProfessionTypes.Skinning,
            ProfessionTypes.Tailoring,
        };

        /// <summary>
        /// Three levels: race, then WowStatCombineTypes, then stat to amount. Each of the eight
        /// races listed has both an Add and a Multiply entry, even when the Multiply table is
        /// empty, so for a listed race a lookup by combine type always finds a table and only the
        /// stat lookup can miss. Add amounts are whole numbers and may be negative (Dwarf Agility
        /// −4); Multiply amounts are written as fractions such as 0.05, not as factors such as
        /// 1.05. One stat can appear under both kinds, as Gnome Intellect does with +3 and 0.05.
        /// </summary>
        public static readonly Dictionary<Races, Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>> RaceBuffs = new Dictionary<Races, Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>>
        {
            {
                Races.Dwarf,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Dwarf stats
                            { ClassicWowStats.Strength, 2 },
                            { ClassicWowStats.Agility, -4 },
                            { ClassicWowStats.Intellect, -1 },
                            { ClassicWowStats.Stamina, 3 },
                            { ClassicWowStats.Spirit, -1 },
                            { ClassicWowStats.FrostResistance, 10 },

                            // Dwarf racials
                            { ClassicWowStats.Gun, 5 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                        }
                    },
                }
            },
            {
                Races.Gnome,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Gnome stats
                            { ClassicWowStats.Strength, -5 },
                            { ClassicWowStats.Agility, 3 },
                            { ClassicWowStats.Intellect, 3 },
                            { ClassicWowStats.Stamina, -1 },
                            { ClassicWowStats.ArcaneResistance, 10 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Gnome stats
                            { ClassicWowStats.Intellect, 0.05 },
                        }
                    },
                }
            },
            {
                Races.Human,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Human racials
                            { ClassicWowStats.Mace, 5 },
                            { ClassicWowStats.Mace2h, 5 },
                            { ClassicWowStats.Sword, 5 },
                            { ClassicWowStats.Sword2h, 5 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Human stats
                            { ClassicWowStats.Spirit, 0.05 },
                        }
                    },
                }
            },
            {
                Races.NightElf,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // NightElf stats
                            { ClassicWowStats.Strength, -3 },
                            { ClassicWowStats.Agility, 5 },
                            { ClassicWowStats.Stamina, -1 },
                            { ClassicWowStats.NatureResistance, 10 },

                            // NightElf racials
                            { ClassicWowStats.Dodge, 1 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                        }
                    },
                }
            },
            {
                Races.Orc,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Orc stats
                            { ClassicWowStats.Strength, 3 },
                            { ClassicWowStats.Agility, -3 },
                            { ClassicWowStats.Intellect, -3 },
                            { ClassicWowStats.Stamina, 1 },
                            { ClassicWowStats.Spirit, 3 },

                            // Orc racials
                            { ClassicWowStats.Axe, 5 },
                            { ClassicWowStats.Axe2h, 5 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                        }
                    },
                }
            },
            {
                Races.Tauren,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Tauren stats
                            { ClassicWowStats.Strength, 5 },
                            { ClassicWowStats.Agility, -5 },
                            { ClassicWowStats.Intellect, -5 },
                            { ClassicWowStats.Stamina, 2 },
                            { ClassicWowStats.Spirit, 2 },

                            // Tauren racials
                            { ClassicWowStats.NatureResistance, 10 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                            { ClassicWowStats.Health, 0.05 },
                        }
                    },
                }
            },
            {
                Races.Troll,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Troll stats
                            { ClassicWowStats.Strength, 1 },
                            { ClassicWowStats.Agility, 2 },
                            { ClassicWowStats.Intellect, -4 },
                            { ClassicWowStats.Stamina, 1 },
                            { ClassicWowStats.Spirit, 1 },

                            // Troll racials
                            { ClassicWowStats.Bow, 5 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                        }
                    },
                }
            },
            {
                Races.Undead,
                new Dictionary<WowStatCombineTypes, Dictionary<ClassicWowStats, double>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<ClassicWowStats, double>
                        {
                            // Undead racials
                            { ClassicWowStats.Strength, -1 },
                            { ClassicWowStats.Agility, -2 },
                            { ClassicWowStats.Intellect, -2 },
                            { ClassicWowStats.Stamina, 1 },
                            { ClassicWowStats.Spirit, 5 },
                            { ClassicWowStats.ShadowResistance, 10 },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<ClassicWowStats, double>
                        {
                        }
                    },
                }
            },
        };

        /// <summary>
        /// One table per class for nine classes, each with Strength, Agility, Intellect, Stamina,
        /// Spirit and Health, while other keys vary: Rogue and Warrior have no Mana, Hunter, Rogue
        /// and Warrior have no Dodge, Parry exists only for Paladin, Rogue, Shaman and Warrior, and
        /// Block for those same classes except Rogue. Reading a stat a class lacks through the
        /// indexer throws KeyNotFoundException, while TryGetValue returns false. The values are
        /// fixed for level 60 and take no level input, so changing PlayerLevel leaves them as they
        /// are.
        /// </summary>
        public static readonly Dictionary<Classes, Dictionary<ClassicWowStats, double>> ClassBaseStats = new Dictionary<Classes, Dictionary<ClassicWowStats, double>>
        {
            // Numbers for a level 60 character
            {
                Classes.Druid,
                new Dictionary<ClassicWowStats, double>
                {
                    { ClassicWowStats.Strength, 45 },
                            { ClassicWowStats.Agility, 40 },
                            { ClassicWowStats.Intellect, 80 },
                            { ClassicWowStats.Stamina, 50 },
                            { ClassicWowStats.Spirit, 90 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1483 },
                            { ClassicWowStats.Mana, 1244 },

                            // Resources
                            { ClassicWowStats.Dodge, 0.9 },
                }
            },
            {
                Classes.Hunter,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 35 },
                            { ClassicWowStats.Agility, 105 },
                            { ClassicWowStats.Intellect, 45 },
                            { ClassicWowStats.Stamina, 70 },
                            { ClassicWowStats.Spirit, 50 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1467 },
                            { ClassicWowStats.Mana, 1720 },
                }
            },
            {
                Classes.Mage,
                new Dictionary<ClassicWowStats, double>
                {
                    { ClassicWowStats.Strength, 10 },
                            { ClassicWowStats.Agility, 15 },
                            { ClassicWowStats.Intellect, 105 },
                            { ClassicWowStats.Stamina, 25 },
                            { ClassicWowStats.Spirit, 100 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1360 },
                            { ClassicWowStats.Mana, 1273 },

                            // Resources
                            { ClassicWowStats.Dodge, 3.2 },
                }
            },
            {
                Classes.Paladin,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 85 },
                            { ClassicWowStats.Agility, 45 },
                            { ClassicWowStats.Intellect, 50 },
                            { ClassicWowStats.Stamina, 80 },
                            { ClassicWowStats.Spirit, 55 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1381 },
                            { ClassicWowStats.Mana, 1512 },

                            // Resources
                            { ClassicWowStats.Dodge, 0.7 },
                            { ClassicWowStats.Parry, 5 },
                            { ClassicWowStats.Block, 5 },
                }
            },
            {
                Classes.Priest,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 15 },
                            { ClassicWowStats.Agility, 20 },
                            { ClassicWowStats.Intellect, 100 },
                            { ClassicWowStats.Stamina, 30 },
                            { ClassicWowStats.Spirit, 105 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1387 },
                            { ClassicWowStats.Mana, 1436 },

                            // Resources
                            { ClassicWowStats.Dodge, 3 },
                }
            },
            {
                Classes.Rogue,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 60 },
                            { ClassicWowStats.Agility, 110 },
                            { ClassicWowStats.Intellect, 15 },
                            { ClassicWowStats.Stamina, 55 },
                            { ClassicWowStats.Spirit, 30 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1523 },

                            // Resources
                            { ClassicWowStats.Parry, 5},
                }
            },
            {
                Classes.Shaman,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 65 },
                            { ClassicWowStats.Agility, 35 },
                            { ClassicWowStats.Intellect, 70 },
                            { ClassicWowStats.Stamina, 75 },
                            { ClassicWowStats.Spirit, 80 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1280 },
                            { ClassicWowStats.Mana, 1520 },

                            // Resources
                            { ClassicWowStats.Dodge, 1.7 },
                            { ClassicWowStats.Parry, 5 },
                            { ClassicWowStats.Block, 5 },
                }
            },
            {
                Classes.Warlock,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 25 },
                            { ClassicWowStats.Agility, 30 },
                            { ClassicWowStats.Intellect, 90 },
                            { ClassicWowStats.Stamina, 45 },
                            { ClassicWowStats.Spirit, 100 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1414 },
                            { ClassicWowStats.Mana, 1373 },

                            // Resources
                            { ClassicWowStats.Dodge, 2 },
                }
            },
            {
                Classes.Warrior,
                new Dictionary<ClassicWowStats,double>
                {
                    { ClassicWowStats.Strength, 100 },
                            { ClassicWowStats.Agility, 60 },
                            { ClassicWowStats.Intellect, 10 },
                            { ClassicWowStats.Stamina, 90 },
                            { ClassicWowStats.Spirit, 25 },

                            // Calculated from stats
                            { ClassicWowStats.Health, 1689 },

                            // Resources
                            { ClassicWowStats.Parry, 5},
                            { ClassicWowStats.Block, 5 },
                }
            },
        };

        /// <summary>
        /// All nine classes have an entry, so a lookup by any of them returns a set, possibly
        /// empty, and Contains needs no missing-key check; only Druid's set holds anything. Its
        /// index 25 is the same zero-based talent index that the following ClassTalentStats table
        /// lists for Druid under Add with AttackPowerMelee 0.5, so both tables share one numbering.
        /// ClassTalentStats nests class, combine type, talent index and stat; every class has both
        /// Add and Multiply tables (Warlock's Add is empty), no index appears under both kinds for
        /// one class, and one talent can touch several stats, as Rogue index 31 does with Sword,
        /// Fist and Dagger.
        /// </summary>
        public static readonly Dictionary<Classes, HashSet<int>> TalentScalesWithPlayerLevel = new Dictionary<Classes, HashSet<int>>
        {
            {
                Classes.Druid,
                new HashSet<int>
                {
                    // Predatory Instincts
                    25,
                }
            },

            { Classes.Hunter, new HashSet<int> { } },
            { Classes.Mage, new HashSet<int> { } },
            { Classes.Paladin, new HashSet<int> { } },
            { Classes.Priest, new HashSet<int> { } },
            { Classes.Rogue, new HashSet<int> { } },
            { Classes.Shaman, new HashSet<int> { } },
            { Classes.Warlock, new HashSet<int> { } },
            { Classes.Warrior, new HashSet<int> { } },
        };

        // Talent index (zero based) affects the stats indicated in the dictionary values.
        public static readonly Dictionary<Classes, Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>> ClassTalentStats = new Dictionary<Classes, Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>>
        {
            {
                Classes.Druid,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Balance
                            {
                                15,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrikeSpell, 3 }
                                }
                            },
                            {
                                23,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrike, 2 }
                                }
                            },

                            // Feral
                            {
                                25,
                                // Predatory Instincts
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.AttackPowerMelee, 0.5 },
                                }
                            },
                            {
                                31,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Leader of the pack
                                    { ClassicWowStats.CriticalStrike, 3 },
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Feral
                            {
                                20,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Thick Hide
                                    { ClassicWowStats.Armor, 0.02 },
                                }
                            },

                            // Balance
                            { 30, new Dictionary<ClassicWowStats, double>
                            {
                                { ClassicWowStats.Strength, 0.04 },
                                { ClassicWowStats.Stamina, 0.04 },
                                { ClassicWowStats.Intellect, 0.04 },
                            }},
                        }
                    }
                }
            },
            {
                Classes.Hunter,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Beast Mastery
                            {
                                19,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Barrage
                                    { ClassicWowStats.CriticalStrikeRanged, 1 },
                                }
                            },

                            {
                                29,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Beast Within
                                    { ClassicWowStats.AttackPower, 100 }
                                }
                            },

                            // Marksmanship
                            {
                                40,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Surefooted
                                    { ClassicWowStats.Hit, 1 }
                                }
                            },

                            // Survival
                            {
                                42,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrike, 1 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Beast Mastery
                            {
                                37,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Health, 0.02 },
                                }
                            },

                            // Survival
                            {
                                44,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Survivalist
                                    { ClassicWowStats.Agility, 0.03 },
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Mage,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Arcane
                            {
                                0,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.SpellPenetration, 5 }
                                }
                            },
                            {
                                14,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrikeSpell, 1 }
                                }
                            },
                            {
                                34,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.HitSpell, 2 }
                                }
                            },

                            // Fire
                            {
                                28,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrikeFire, 2 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Arcane
                            {
                                13,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Mana, 0.02 }
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Paladin,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Protection
                            {
                                16,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Hit, 1 }
                                }
                            },
                            {
                                22,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Defense, 2 }
                                }
                            },
                            {
                                33,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Parry, 1 }
                                }
                            },

                            // Retribution
                            {
                                12,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrikeHoly, 1 }
                                }
                            },
                            {
                                35,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrike, 1 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Protection
                            {
                                0,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Strength, 0.02 }
                                }
                            },
                            {
                                1,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Intellect, 0.02 }
                                }
                            },
                            {
                                18,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Armor, 0.02 }
                                }
                            },
                            {
                                21,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.BlockAmount, 0.1 }
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Priest,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Holy
                            {
                                17,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Holy Specialization
                                    { ClassicWowStats.CriticalStrikeHoly, 1 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Holy
                            {
                                11,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Mana, 0.02 }
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Rogue,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Assassination
                            {
                                2,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrike, 1 }
                                }
                            },
                            // Subtlety
                            {
                                17,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Dodge, 1 }
                                }
                            },
                            {
                                19,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Parry, 1 }
                                }
                            },
                            {
                                20,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Short blades specialization
                                    { ClassicWowStats.Hit, 1 }
                                }
                            },
                            // Combat
                            {
                                27,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Maces specialization
                                    { ClassicWowStats.Mace, 1 }
                                }
                            },
                            {
                                31,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Sword specialization
                                    { ClassicWowStats.Sword, 2.51 },
                                    { ClassicWowStats.Fist, 2.51 },
                                    { ClassicWowStats.Dagger, 2.51 },
                                }
                            },
                            {
                                44,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Improved Slice and Dice
                                    { ClassicWowStats.ArmorPenetration, 100 },
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            {
                                49,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.AttackPower, 0.02 }
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Shaman,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Elemental
                            {
                                18,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.CriticalStrike, 1 }
                                }
                            },
                            {
                                36,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Hit, 1 },
                                    { ClassicWowStats.HitSpell, 1 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Elemental
                            {
                                15,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Mana, 0.01 }
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Warlock,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add, new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Destruction
                            {
                                19,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // Demonic Sacrifice
                                    { ClassicWowStats.Stamina, 0.03 },

                                    // Demonic Sacrifice
                                    { ClassicWowStats.Spirit, -0.01 },
                                }
                            },
                        }
                    }
                }
            },
            {
                Classes.Warrior,
                new Dictionary<WowStatCombineTypes, Dictionary<int, Dictionary<ClassicWowStats, double>>>
                {
                    {
                        WowStatCombineTypes.Add,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            // Arms
                            {
                                19,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    // On Critical hit for Mortal Strike, reduces cooldown
                                    { ClassicWowStats.CriticalStrike, 1 }
                                }
                            },
                            {
                                36,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Defense, 2 }
                                }
                            },
                            // Fury
                            {
                                1,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Parry, 1 }
                                }
                            },
                            {
                                35,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Block, 1 }
                                }
                            },
                        }
                    },
                    {
                        WowStatCombineTypes.Multiply,
                        new Dictionary<int, Dictionary<ClassicWowStats, double>>
                        {
                            {
                                38,
                                new Dictionary<ClassicWowStats, double>
                                {
                                    { ClassicWowStats.Armor, 0.02 }
                                }
                            },
                        }
                    }
                }
            },
        };

        /// <summary>
        /// Zone keys are lowercase hyphenated identifiers, and display names are the readable
        /// forms. The two ordered arrays hold 10 dungeon keys and 7 raid keys with none in both,
        /// ZoneKeyToName holds exactly those 17 keys, and ZoneNameToKey is its entry-by-entry
        /// inverse. These collections are written out separately, not derived from one another, so
        /// a zone added or renamed in one must be added to the other map and to one array, or the
        /// predicates below return false for it.
        /// </summary>
        public static class Zones
        {
            /// <summary>
            /// An array that keeps its written order, which enumeration follows; membership tests
            /// against it are linear scans, cheap at ten entries. "stratholme" and
            /// "stratholme-scarlet" count as two separate dungeons, as do the three "dire-maul-"
            /// keys, and each has its own boss list in Bosses.BossesByZoneKey under the same key.
            /// </summary>
            public static readonly string[] DungeonZonesOrdered = new[]
            {
                "atalhakkar",
                "blackrock-depths",
                "lower-blackrock-spire",
                "upper-blackrock-spire",
                "scholomance",
                "stratholme",
                "stratholme-scarlet",
                "dire-maul-east",
                "dire-maul-west",
                "dire-maul-north",
            };

            /// <summary>
            /// Seven raid keys, kept and enumerated in the written order. The two Ahn'Qiraj raids
            /// are told apart only by the numeric suffix, both in the keys "ahnqiraj-20" and
            /// "ahnqiraj-40" and in the display names "Ahn'Qiraj 20" and "Ahn'Qiraj 40", so the
            /// suffix has to be kept whenever a key or name is built or compared.
            /// </summary>
            public static readonly string[] RaidZonesOrdered = new[]
            {
                "zulgurub",
                "onyxia",
                "molten-core",
                "blackwing-lair",
                "ahnqiraj-20",
                "ahnqiraj-40",
                "naxxramas",
            };

            /// <summary>
            /// Turns a zone key into its display name, e.g. "stratholme-scarlet" into "Stratholme
            /// (Scarlet)". Lookups use the default string comparer, which is ordinal and
            /// case-sensitive, so "Molten-Core" finds nothing; every key used elsewhere in this
            /// class is lowercase and matches these exactly. Display names contain spaces,
            /// apostrophes and parentheses, so they cannot stand in for keys.
            /// </summary>
            public static readonly Dictionary<string, string> ZoneKeyToName = new Dictionary<string, string>
            {
                { "zulgurub", "Zul'Gurub" },
                { "onyxia", "Onyxia" },
                { "molten-core", "Molten Core" },
                { "blackwing-lair", "Blackwing Lair" },
                { "ahnqiraj-20", "Ahn'Qiraj 20" },
                { "ahnqiraj-40", "Ahn'Qiraj 40" },
                { "naxxramas", "Naxxramas" },
                { "atalhakkar", "Atal'Hakkar" },
                { "blackrock-depths", "Blackrock Depths" },
                { "lower-blackrock-spire", "Lower Blackrock Spire" },
                { "upper-blackrock-spire", "Upper Blackrock Spire" },
                { "scholomance", "Scholomance" },
                { "stratholme", "Stratholme" },
                { "stratholme-scarlet", "Stratholme (Scarlet)" },
                { "dire-maul-east", "Dire Maul (East)" },
                { "dire-maul-west", "Dire Maul (West)" },
                { "dire-maul-north", "Dire Maul (North)" },
            };

            /// <summary>
            /// Inverse of ZoneKeyToName with the same 17 pairs, and the map both predicates use to
            /// get from a display name to a key. It also compares case-sensitively, so "molten
            /// core" misses, and a key passed in by mistake, such as "scholomance", misses because
            /// the stored name is "Scholomance". Each display name must appear once; a repeated one
            /// would make Dictionary.Add throw while the type initializes.
            /// </summary>
            public static readonly Dictionary<string, string> ZoneNameToKey = new Dictionary<string, string>
            {
                { "Zul'Gurub", "zulgurub" },
                { "Onyxia", "onyxia" },
                { "Molten Core", "molten-core" },
                { "Blackwing Lair", "blackwing-lair" },
                { "Ahn'Qiraj 20", "ahnqiraj-20" },
                { "Ahn'Qiraj 40", "ahnqiraj-40" },
                { "Naxxramas", "naxxramas" },
                { "Atal'Hakkar", "atalhakkar" },
                { "Blackrock Depths", "blackrock-depths" },
                { "Lower Blackrock Spire", "lower-blackrock-spire" },
                { "Upper Blackrock Spire", "upper-blackrock-spire" },
                { "Scholomance", "scholomance" },
                { "Stratholme", "stratholme" },
                { "Stratholme (Scarlet)", "stratholme-scarlet" },
                { "Dire Maul (East)", "dire-maul-east" },
                { "Dire Maul (West)", "dire-maul-west" },
                { "Dire Maul (North)", "dire-maul-north" },
            };

            /// <summary>
            /// Takes a display name, not a key: the name is mapped through ZoneNameToKey and the
            /// resulting key is looked for in DungeonZonesOrdered. "Dire Maul (North)" gives
            /// "dire-maul-north", which is listed, so true; "Molten Core" gives "molten-core",
            /// which is only a raid key, so false; "dire-maul-north" itself is not a display name
            /// and also gives false. Unknown, null and empty names all yield false rather than an
            /// exception.
            /// </summary>
            public static bool IsDungeonZoneName(string name)
            {
                // Needed for null, since Dictionary.TryGetValue throws ArgumentNullException for a
                // null key; an empty string would only miss the lookup, but it is turned away by
                // the same test.
                if (string.IsNullOrEmpty(name))
                {
                    // Null and empty names get the same answer as any other name that is not a
                    // known dungeon.
                    return false;
                }
                // The && short-circuits, so when the name is unknown the scan is skipped and key,
                // left null by TryGetValue, is never used. Contains on the string array is the
                // System.Linq extension using default string equality, so the key has to match an
                // array entry exactly, letter case included.
                return ZoneNameToKey.TryGetValue(name, out var key) && DungeonZonesOrdered.Contains(key);
            }

            /// <summary>
            /// Same steps as IsDungeonZoneName but checked against RaidZonesOrdered. Because the
            /// two arrays share no key, no display name is true for both, and any name outside the
            /// 17 known ones is false for both. "Ahn'Qiraj 20" maps to "ahnqiraj-20", a raid key,
            /// so true; "Ahn'Qiraj" without the size has no entry in ZoneNameToKey and gives false.
            /// </summary>
            public static bool IsRaidZoneName(string name)
            {
                // Keeps a null name away from TryGetValue, which would throw
                // ArgumentNullException; empty strings are turned away by the same test.
                if (string.IsNullOrEmpty(name))
                {
                    // Null or empty counts as not a raid, matching the result for any unrecognised
                    // name.
                    return false;
                }
                // Contains runs only after a successful lookup, so a name can pass the first test
                // and still fail here: every dungeon display name maps to a key that
                // RaidZonesOrdered does not hold.
                return ZoneNameToKey.TryGetValue(name, out var key) && RaidZonesOrdered.Contains(key);
            }
        }

        /// <summary>
        /// Boss display names, kept apart from Zones but linked to it by zone key: BossesByZoneKey
        /// has the same 17 keys as ZoneKeyToName, so reaching a zone's bosses from its display name
        /// takes two lookups, e.g. "Molten Core" through ZoneNameToKey to "molten-core", then to
        /// ten names ending with "Ragnaros". Each array keeps its written order, and lengths run
        /// from one ("onyxia") to fifteen ("naxxramas"). Values are plain display strings, not
        /// keys, and "Onyxia" is both a zone name and a boss name, so a string's meaning depends on
        /// which table it is looked up in.
        /// </summary>
        public static class Bosses
        {
            /// <summary>
            /// Ten bosses tied to no zone key; none of these names appears in any BossesByZoneKey
            /// array, so code that collects bosses zone by zone never reaches them and has to read
            /// this array on its own. Like the zone arrays it is enumerated in its written order.
            /// </summary>
            public static readonly string[] WorldBossesOrdered = new[]
            {
                "Lord Kazzak",
                "Azuregos",
                "Emeriss",
                "Lethon",
                "Taerar",
                "Ysondre",
                "Kormok",
                "Mor Grayhoof",
                "Isalien",
                "Lord Valthalak",
            };

            // Main bosses for each zone.
            public static readonly Dictionary<string, string[]> BossesByZoneKey = new Dictionary<string, string[]>
            {
                { "zulgurub", new[] { "High Priestess Jeklik", "High Priest Venoxis", "High Priestess Mar'li", "High Priest Thekal", "High Priestess Arlokk", "Bloodlord Mandokir", "Jin'do the Hexxer", "Gahz'ranka", "Hakkar", "Gri'lek", "Renataki", "Hazza'rah", "Wushoolay" } },
                { "onyxia", new[] { "Onyxia" } },
                { "molten-core", new[] { "Lucifron", "Magmadar", "Gehennas", "Garr", "Shazzrah", "Baron Geddon", "Sulfuron Harbinger", "Golemagg the Incinerator", "Majordomo Executus", "Ragnaros" } },
                { "blackwing-lair", new[] { "Razorgore the Untamed", "Vaelastrasz the Corrupt", "Broodlord Lashlayer", "Firemaw", "Ebonroc", "Flamegor", "Chromaggus", "Nefarian" } },
                { "ahnqiraj-20", new[] { "Kurinnaxx", "General Rajaxx", "Moam", "Buru the Gorger", "Ayamiss the Hunter", "Ossirian the Unscarred" } },
                { "ahnqiraj-40", new[] { "The Prophet Skeram", "Silithid Royalty", "Battleguard Sartura", "Fankriss the Unyielding", "Viscidus", "Princess Huhuran", "The Twin Emperors", "Ouro", "C'Thun" } },
                { "naxxramas", new[] { "Anub'Rekhan", "Grand Widow Faerlina", "Maexxna", "Noth the Plaguebringer", "Heigan the Unclean", "Loatheb", "Instructor Razuvious", "Gothik the Harvester", "The Four Horsemen", "Patchwerk", "Grobbulus", "Gluth", "Thaddius", "Sapphiron", "Kel'Thuzad" } },
                { "atalhakkar", new[] { "Atal'alarion", "Atal'ai Defenders", "Jammal'an the Prophet", "Weaver", "Hazzas", "Shade of Eranikus", "Avatar of Hakkar" } },
                { "blackrock-depths", new[] { "High Interrogator Gerstahn", "Lord Roccor", "Houndmaster Grebmar", "Ring of the Law", "Fineous Darkvire", "Pyromancer Loregrain", "Bael'Gar", "Lord Incendius", "Warder Stilgiss" } },
                { "lower-blackrock-spire", new[] { "Spirestone Butcher", "Spirestone Battle Lord", "Highlord Omokk", "Shadow Hunter Vosh'gajin", "War Master Voone", "Bannok Grimaxe", "Mother Smolderweb", "Crystal Fang", "Urok Doomhowl", "Quartermaster Zigris", "Halycon", "Gizrul the Slavener", "Overlord Wyrmthalak" } },
                { "upper-blackrock-spire", new[] { "Pyroguard Emberseer", "Solakar Flamewreath", "Goraluk Anvilcrack", "Jed Runewatcher", "Warchief Rend Blackhand", "Gyth", "The Beast", "General Drakkisath" } },
                { "scholomance", new[] { "Kirtonos the Herald", "Jandice Barov", "Rattlegore", "Marduk Blackpool", "Vectus", "Ras Frostwhisper", "Instructor Malicia", "Doctor Theolen Krastinov", "Lorekeeper Polkelt", "The Ravenian", "Lord Alexei Barov", "Lady Illucia Barov", "Darkmaster Gandling" } },
                { "stratholme", new[] { "Magistrate Barthilas", "Stonespine", "Nerub'enkan", "Baroness Anastari", "Maleki the Pallid", "Ramstein the Gorger", "Baron Rivendare" } },
                { "stratholme-scarlet", new[] { "Fras Siabi", "Skul", "Hearthsinger Forresten", "The Unforgiven", "Postmaster Malown", "Timmy the Cruel", "Cannon Master Willey", "Archivist Galford", "Balnazzar" } },
                { "dire-maul-east", new[] { "Lethtendris", "Hydrospawn", "Zevrim Thornhoof", "Alzzin the Wildshaper" } },
                { "dire-maul-west", new[] { "Tendris Warpwood", "Magister Kalendris", "Tsu'zee", "Illyanna Ravenoak", "Immol'thar", "Prince Tortheldrin", "Lord Hel'nurath" } },
                { "dire-maul-north", new[] { "Guard Mol'dar", "Stomper Kreeg", "Guard Fengus", "Guard Slip'kik", "Captain Kromcrush", "King Gordok", "Cho'Rush the Observer", "Gordok Tribute" } },
            };
        }
    }
}
