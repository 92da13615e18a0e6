/*
 * Keeps an in-code catalogue of heart essences and a per-spec table of talent names, plus a helper
 * that turns display names into PascalCase identifiers. Each HeartEssenceInfo carries an id, name,
 * icon, role and two tables of spell ids. Its CodeName is worked out from Name on every read
 * through ToCodeName, which uses two regexes built once in static fields and shared by all calls.
 * AllEssences and PvpTalent are filled by static field initializers, so both are complete as soon
 * as EssenceConstants is first used.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// One essence record. Every member is settable, and both bool flags stay false unless an entry
    /// sets them.
    /// </summary>
    public class HeartEssenceInfo
    {
        /// <summary>
        /// Unique across AllEssences. Search by this value, because an entry's position in the list
        /// does not follow it.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds a bare identifier with no path or file extension in every listed entry.
        /// </summary>
        public string Icon { get; set; }
        /// <summary>
        /// Places the entry in one of the AllEssences groups; ClassRoles.None marks the group
        /// listed before Dps, Tank and Healer.
        /// </summary>
        public ClassRoles Role { get; set; }

        /// <summary>
        /// Set true on four entries only: Vision of Perfection, Memory of Lucid Dreams, Conflict
        /// and Strife, and Touch of the Everlasting.
        /// </summary>
        public bool HasSpecTooltips { get; set; }

        /// <summary>
        /// Every entry in AllEssences fills keys 1, 2 and 3, each mapped to one spell id. The
        /// indexer throws KeyNotFoundException for any other key, so use TryGetValue when the key
        /// is not fixed.
        /// </summary>
        public Dictionary<int, int> MajorSpellIds { get; set; }
        /// <summary>
        /// Keyed 1 to 3 like MajorSpellIds, holding a separate set of spell ids.
        /// </summary>
        public Dictionary<int, int> MinorSpellIds { get; set; }

        /// <summary>
        /// Not cached: each read runs both regex replacements again. Name must be set, because
        /// ToCodeName hands it straight to Regex.Replace, which rejects null.
        /// </summary>
        public string CodeName { get { return EssenceConstants.ToCodeName(Name); } }

        /// <summary>
        /// Set true on seven entries, with at least one in each role group, for example The
        /// Formless Void and Spirit of Preservation.
        /// </summary>
        public bool HasCorruptionResistance { get; set; }
    }

    public static class EssenceConstants
    {
        public const int TOOLTIP_ILVL = 485;

        /// <summary>
        /// Strips every character other than ASCII letters, digits and whitespace, turns each
        /// whitespace run into an underscore, then splits on underscores. It upper-cases the first
        /// letter of each piece with the current culture and leaves the rest as written. For
        /// example "Azeroth's Undying Gift" becomes "Azeroths Undying Gift", then
        /// "Azeroths_Undying_Gift", then "AzerothsUndyingGift"; "Life-Binder's Invocation" gives
        /// "LifeBindersInvocation" and "Ripple in Space" gives "RippleInSpace". Empty pieces from
        /// leading or trailing whitespace are dropped, and an empty name yields an empty string.
        /// </summary>
        public static string ToCodeName(string name)
        {
            var ret = name;

            // The order matters: the strip pattern also removes underscores, so running it after
            // the whitespace step would erase the word breaks and "Ripple in Space" would come out
            // as "Rippleinspace".
            ret = _codeNameReg.Replace(ret, "");
            // Any whitespace run, tabs and newlines included, becomes one underscore. Input
            // underscores were already stripped, so each underscore now marks a word break.
            ret = _spaceReg.Replace(ret, "_");

            // PascalCase
            return string.Join("", ret.Split('_').Where(x => !string.IsNullOrEmpty(x)).Select(x => $"{Char.ToUpper(x[0])}{x.Substring(1)}"));
        }

        /// <summary>
        /// Matches any character that is not an ASCII letter, digit or whitespace, so apostrophes,
        /// hyphens, underscores and letters such as é are all removed.
        /// </summary>
        private static readonly Regex _codeNameReg = new Regex(@"[^a-zA-Z0-9\s]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Both patterns are static and reused by every ToCodeName call, so each is parsed once.
        /// </summary>
        private static readonly Regex _spaceReg = new Regex(@"\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Holds 28 entries grouped by role in the order None, Dps, Tank, Healer, seven per group.
        /// Ids are unique but not in order (the healer group lists Id 21 before Id 16), so find an
        /// essence by matching Id rather than by position.
        /// </summary>
        public static List<HeartEssenceInfo> AllEssences = new List<HeartEssenceInfo>()
        {
            new HeartEssenceInfo()
            {
                // Entries that omit HasSpecTooltips or HasCorruptionResistance leave them false.
                // Each entry builds its own dictionaries, so changing one entry's spell table does
                // not touch another's.
                Role = ClassRoles.None, Id = 4,
                Name = "Worldvein Resonance", Icon = "inv_misc_azerite_01",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295186 }, { 2, 298628 }, { 3, 299334 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295078 }, { 2, 298627 }, { 3, 299333 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 12,
                Name = "The Crucible of Flame", Icon = "spell_azerite_essence_15",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295373 }, { 2, 299349 }, { 3, 299353 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295365 }, { 2, 299348 }, { 3, 299350 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 15,
                Name = "Ripple in Space", Icon = "spell_azerite_essence10",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 302731 }, { 2, 302982 }, { 3, 302983 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 302916 }, { 2, 302984 }, { 3, 302985 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 22,
                Name = "Vision of Perfection", Icon = "spell_azerite_essence_18",
                HasSpecTooltips = true,
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296325 }, { 2, 299368 }, { 3, 299370 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 296320 }, { 2, 299367 }, { 3, 299369 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 27,
                Name = "Memory of Lucid Dreams", Icon = "spell_azerite_essence05",
                HasSpecTooltips = true,
                MajorSpellIds = new Dictionary<int, int>() { { 1, 298357 }, { 2, 299372 }, { 3, 299374 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 298334 }, { 2, 299371 }, { 3, 299373 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 32,
                Name = "Conflict and Strife", Icon = "spell_azerite_essence_17",
                HasSpecTooltips = true,
                MajorSpellIds = new Dictionary<int, int>() { { 1, 304375 }, { 2, 304088 }, { 3, 304121 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 304081 }, { 2, 304089 }, { 3, 304123 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.None, Id = 37,
                Name = "The Formless Void", Icon = "ability_essence_replicaofknowledge",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 312725 }, { 2, 313921 }, { 3, 313922 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 319943 }, { 2, 313919 }, { 3, 313920 } },
                HasCorruptionResistance = true
            },
            
            // Dps
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 5,
                Name = "Essence of the Focusing Iris", Icon = "spell_azerite_essence12_3",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295258 }, { 2, 299336 }, { 3, 299338 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295246 }, { 2, 299335 }, { 3, 299337 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 6,
                Name = "Purification Protocol", Icon = "spell_azerite_essence04",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295337 }, { 2, 299345 }, { 3, 299347 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295293 }, { 2, 299343 }, { 3, 299346 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 14,
                Name = "Condensed Life-Force", Icon = "spell_azerite_essence14",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295840 }, { 2, 299355 }, { 3, 299358 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295834 }, { 2, 299354 }, { 3, 299357 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 23,
                Name = "Blood of the Enemy", Icon = "inv_azerite_explosion",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 297108 }, { 2, 298273 }, { 3, 298277 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 297147 }, { 2, 298274 }, { 3, 298275 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 28,
                Name = "The Unbound Force", Icon = "spell_azerite_essence03",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 298452 }, { 2, 299376 }, { 3, 299378 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 298407 }, { 2, 299375 }, { 3, 299377 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 35,
                Name = "Breath of the Dying", Icon = "ability_essence_reapingflames",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 310690 }, { 2, 311194 }, { 3, 311195 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 310712 }, { 2, 311197 }, { 3, 311198 } },
                HasCorruptionResistance = true
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Dps, Id = 36,
                Name = "Spark of Inspiration", Icon = "ability_essence_momentofglory",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 311203 }, { 2, 311302 }, { 3, 311303 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 311210 }, { 2, 311304 }, { 3, 311306 } }, 
                HasCorruptionResistance = true
            },

            // Tank
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 2,
                Name = "Azeroth's Undying Gift", Icon = "spell_azerite_essence08",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 293019 }, { 2, 298080 }, { 3, 298081 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 294668 }, { 2, 298082 }, { 3, 298083 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 3,
                Name = "Sphere of Suppression", Icon = "inv_azeritedebuff",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 293031 }, { 2, 300009 }, { 3, 300010 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 294910 }, { 2, 300012 }, { 3, 300013 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 7,
                Name = "Anima of Life and Death", Icon = "spell_azerite_essence06",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 294926 }, { 2, 300002 }, { 3, 300003 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 294964 }, { 2, 300004 }, { 3, 300005 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 13,
                Name = "Nullification Dynamo", Icon = "spell_azerite_essence_16",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295746 }, { 2, 300015 }, { 3, 300016 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295750 }, { 2, 300018 }, { 3, 300020 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 25,
                Name = "Aegis of the Deep", Icon = "spell_azerite_essence11",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 298168 }, { 2, 299273 }, { 3, 299275 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 298193 }, { 2, 299274 }, { 3, 299277 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 33,
                Name = "Touch of the Everlasting", Icon = "ability_essence_cheatdeath", HasSpecTooltips = true,
                MajorSpellIds = new Dictionary<int, int>() { { 1, 295046 }, { 2, 299984 }, { 3, 299988 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 295164 }, { 2, 299989 }, { 3, 299991 } }, 
                HasCorruptionResistance = true
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Tank, Id = 34,
                Name = "Strength of the Warden", Icon = "ability_essence_vigilantprotector",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 310592 }, { 2, 310601 }, { 3, 310602 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 310603 }, { 2, 310607 }, { 3, 310608 } },
                HasCorruptionResistance = true
            },

            // Healer
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 17,
                Name = "The Ever-Rising Tide", Icon = "spell_azerite_essence09",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296072 }, { 2, 299875 }, { 3, 299876 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 296050 }, { 2, 299878 }, { 3, 299879 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 18,
                Name = "Artifice of Time", Icon = "spell_azerite_essence13",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296094 }, { 2, 299882 }, { 3, 299883 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 296081 }, { 2, 299885 }, { 3, 299887 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 19,
                Name = "The Well of Existence", Icon = "creatureportrait_twilightshammer_summoningportal_water01",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296197 }, { 2, 299932 }, { 3, 299933 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 296136 }, { 2, 299935 }, { 3, 299936 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 20,
                Name = "Life-Binder's Invocation", Icon = "spell_azerite_essence07",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 293032 }, { 2, 299943 }, { 3, 299944 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 296207 }, { 2, 299939 }, { 3, 299940 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 21,
                Name = "Vitality Conduit", Icon = "spell_azerite_essence01",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296230 }, { 2, 299958 }, { 3, 299959 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 303448 }, { 2, 303474 }, { 3, 303476 } }
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 16,
                Name = "Unwavering Ward", Icon = "ability_essence_guardianshell",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 296036 }, { 2, 310425 }, { 3, 310422 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 293030 }, { 2, 310422 }, { 3, 310426 } }, 
                HasCorruptionResistance = true
            },
            new HeartEssenceInfo()
            {
                Role = ClassRoles.Healer, Id = 24,
                Name = "Spirit of Preservation", Icon = "spell_azerite_essence02",
                MajorSpellIds = new Dictionary<int, int>() { { 1, 297375 }, { 2, 298309 }, { 3, 298312 } },
                MinorSpellIds = new Dictionary<int, int>() { { 1, 297411 }, { 2, 298302 }, { 3, 298304 } }, 
                HasCorruptionResistance = true
            },
        };

        /// <summary>
        /// Maps 36 specs to a talent name. The three Hunter specs share "Survival Tactics" and the
        /// three Rogue specs share "Smoke Bomb", so names are not unique and cannot be mapped back
        /// to a single spec. SubSpecs.None has no entry and the indexer throws KeyNotFoundException
        /// for it; use TryGetValue where the spec may be unset.
        /// </summary>
        public static readonly Dictionary<SubSpecs, string> PvpTalent = new Dictionary<SubSpecs, string>()
        {
            { SubSpecs.DeathKnightBlood, "Unholy Command" },
            { SubSpecs.DeathKnightFrost, "Chill Streak" },
            { SubSpecs.DeathKnightUnholy, "Necrotic Strike" },
            { SubSpecs.DemonHunterHavoc, "Demonic Origins" },
            { SubSpecs.DemonHunterVengeance, "Cleansed by Flame" },
            { SubSpecs.DruidBalance, "Moonkin Aura" },
            { SubSpecs.DruidFeral, "Leader of the Pack" },
            { SubSpecs.DruidGuardian, "Sharpened Claws" },
            { SubSpecs.DruidRestoration, "Overgrowth" },
            { SubSpecs.HunterBeastMastery, "Survival Tactics" },
            { SubSpecs.HunterMarksmanship, "Survival Tactics" },
            { SubSpecs.HunterSurvival, "Survival Tactics" },
            { SubSpecs.MageArcane, "Arcane Empowerment" },
            { SubSpecs.MageFrost, "Concentrated Coolness" },
            { SubSpecs.MageFire, "Flamecannon" },
            { SubSpecs.MonkBrewmaster, "Hot Trub" },
            { SubSpecs.MonkMistweaver, "Way of the Crane" },
            { SubSpecs.MonkWindwalker, "Reverse Harm" },
            { SubSpecs.PaladinHoly, "Divine Favor" },
            { SubSpecs.PaladinProtection, "Steed of Glory" },
            { SubSpecs.PaladinRetribution , "Unbound Freedom" },
            { SubSpecs.PriestDiscipline, "Premonition" },
            { SubSpecs.PriestHoly, "Rapid Mending" },
            { SubSpecs.PriestShadow, "Void Origins" },
            { SubSpecs.RogueAssassination, "Smoke Bomb" },
            { SubSpecs.RogueOutlaw, "Smoke Bomb" },
            { SubSpecs.RogueSubtlety, "Smoke Bomb" },
            { SubSpecs.ShamanElemental, "Lightning Lasso" },
            { SubSpecs.ShamanEnhancement, "Ride the Lightning" },
            { SubSpecs.ShamanRestoration, "Ancestral Gift" },
            { SubSpecs.WarlockAffliction, "Endless Affliction" },
            { SubSpecs.WarlockDemonology, "Nether Ward" },
            { SubSpecs.WarlockDestruction, "Demon Armor" },
            { SubSpecs.WarriorArms, "Sharpen Blade" },
            { SubSpecs.WarriorFury, "Battle Trance" },
            { SubSpecs.WarriorProtection, "Thunderstruck" },
        };
    }
}
