using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Static lookup tables for the retail game. All fields are static readonly collections, so
    /// the references are fixed but the contents can still be mutated by callers.
    /// </summary>
    public static class WowConstants
    {
        /// <summary>
        /// One 0 per talent tier: no talent chosen in any of the seven tiers.
        /// </summary>
        public const string BLANK_TALENTS = "0000000";

        /// <summary>
        /// A spec may sit in more than one of these role sets, for example PaladinProtection is in
        /// TankSpecs, MeleeSpecs and ShieldSpecs.
        /// </summary>
        public static readonly HashSet<SubSpecs> TankSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DeathKnightBlood,
            SubSpecs.DemonHunterVengeance,
            SubSpecs.DruidGuardian,
            SubSpecs.MonkBrewmaster,
            SubSpecs.PaladinProtection,
            SubSpecs.WarriorProtection,
        };

        public static readonly HashSet<SubSpecs> HealerSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DruidRestoration,
            SubSpecs.MonkMistweaver,
            SubSpecs.PaladinHoly,
            SubSpecs.PriestDiscipline,
            SubSpecs.PriestHoly,
            SubSpecs.ShamanRestoration,
        };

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

        public static readonly HashSet<SubSpecs> PhysicalDpsSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.DeathKnightFrost,
            SubSpecs.DeathKnightUnholy,
            SubSpecs.DemonHunterHavoc,
            SubSpecs.DruidFeral,
            SubSpecs.HunterBeastMastery,
            SubSpecs.HunterMarksmanship,
            SubSpecs.HunterSurvival,
            SubSpecs.MonkWindwalker,
            SubSpecs.PaladinRetribution,
            SubSpecs.RogueAssassination,
            SubSpecs.RogueOutlaw,
            SubSpecs.RogueSubtlety,
            SubSpecs.ShamanEnhancement,
            SubSpecs.WarriorArms,
            SubSpecs.WarriorFury,
        };

        /// <summary>
        /// The tank specs plus the physical damage specs other than Beast Mastery and
        /// Marksmanship, which fight at range.
        /// </summary>
        public static readonly HashSet<SubSpecs> MeleeSpecs = new HashSet<SubSpecs>(
            TankSpecs.Concat(PhysicalDpsSpecs).Where(x => x != SubSpecs.HunterBeastMastery && x != SubSpecs.HunterMarksmanship));

        /// <summary>
        /// Specs that carry a shield in the off hand.
        /// </summary>
        public static readonly HashSet<SubSpecs> ShieldSpecs = new HashSet<SubSpecs>
        {
            SubSpecs.PaladinHoly,
            SubSpecs.PaladinProtection,
            SubSpecs.ShamanElemental,
            SubSpecs.ShamanRestoration,
            SubSpecs.WarriorProtection,
        };

        /// <summary>
        /// Every sub-spec except None, in enum order.
        /// </summary>
        public static readonly List<SubSpecs> AllSpecs = TrEnum.GetValues<SubSpecs>().Where(x => x != SubSpecs.None).ToList();

        /// <summary>
        /// Every stat except None, in enum order. Bit j of a stored stat mask stands for entry j,
        /// so new stats may only be added at the end of WowStats.
        /// </summary>
        public static readonly WowStats[] StatsOrdered = TrEnum.GetValues<WowStats>().Where(x => x != WowStats.None).ToArray();

        /// <summary>
        /// Game scaling multiplier for a spell value at a player level. Scale type 0 means the value
        /// does not scale. The per-level tables of the game are not part of this data set, so
        /// every scale type reads 1 at every level.
        /// </summary>
        public static double SpellScaling(int scaleType, int playerLevel)
        {
            return 1.0;
        }

        /// <summary>
        /// Game multiplier for stamina taken from an item budget at an item level. The per-level
        /// table of the game is not part of this data set, so it is 1 at every item level.
        /// </summary>
        public static double GetStaminaMultiplierByIlvl(int ilvl)
        {
            return 1.0;
        }

        /// <summary>
        /// Game multiplier for combat ratings taken from an item budget, per slot group (armor,
        /// weapon, trinket, jewelry) and item level. The per-level table of the game is not part
        /// of this data set, so it is 1 for every slot and item level.
        /// </summary>
        public static double GetRatingMultiplierByIlvl(Slots slot, int ilvl)
        {
            return 1.0;
        }

        /// <summary>
        /// The budget share, rounded, for a stat with no multiplier (primary stats, trinket
        /// effects). For example 0.5 of a budget of 201 gives 101.
        /// </summary>
        public static double ApplyBudgetMultiplier(double coefficient, int budget)
        {
            return Math.Round(coefficient * budget, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The rounded budget share times the stamina multiplier of the item level.
        /// </summary>
        public static double ApplyStaminaMultiplier(double coefficient, int budget, int ilvl)
        {
            return ApplyBudgetMultiplier(coefficient, budget) * GetStaminaMultiplierByIlvl(ilvl);
        }

        /// <summary>
        /// The rounded budget share times the rating multiplier of the slot and item level.
        /// </summary>
        public static double ApplyRatingMultiplier(double coefficient, int budget, Slots slot, int ilvl)
        {
            return ApplyRatingMultiplier(coefficient, budget, GetRatingMultiplierByIlvl(slot, ilvl));
        }

        /// <summary>
        /// The rounded budget share times a rating multiplier already looked up; the result is not
        /// rounded again.
        /// </summary>
        public static double ApplyRatingMultiplier(double coefficient, double budget, double multiplier)
        {
            return Math.Round(coefficient * budget, MidpointRounding.AwayFromZero) * multiplier;
        }

        /// <summary>
        /// Zone keys are lowercase hyphenated identifiers; "WorldBoss" and "Dungeons" group the
        /// world bosses and the dungeons, whose "bosses" are the dungeon names.
        /// </summary>
        public static class Zones
        {
            /// <summary>
            /// Raids in release order. Every key here also has an entry in ZoneKeyToName and in
            /// Bosses.BossesByZoneKey.
            /// </summary>
            public static readonly string[] RaidZonesOrdered = new[]
            {
                "uldir",
                "battle-of-dazaralor",
                "crucible-of-storms",
                "the-eternal-palace",
                "nyalotha",
            };

            /// <summary>
            /// Values are the zone names that item sources carry in their description.
            /// </summary>
            public static readonly Dictionary<string, string> ZoneKeyToName = new Dictionary<string, string>
            {
                { "uldir", "Uldir" },
                { "battle-of-dazaralor", "Battle of Dazar'alor" },
                { "crucible-of-storms", "Crucible of Storms" },
                { "the-eternal-palace", "The Eternal Palace" },
                { "nyalotha", "Ny'alotha, the Waking City" },
                { "WorldBoss", "World Bosses" },
                { "Dungeons", "Dungeons" },
            };
        }

        /// <summary>
        /// Boss names are plain display strings, as item sources carry them.
        /// </summary>
        public static class Bosses
        {
            /// <summary>
            /// Bosses of each zone key in encounter order.
            /// </summary>
            public static readonly Dictionary<string, string[]> BossesByZoneKey = new Dictionary<string, string[]>
            {
                { "uldir", new[] { "Taloc", "MOTHER", "Fetid Devourer", "Zek'voz, Herald of N'zoth", "Vectis", "Zul, Reborn", "Mythrax the Unraveler", "G'huun" } },
                { "battle-of-dazaralor", new[] { "Champion of the Light", "Jadefire Masters", "Grong", "Opulence", "Conclave of the Chosen", "King Rastakhan", "High Tinker Mekkatorque", "Stormwall Blockade", "Lady Jaina Proudmoore" } },
                { "crucible-of-storms", new[] { "The Restless Cabal", "Uu'nat, Harbinger of the Void" } },
                { "the-eternal-palace", new[] { "Abyssal Commander Sivara", "Blackwater Behemoth", "Radiance of Azshara", "Lady Ashvane", "Orgozoa", "The Queen's Court", "Za'qul, Harbinger of Ny'alotha", "Queen Azshara" } },
                { "nyalotha", new[] { "Wrathion, the Black Emperor", "Maut", "The Prophet Skitra", "Dark Inquisitor Xanesh", "The Hivemind", "Shad'har the Insatiable", "Drest'agath", "Il'gynoth, Corruption Reborn", "Vexiona", "Ra-den the Despoiled", "Carapace of N'Zoth", "N'Zoth the Corruptor" } },
                { "WorldBoss", new[] { "T'zane", "Ji'arak", "Hailstone Construct", "Azurethos, The Winged Typhoon", "Warbringer Yenajz", "Dunegorger Kraulok", "Doom's Howl", "The Lion's Roar", "Ivus the Decayed", "Ivus the Forest Lord", "Wekemara", "Ulmath, the Soulbinder", "Grand Empress Shek'zara", "Vuk'laz the Earthbreaker" } },
                { "Dungeons", new[] { "Atal'Dazar", "Freehold", "Kings' Rest", "Shrine of the Storm", "Siege of Boralus", "Temple of Sethraliss", "The MOTHERLODE!!", "The Underrot", "Tol Dagor", "Waycrest Manor", "Operation: Mechagon" } },
            };
        }

        public static class Npcs
        {
            /// <summary>
            /// Npc ids that stand for another npc id, so both are reported as one unit. No such
            /// pairs are listed in this data set.
            /// </summary>
            public static readonly Dictionary<int, int> IdMap = new Dictionary<int, int>();
        }
    }
}
