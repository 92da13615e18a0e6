/*
 * Collects the fixed tables and small pure functions that strategy code relies on: a fixed-point
 * conversion for scores, item-level windows and stat allocations, per-role boss and rotation
 * names, and builders and parsers for the string keys that name strategies. The key functions
 * share normalizers. AutoStrategyKey and SplitAutoStrategyKey both pass the boss through
 * ClusterNormalizeBoss and then take the rotation from that normalized boss. AdaptiveDatabaseKey
 * and AdaptiveUiKey both route the difficulty through ClusterNormalizeDifficulty before
 * formatting. The rest are static readonly lookup tables keyed by numeric ids or by spec; no
 * method in the class writes to any of them.
 */
namespace CyvaRa.Wow
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Static holder, so every member is reached through the type name. The tables are filled once
    /// when the type initializes and are shared by all callers.
    /// </summary>
    public static class StrategyConstants {

        /// <summary>
        /// Fixed-point scale for scores. Stored scores are whole numbers holding hundredths, so
        /// 12345 stands for a displayed 123.45.
        /// </summary>
        public const int MULTIPLIER = 100;
        public const int STRATEGY_ILVL = 400;
        /// <summary>
        /// Default item level for PrimaryStatAlloc and RatingStatAlloc when the caller passes none.
        /// </summary>
        public const int SPECIAL_ILVL = 415;
        /// <summary>
        /// Divides as double so the hundredths survive: 12345 becomes 123.45, where integer
        /// division would give 123.
        /// </summary>
        public static double ToDisplayScore(long score) {
            return score / (double)MULTIPLIER;
        }
        /// <summary>
        /// Convert.ToInt64 on a double rounds to the nearest whole number and sends exact halves to
        /// the even neighbour. So 0.125 scales to 12.5 and is stored as 12, while 0.135 scales to
        /// about 13.5 and becomes 14. Float error in the product can move a value that looks like a
        /// midpoint. A score past the long range makes Convert throw OverflowException.
        /// </summary>
        public static long FromDisplayScore(double score) {
            return Convert.ToInt64(score * MULTIPLIER);
        }

        /// <summary>
        /// Six item levels in ascending order. The same holds for the two arrays that follow. They
        /// are public readonly arrays, so callers can still overwrite elements.
        /// </summary>
        public static readonly int[] AZERITE_ILVLS = new int[] { 275, 391, 448, 485, 512, 534 };
        public static readonly int[] AZERITE_RATING_ILVLS = new int[] { 275, 395, 525, 610, 675, 730 };
        public static readonly int[] TRINKET_ILVLS = new int[] { 275, 320, 358, 385, 407, 425 };

        /// <summary>
        /// Widens a lower item-level bound by 15 but never drops below 300. 340 gives 325, while
        /// 310 gives 300 instead of 295.
        /// </summary>
        public static int MinStatDisplayItemLevel(int minIlvl) {
            return Math.Max(minIlvl - 15, 300);
        }
        /// <summary>
        /// Widens an upper bound by 15 but caps at 1285. 1200 gives 1215, and 1280 gives 1285
        /// instead of 1295.
        /// </summary>
        public static int MaxStatDisplayItemLevel(int maxIlvl) {
            return Math.Min(maxIlvl + 15, 1285);
        }

        /// <summary>
        /// Half of the trinket-slot budget that the repository reports for the item level, rounded
        /// with halves away from zero. A budget of 301 gives 150.5, which becomes 151; banker's
        /// rounding would have given 150.
        /// </summary>
        public static double PrimaryStatAlloc(IRawDataRepository rawRepo, int ilvl = SPECIAL_ILVL) {
            return Math.Round(rawRepo.Budget(ilvl, RawScaleDataConstants.SLOT_TRINKET_BUDGET) * 0.50, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Takes the same trinket-slot budget as PrimaryStatAlloc and passes it with the same 0.50
        /// share to WowConstants.ApplyRatingMultiplier for the Trinket1 slot at this item level.
        /// That call turns the share into the result, so this method adds no rounding of its own.
        /// </summary>
        public static double RatingStatAlloc(IRawDataRepository rawRepo, int ilvl = SPECIAL_ILVL) {
            var newBudget = rawRepo.Budget(ilvl, RawScaleDataConstants.SLOT_TRINKET_BUDGET);
            return WowConstants.ApplyRatingMultiplier(0.50, newBudget, Slots.Trinket1, ilvl);
        }

        /// <summary>
        /// The aoe and single-target sets drive nothing in the shown code. The three role sets
        /// below are what ClusterNormalizeBoss searches, and each matches the two names that
        /// ClusterStandardBosses yields for that role.
        /// </summary>
        public static readonly HashSet<string> ClusterBossesAoe = new HashSet<string>() { "GarmetraMythicPlus", "GarmetraRaidHealing" };
        public static readonly HashSet<string> ClusterBossesDps = new HashSet<string>() { "GarmetraRaidSingleTarget", "GarmetraMythicPlus" };
        /// <summary>
        /// Healer options. Plain "GarmetraMythicPlus" is not in this set, so a healer asking for it
        /// does not get that name back from ClusterNormalizeBoss.
        /// </summary>
        public static readonly HashSet<string> ClusterBossesHps = new HashSet<string>() { "GarmetraRaidHealing", "GarmetraMythicPlusV2" };
        public static readonly HashSet<string> ClusterBossesNps = new HashSet<string>() { "GarmetraRaidTanking", "GarmetraMythicPlus" };

        /// <summary>
        /// Lazy iterator that yields two boss names per role. The tank check runs before the healer
        /// check, and every other spec falls through to the damage pair. Each yield break stops the
        /// iterator so a tank or healer never also receives the damage names.
        /// </summary>
        public static IEnumerable<string> ClusterStandardBosses(SubSpecs subspec) {
            if (subspec.IsTank()) {
                yield return "GarmetraRaidTanking";
                yield return "GarmetraMythicPlus";
                yield break;
            }
            if (subspec.IsHealer()) {
                yield return "GarmetraRaidHealing";
                yield return "GarmetraMythicPlusV2";
                yield break;
            }
            yield return "GarmetraRaidSingleTarget";
            yield return "GarmetraMythicPlus";
        }

        /// <summary>
        /// The aoe flag only splits two results. Healers get "GarmetraRaidHealing" and everyone
        /// else gets "GarmetraMythicPlus", tanks included. Without aoe, the healer check comes
        /// before the tank check.
        /// </summary>
        public static string ClusterBossDefault(SubSpecs subspec, bool aoe = false) {
            if (aoe) {
                return subspec.IsHealer() ? "GarmetraRaidHealing" : "GarmetraMythicPlus";
            }
            // Each non-aoe default is a member of that role's set, so feeding it back through
            // ClusterNormalizeBoss returns the same name. For example, a tank gets
            // "GarmetraRaidTanking", which ClusterBossesNps contains.
            return subspec.IsHealer() ? "GarmetraMythicPlusV2" :
                subspec.IsTank() ? "GarmetraRaidTanking" :
                "GarmetraRaidSingleTarget";
        }

        /// <summary>
        /// The null-conditional with "== true" makes a null boss count as not mythic plus. Because
        /// the match is a case-insensitive substring, "GarmetraMythicPlusV2" also selects the
        /// healer MythicPlus rotation.
        /// </summary>
        public static string ClusterRotationDefault(SubSpecs subspec, string boss) {
            // The subspec's enum name is spliced into the rotation. A non-healer such as
            // WarriorFury gets "GarmetraWarriorFuryMain" whatever the boss is. A healer named
            // PriestHoly gets "GarmetraPriestHolyRaidHealing" unless the boss contains
            // "mythicplus".
            return subspec.IsHealer() && boss?.ToLowerInvariant().Contains("mythicplus") == true ?
                $"Garmetra{subspec}MythicPlus" :
                subspec.IsHealer() ?
                $"Garmetra{subspec}RaidHealing" :
                $"Garmetra{subspec}Main";
        }

        /// <summary>
        /// Matching ignores case, and the "garmetra" prefix is optional, so a healer passing
        /// "raidhealing" gets back "GarmetraRaidHealing" in its stored casing. A null, empty or
        /// unknown name yields the role default for the given aoe flag.
        /// </summary>
        public static string ClusterNormalizeBoss(SubSpecs subspec, string boss, bool aoe = false) {
            // A null or empty name is handled before any string work, so the ToLowerInvariant call
            // below never runs on null.
            if (string.IsNullOrEmpty(boss)) {
                return ClusterBossDefault(subspec, aoe);
            }
            // Lowercasing comes before the prefix test, so "GARMETRAraidtanking" counts as
            // prefixed and is not prefixed a second time.
            boss = boss.ToLowerInvariant();
            if (!boss.StartsWith("garmetra")) {
                boss = "garmetra" + boss;
            }
            // The role sets are checked healer first, then tank, then damage. Healers and tanks
            // can therefore only get back names from their own set, even when the input names
            // another role's boss.
            var options = subspec.IsHealer() ? StrategyConstants.ClusterBossesHps :
                subspec.IsTank() ? StrategyConstants.ClusterBossesNps :
                StrategyConstants.ClusterBossesDps;
            // A linear scan is enough because each set holds two names. The stored name is
            // returned, not the lowered input, so callers always see the canonical casing.
            foreach (var b in options) {
                if (b.ToLowerInvariant() == boss) {
                    return b;
                }
            }
            // This covers a valid name from another role too. A healer passing "mythicplus"
            // becomes "garmetramythicplus", finds no match in ClusterBossesHps, and with aoe false
            // receives "GarmetraMythicPlusV2".
            return ClusterBossDefault(subspec, aoe);
        }

        /// <summary>
        /// The rotation comes from ClusterRotationDefault for the given boss. For a consistent key
        /// the caller passes the already-normalized boss, as AutoStrategyKey and
        /// SplitAutoStrategyKey do.
        /// </summary>
        public static string ClusterNormalizeRotation(SubSpecs subspec, string boss, string rotation) {
            return ClusterRotationDefault(subspec, boss);
        }

        /// <summary>
        /// Only tanks keep a difficulty. The five-player and raid forms of each tier fold into one
        /// value, so Heroic5 and Heroic both become Heroic. Any other input for a tank becomes
        /// Heroic, and every non-tank spec always gets Heroic.
        /// </summary>
        public static Difficulties ClusterNormalizeDifficulty(SubSpecs subspec, Difficulties diff) {
            return subspec.IsTank() ? (
                    diff == Difficulties.Normal5 || diff == Difficulties.Normal ? Difficulties.Normal :
                    diff == Difficulties.Heroic5 || diff == Difficulties.Heroic ? Difficulties.Heroic :
                    diff == Difficulties.Mythic || diff == Difficulties.Mythic5 ? Difficulties.Mythic :
                    Difficulties.Heroic
                ) :
                Difficulties.Heroic;
        }

        /// <summary>
        /// Because difficulty is normalized first, a damage spec produces the same key for any
        /// difficulty. Version 3, WarriorArms, aoe true, Mythic, a null subtype and talents "abc"
        /// give "3/WarriorArms_True_Heroic_default_abc". The bool prints as "True" or "False".
        /// </summary>
        public static string AdaptiveDatabaseKey(int version, SubSpecs subspec, bool aoe, Difficulties diff, string subtype, string normalizedTalents) {
            diff = ClusterNormalizeDifficulty(subspec, diff);
            // A null or empty subtype becomes "default". The lowercasing below then cannot fail on
            // null, and empty and null subtypes share one key.
            if (string.IsNullOrEmpty(subtype)) subtype = "default";
            return $"{version}/{subspec}_{aoe}_{diff}_{subtype.ToLowerInvariant()}_{normalizedTalents}";
        }

        /// <summary>
        /// The pipe-separated form that the one-argument SplitAdaptiveUiKey parses. PriestShadow
        /// with aoe false and a null subtype gives "PriestShadow|S|Heroic|default". A subtype
        /// containing '|' would add parts and shift the fields the parser reads.
        /// </summary>
        public static string AdaptiveUiKey(SubSpecs subspec, bool aoe, Difficulties diff, string subtype) {
            diff = ClusterNormalizeDifficulty(subspec, diff);
            if (string.IsNullOrEmpty(subtype)) subtype = "default";
            return $"{subspec}|{(aoe ? "M" : "S")}|{diff}|{subtype.ToLowerInvariant()}";
        }

        /// <summary>
        /// Requires a non-null key with at least four pipe-separated parts. A null key throws
        /// NullReferenceException at Split, and fewer parts throw IndexOutOfRangeException. Parts
        /// beyond the fourth are ignored. Difficulty is parsed as written, without
        /// ClusterNormalizeDifficulty.
        /// </summary>
        public static (SubSpecs subspec, bool aoe, Difficulties diff, string subtype) SplitAdaptiveUiKey(string key) {
            var parts = key.Split('|');
            var subspec = TrEnum.Parse<SubSpecs>(parts[0]);
            // Any second part other than "m" or "M" reads as single target. "S" and unexpected
            // text such as "x" both give false.
            var aoe = parts[1].ToLowerInvariant() == "m";
            var diff = TrEnum.Parse<Difficulties>(parts[2]);
            var subtype = parts[3].ToLowerInvariant();
            return (subspec, aoe, diff, subtype);
        }

        /// <summary>
        /// Resolves a strategy key for a known spec and never needs the spec spelled inside the
        /// key. The two "Simple" names, the empty or "auto" default, and the four-part pipe form
        /// are each handled. Unlike the one-argument overload, a malformed key falls back to
        /// defaults instead of throwing.
        /// </summary>
        public static (bool aoe, Difficulties diff, string subtype) SplitAdaptiveUiKey(SubSpecs subspec, string key) {
            bool aoe;
            Difficulties diff;
            string subtype;
            // The simple names embed the spec, so "WarriorFuryAoeSimple" matches only when subspec
            // is WarriorFury. Both simple forms give tanks Normal and everyone else Heroic, with
            // subtype "default".
            if (key == $"{subspec}AoeSimple") {
                aoe = true;
                diff = subspec.IsTank() ? Difficulties.Normal : Difficulties.Heroic;
                subtype = "default";
            } else if (key == $"{subspec}SingleTargetSimple") {
                aoe = false;
                diff = subspec.IsTank() ? Difficulties.Normal : Difficulties.Heroic;
                subtype = "default";
            } else {
                // The null-conditional leaves parts null for a null key. The IsNullOrEmpty test on
                // the next line runs first and short-circuits, so parts.Length is never read when
                // parts is null.
                var parts = key?.Split('|');
                // Any part count other than four, such as an AutoStrategyKey string with three
                // parts, takes the defaults. There aoe is true only for healers, which matches
                // what DefaultStrategyKey encodes.
                if (string.IsNullOrEmpty(key) || key == "auto" || parts.Length != 4) {
                    aoe = subspec.IsHealer();
                    diff = Difficulties.Heroic;
                    subtype = "default";
                } else {
                    // The first part, the spec name, is skipped, so a key written for another spec
                    // still yields its aoe, difficulty and subtype. The difficulty goes through
                    // TrEnum.Parse without normalization.
                    aoe = parts[1].ToLowerInvariant() == "m";
                    diff = TrEnum.Parse<Difficulties>(parts[2]);
                    subtype = parts[3].ToLowerInvariant();
                }
            }
            return (aoe, diff, subtype);
        }

        /// <summary>
        /// The healer flag doubles as the aoe flag. PriestHoly gives "PriestHoly|M|Heroic|default",
        /// and WarriorFury gives "WarriorFury|S|Heroic|default".
        /// </summary>
        public static string DefaultStrategyKey(SubSpecs subspec) {
            return AdaptiveUiKey(subspec, subspec.IsHealer(), Difficulties.Heroic, null);
        }

        /// <summary>
        /// A new set is built on each call, so callers may change the result without affecting
        /// later calls. Both members are the exact strings that the two-argument SplitAdaptiveUiKey
        /// checks for.
        /// </summary>
        public static HashSet<string> SimpleStrategyKeys(SubSpecs subspec) {
            return new HashSet<string>() {
                    $"{subspec}SingleTargetSimple",
                    $"{subspec}AoeSimple",
                };
        }

        /// <summary>
        /// Joins the ids that azeriteIds.If().InOrder() produces with commas, such as "12,34". An
        /// empty join becomes "0", so the key is never empty.
        /// </summary>
        public static string ClusterMinorKey(IEnumerable<int> azeriteIds) {
            var clusterMinors = string.Join(
                ",",
                azeriteIds.If().InOrder());
            if (string.IsNullOrEmpty(clusterMinors)) clusterMinors = "0";
            return clusterMinors;
        }

        /// <summary>
        /// Reads only the text before the first ';', or the whole key when there is none, and
        /// parses it as comma-separated ints. "0" yields an empty list, and "12,34" yields [12,
        /// 34]. Empty text other than "0", or any non-numeric item, makes int.Parse throw
        /// FormatException. A null key throws at Split.
        /// </summary>
        public static List<int> SplitClusterMinorKey(string key) {
            var parts = key.Split(';');
            var results = new List<int>();
            if (parts[0] != "0") {
                results.AddRange(parts[0].Split(',').Select(x => int.Parse(x)));
            }
            return results;
        }

        /// <summary>
        /// Null, empty and "auto" are rejected first, so the two IsCustomId checks never see those
        /// values. The result is true when either strategy type recognizes the id.
        /// </summary>
        public static bool IsUserStrategy(string stratId) {
            if (string.IsNullOrEmpty(stratId) || stratId == "auto") return false;
            return GearingStrategySimple.IsCustomId(stratId) || GearingStrategySlim.IsCustomId(stratId);
        }

        /// <summary>
        /// The order matters. The rotation is derived from the boss after ClusterNormalizeBoss has
        /// run. A DPS spec WarriorFury with boss "raidsingletarget" and Mythic gives
        /// "GarmetraRaidSingleTarget|GarmetraWarriorFuryMain|Heroic". The rotation argument does
        /// not reach the key.
        /// </summary>
        public static string AutoStrategyKey(SubSpecs subspec, string boss, string rotation, Difficulties diff, bool aoe = false) {
            boss = ClusterNormalizeBoss(subspec, boss, aoe);
            rotation = ClusterNormalizeRotation(subspec, boss, rotation);
            diff = ClusterNormalizeDifficulty(subspec, diff);
            return $"{boss}|{rotation}|{diff}";
        }

        /// <summary>
        /// Parses what AutoStrategyKey writes. Both the boss and the rotation are recomputed
        /// through the normalizers rather than trusted from the text, so a stored key with an
        /// unknown or other-role boss comes back as the spec's role default.
        /// </summary>
        public static (string boss, string rotation, Difficulties diff) SplitAutoStrategyKey(SubSpecs subspec, string key, bool aoe = false) {
            string boss;
            string rotation;
            Difficulties diff;
            var parts = key?.Split('|');
            // Null, empty, "auto" and any key without exactly three parts, including a four-part
            // adaptive UI key, fall back to the role's default boss, that boss's rotation, and
            // Heroic.
            if (string.IsNullOrEmpty(key) || key == "auto" || parts.Length != 3) {
                boss = ClusterBossDefault(subspec, aoe);
                rotation = ClusterRotationDefault(subspec, boss);
                diff = Difficulties.Heroic;
            } else {
                boss = ClusterNormalizeBoss(subspec, parts[0], aoe);
                rotation = ClusterNormalizeRotation(subspec, boss, parts[1]);
                // The difficulty is parsed as written and not passed through
                // ClusterNormalizeDifficulty, so it can differ from what AutoStrategyKey would
                // produce for the same input.
                diff = TrEnum.Parse<Difficulties>(parts[2]);
            }
            return (boss, rotation, diff);
        }

        /// <summary>
        /// Maps item ids to a SpecialWeightModes value. The indexer throws KeyNotFoundException for
        /// an id that is not listed, so lookups of arbitrary ids need TryGetValue or ContainsKey.
        /// The blank lines only group entries and have no effect.
        /// </summary>
        public static readonly Dictionary<int, SpecialWeightModes> ItemToWeightMode = new Dictionary<int, SpecialWeightModes>()
        {

            [158367] = SpecialWeightModes.Flat,
            [159125] = SpecialWeightModes.Flat,
            [159288] = SpecialWeightModes.Stats,
            [159619] = SpecialWeightModes.Flat,
            [159626] = SpecialWeightModes.Flat,
            [159644] = SpecialWeightModes.Flat,
            [159660] = SpecialWeightModes.Flat,
            [160654] = SpecialWeightModes.Flat,
            [160984] = SpecialWeightModes.Stats,
            [161113] = SpecialWeightModes.Stats,
            [161119] = SpecialWeightModes.Flat,
            [163936] = SpecialWeightModes.Stats,

            [158681] = SpecialWeightModes.Flat,
            [161182] = SpecialWeightModes.Flat,

            [155881] = SpecialWeightModes.Stats,
            [158319] = SpecialWeightModes.Flat,
            [158374] = SpecialWeightModes.Flat,
            [159628] = SpecialWeightModes.Flat,
            [159653] = SpecialWeightModes.Flat,
            [160648] = SpecialWeightModes.Flat,
            [163935] = SpecialWeightModes.Stats,

            [159126] = SpecialWeightModes.Flat,
            [159622] = SpecialWeightModes.Flat,
            [159624] = SpecialWeightModes.Flat,
            [159630] = SpecialWeightModes.Stats,
            [160656] = SpecialWeightModes.Stats,
            [163937] = SpecialWeightModes.Stats,
            [155569] = SpecialWeightModes.Flat,
            [158218] = SpecialWeightModes.Flat,
            [159618] = SpecialWeightModes.Flat,
            [160653] = SpecialWeightModes.Flat,
            [161115] = SpecialWeightModes.Flat,

            [158556] = SpecialWeightModes.Flat,
            [160987] = SpecialWeightModes.Flat,
            [158320] = SpecialWeightModes.Flat,
            [159127] = SpecialWeightModes.Flat,
            [160649] = SpecialWeightModes.Flat,
            [158368] = SpecialWeightModes.Deficit,
            [160655] = SpecialWeightModes.Stats,
            [165570] = SpecialWeightModes.Flat,
            [165573] = SpecialWeightModes.Flat,
            [165574] = SpecialWeightModes.Flat,
            [165577] = SpecialWeightModes.Deficit,
            [165806] = SpecialWeightModes.Flat,
            [165807] = SpecialWeightModes.Flat,
            [165572] = SpecialWeightModes.Stats,
            [165579] = SpecialWeightModes.Flat,
            [165571] = SpecialWeightModes.Stats,
            [165576] = SpecialWeightModes.Flat,
            [165569] = SpecialWeightModes.Flat,
            [165578] = SpecialWeightModes.Flat,
            [167217] = SpecialWeightModes.Flat,
            [167863] = SpecialWeightModes.Flat,
            [167864] = SpecialWeightModes.Stats,
            [167841] = SpecialWeightModes.Stats,
            [167833] = SpecialWeightModes.Flat,
            [167219] = SpecialWeightModes.Flat,
            [167839] = SpecialWeightModes.Flat,
            [167840] = SpecialWeightModes.Flat,
            [167842] = SpecialWeightModes.Flat,
            [167838] = SpecialWeightModes.Flat,
            [167835] = SpecialWeightModes.Stats,
            [167834] = SpecialWeightModes.Stats,
            [167218] = SpecialWeightModes.Stats,
            [167867] = SpecialWeightModes.Flat,
            [167868] = SpecialWeightModes.Flat,
            [167866] = SpecialWeightModes.Stats,
            [167865] = SpecialWeightModes.Flat,

        };

        /// <summary>
        /// Maps spell ids to a SpecialWeightModes value. Each key appears once, because a repeated
        /// key in an indexer initializer would silently replace the earlier value. The Multiplier
        /// mode appears only for 278738.
        /// </summary>
        public static readonly Dictionary<int, SpecialWeightModes> SpellToWeightMode = new Dictionary<int, SpecialWeightModes>() {

            [263984] = SpecialWeightModes.Stats,
            [266180] = SpecialWeightModes.Stats,
            [266936] = SpecialWeightModes.Flat,
            [273150] = SpecialWeightModes.Flat,
            [268599] = SpecialWeightModes.Stats,
            [273682] = SpecialWeightModes.Stats,
            [273790] = SpecialWeightModes.Flat,

            [273829] = SpecialWeightModes.Stats,
            [273834] = SpecialWeightModes.Flat,

            [280174] = SpecialWeightModes.Flat,
            [280178] = SpecialWeightModes.Stats,
            [280284] = SpecialWeightModes.Flat,
            [280380] = SpecialWeightModes.Flat,
            [280429] = SpecialWeightModes.Stats,

            [280581] = SpecialWeightModes.Stats,
            [280626] = SpecialWeightModes.Stats,

            [280555] = SpecialWeightModes.Stats,

            [280579] = SpecialWeightModes.Stats,
            [280624] = SpecialWeightModes.Stats,

            [280582] = SpecialWeightModes.Flat,
            [280627] = SpecialWeightModes.Flat,

            [267882] = SpecialWeightModes.Flat,
            [267884] = SpecialWeightModes.Flat,

            [267889] = SpecialWeightModes.Flat,
            [268600] = SpecialWeightModes.Flat,
            [267886] = SpecialWeightModes.Deficit,
            [280011] = SpecialWeightModes.Stats,
            [263962] = SpecialWeightModes.Flat,
            [268595] = SpecialWeightModes.Flat,
            [280181] = SpecialWeightModes.Flat,
            [267683] = SpecialWeightModes.Flat,
            [271536] = SpecialWeightModes.Flat,
            [271540] = SpecialWeightModes.Stats,
            [271546] = SpecialWeightModes.Stats,
            [272684] = SpecialWeightModes.Flat,
            [273088] = SpecialWeightModes.Flat,
            [275924] = SpecialWeightModes.Stats,
            [288424] = SpecialWeightModes.Flat,
            [289339] = SpecialWeightModes.Stats,
            [272983] = SpecialWeightModes.Flat,
            [274344] = SpecialWeightModes.Flat,
            [275968] = SpecialWeightModes.Flat,
            [275906] = SpecialWeightModes.Stats,
            [279527] = SpecialWeightModes.Flat,
            [280013] = SpecialWeightModes.Flat,
            [287803] = SpecialWeightModes.Deficit,
            [274762] = SpecialWeightModes.Flat,
            [275892] = SpecialWeightModes.Flat,
            [277665] = SpecialWeightModes.Flat,
            [278569] = SpecialWeightModes.Stats,
            [272976] = SpecialWeightModes.Flat,
            [273140] = SpecialWeightModes.Flat,
            [275477] = SpecialWeightModes.Flat,
            [273553] = SpecialWeightModes.Stats,
            [275860] = SpecialWeightModes.Stats,
            [277636] = SpecialWeightModes.Flat,
            [278760] = SpecialWeightModes.Flat,
            [278765] = SpecialWeightModes.Flat,
            [278505] = SpecialWeightModes.Flat,
            [278507] = SpecialWeightModes.Flat,
            [279642] = SpecialWeightModes.Stats,
            [275929] = SpecialWeightModes.Flat,
            [286832] = SpecialWeightModes.Flat,
            [288417] = SpecialWeightModes.Flat,
            [275144] = SpecialWeightModes.Flat,
            [278493] = SpecialWeightModes.Flat,
            [288973] = SpecialWeightModes.Flat,
            [275934] = SpecialWeightModes.Stats,
            [278528] = SpecialWeightModes.Flat,
            [287938] = SpecialWeightModes.Flat,
            [278537] = SpecialWeightModes.Flat,
            [288121] = SpecialWeightModes.Flat,
            [274596] = SpecialWeightModes.Stats,
            [277656] = SpecialWeightModes.Flat,
            [279854] = SpecialWeightModes.Flat,
            [275975] = SpecialWeightModes.Stats,
            [273291] = SpecialWeightModes.Flat,
            [289322] = SpecialWeightModes.Stats,
            [273131] = SpecialWeightModes.Deficit,
            [272898] = SpecialWeightModes.Stats,
            [277678] = SpecialWeightModes.Stats,
            [278617] = SpecialWeightModes.Stats,
            [275496] = SpecialWeightModes.Flat,
            [278615] = SpecialWeightModes.Flat,
            [278664] = SpecialWeightModes.Flat,
            [287649] = SpecialWeightModes.Flat,
            [288079] = SpecialWeightModes.Stats,
            [278675] = SpecialWeightModes.Stats,
            [275896] = SpecialWeightModes.Flat,
            [277673] = SpecialWeightModes.Flat,
            [275381] = SpecialWeightModes.Flat,
            [278709] = SpecialWeightModes.Flat,
            [277671] = SpecialWeightModes.Stats,
            [278697] = SpecialWeightModes.Stats,
            [273461] = SpecialWeightModes.Flat,
            [275388] = SpecialWeightModes.Flat,
            [272989] = SpecialWeightModes.Flat,
            [275974] = SpecialWeightModes.Flat,
            [278721] = SpecialWeightModes.Flat,
            [279878] = SpecialWeightModes.Stats,
            [275425] = SpecialWeightModes.Stats,
            [279909] = SpecialWeightModes.Stats,
            [277639] = SpecialWeightModes.Flat,
            [272836] = SpecialWeightModes.Stats,
            [277638] = SpecialWeightModes.Stats,
            [273093] = SpecialWeightModes.Flat,
            [272718] = SpecialWeightModes.Stats,
            [278487] = SpecialWeightModes.Flat,
            [278480] = SpecialWeightModes.Flat,
            [274081] = SpecialWeightModes.Stats,
            [278489] = SpecialWeightModes.Flat,
            [272932] = SpecialWeightModes.Stats,
            [273409] = SpecialWeightModes.Stats,
            [272738] = SpecialWeightModes.Flat,
            [274424] = SpecialWeightModes.Stats,
            [273338] = SpecialWeightModes.Flat,
            [273265] = SpecialWeightModes.Flat,
            [273319] = SpecialWeightModes.Flat,
            [273326] = SpecialWeightModes.Stats,
            [273346] = SpecialWeightModes.Deficit,
            [273420] = SpecialWeightModes.Deficit,
            [274444] = SpecialWeightModes.Stats,
            [276021] = SpecialWeightModes.Flat,
            [277676] = SpecialWeightModes.Stats,
            [277682] = SpecialWeightModes.Flat,
            [278661] = SpecialWeightModes.Stats,
            [278738] = SpecialWeightModes.Multiplier,
            [278747] = SpecialWeightModes.Stats,
            [288570] = SpecialWeightModes.Stats,
            [274594] = SpecialWeightModes.Flat,
            [272992] = SpecialWeightModes.Flat,
            [278577] = SpecialWeightModes.Flat,
            [279918] = SpecialWeightModes.Flat,
            [288754] = SpecialWeightModes.Flat,
            [279581] = SpecialWeightModes.Flat,
            [278500] = SpecialWeightModes.Flat,

            [287604] = SpecialWeightModes.Stats,
            [280625] = SpecialWeightModes.Stats,
            [280580] = SpecialWeightModes.Stats,
            [287662] = SpecialWeightModes.Stats,
            [287818] = SpecialWeightModes.Stats,
            [288749] = SpecialWeightModes.Stats,
            [288802] = SpecialWeightModes.Stats,
            [288953] = SpecialWeightModes.Stats,
            [287631] = SpecialWeightModes.Flat,
            [275917] = SpecialWeightModes.Flat,
            [273231] = SpecialWeightModes.Stats,
            [287773] = SpecialWeightModes.Flat,
            [272871] = SpecialWeightModes.Flat,
            [279806] = SpecialWeightModes.Stats,
            [274441] = SpecialWeightModes.Flat,
            [273262] = SpecialWeightModes.Stats,
            [278529] = SpecialWeightModes.Flat,
            [264198] = SpecialWeightModes.Stats,
            [273283] = SpecialWeightModes.Flat,
            [274590] = SpecialWeightModes.Flat,
            [286027] = SpecialWeightModes.Flat,

            [288164] = SpecialWeightModes.Flat,
            [278539] = SpecialWeightModes.Stats,
            [286585] = SpecialWeightModes.Flat,
            [287055] = SpecialWeightModes.Flat,
            [286229] = SpecialWeightModes.Flat,

            [273473] = SpecialWeightModes.Flat,
            [272935] = SpecialWeightModes.Flat,
            [275846] = SpecialWeightModes.Flat,
            [288979] = SpecialWeightModes.Deficit,
            [278681] = SpecialWeightModes.Stats,
            [279829] = SpecialWeightModes.Deficit,
            [272891] = SpecialWeightModes.Stats,
            [273521] = SpecialWeightModes.Flat,
            [275372] = SpecialWeightModes.Stats,
            [275395] = SpecialWeightModes.Flat,
            [287059] = SpecialWeightModes.Flat,
            [272944] = SpecialWeightModes.Flat,
            [273523] = SpecialWeightModes.Flat,
            [278737] = SpecialWeightModes.Flat,

            [275529] = SpecialWeightModes.Stats,
            [278751] = SpecialWeightModes.Flat,
            [278752] = SpecialWeightModes.Flat,

        };

        /// <summary>
        /// Role-specific entries that overlap keys in SpellToWeightMode with a different mode. For
        /// example, 280174 is Flat in the general table but Deficit here, and 268599 is Stats there
        /// but Flat here. Which mode applies depends on which table a caller checks.
        /// </summary>
        public static readonly Dictionary<int, SpecialWeightModes> SpellToTankWeightMode = new Dictionary<int, SpecialWeightModes>() {
            [268599] = SpecialWeightModes.Flat,
            [280174] = SpecialWeightModes.Deficit,
            [271536] = SpecialWeightModes.Deficit,
            [273140] = SpecialWeightModes.Deficit,
            [275477] = SpecialWeightModes.Deficit,
            [277636] = SpecialWeightModes.Deficit,
            [278760] = SpecialWeightModes.Deficit,
            [278765] = SpecialWeightModes.Deficit,
            [288802] = SpecialWeightModes.Flat,
            [288953] = SpecialWeightModes.Deficit,
        };

        /// <summary>
        /// Both ids are Stats in SpellToWeightMode and Flat here, so a healer lookup that consults
        /// this table can get a different mode than the general table gives.
        /// </summary>
        public static readonly Dictionary<int, SpecialWeightModes> SpellToHealerWeightMode = new Dictionary<int, SpecialWeightModes>() {
            [268599] = SpecialWeightModes.Flat,
            [288802] = SpecialWeightModes.Flat,
        };

        /// <summary>
        /// Private, so it is reached only through IsMasteryScaledFlat. The set holds ids that apply
        /// to every spec.
        /// </summary>
        static readonly HashSet<int> MasteryScaledFlat = new HashSet<int> {
            278528,
            278489,
            278500,
            278493,
            273093,
            272992,
            278577,
            279918,
            275917,
            279829,
            278721,
            278681,
            288164,
            286027,
            273473,
            287059,
            275496,
            278487,
            287773,
            278480,
            288080,
            275395,
            286229,
            286390,
        };

        /// <summary>
        /// Spec-specific additions to MasteryScaledFlat. Only PriestHoly has an entry so far.
        /// </summary>
        static readonly Dictionary<SubSpecs, HashSet<int>> SpecMasteryScaledFlat = new Dictionary<SubSpecs, HashSet<int>> {
            [SubSpecs.PriestHoly] = new HashSet<int>
            {
                280559,
            },
        };

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, the check is "in the shared set, or in this
        /// spec's own set". The spec's set is read only when TryGetValue succeeds. 280559 is true
        /// for PriestHoly and false for every other spec.
        /// </summary>
        public static bool IsMasteryScaledFlat(SubSpecs subspec, int azeriteId) {
            return MasteryScaledFlat.Contains(azeriteId) ||
                SpecMasteryScaledFlat.TryGetValue(subspec, out var hs) && hs.Contains(azeriteId);
        }

        /// <summary>
        /// While most traits seem to scale linearly, the following exceptions do not:
        /// </summary>
        public static readonly HashSet<int> NonLinearAzerites = new HashSet<int> {
            289339,
            278484,
            288424,
            278479,
            280011,
            280010,
            278487,
            278480,
            278482,
            288754,
            278500,
            279581,
            278493,
            273231,
            278502,
            278501,
            288878,
            272983,
            287773,
            273367,
            272871,
            279524,
            278509,
            273338,
            276021,
            289314,
            278510,
            278511,
            279552,
            274432,
            287251,
            279642,
            278515,
            278513,
            287093,
            278529,
            279806,
            278530,
            272717,
            278531,
            287707,
            264198,
            288570,
            278532,
            270669,
            273326,
            278536,
            278538,
            272932,
            288164,
            278542,
            278541,
            272792,
            278571,
            285958,
            277667,
            279875,
            278576,
            286585,
            287055,
            279918,
            278577,
            288634,
            278594,
            280017,
            278609,
            287126,
            278605,
            286390,
            278629,
            275541,
            278643,
            287355,
            287336,
            278645,
            278659,
            288340,
            275722,
            277682,
            286573,
            278666,
            273488,
            278676,
            288979,
            272935,
            275846,
            275896,
            278683,
            277673,
            286121,
            278681,
            277666,
            279829,
            286949,
            278719,
            287768,
            272992,
            287300,
            278727,
            289364,
            278721,
            287059,
            278737,
            279878,
            287637,
            278748,
            278751,
            278752,
            288452,
            275395,
            288080,
            278758,
            278757,
            288056,
            287377,
            272824,
            275529,
        };

        /// <summary>
        /// The following azerites are nonlinear but deserve a manual polynomial approximation
        /// </summary>
        public static readonly HashSet<int> PolyAzerites = new HashSet<int> {

            275395,
            273231,
            278500,
            264198,
            272932,
            278681,
            277666,
            272992,
            287773,
            272871,
            288979,
            288080,
            287059,
            278493,
            287055,
            275529,

        };

        /// <summary>
        /// Azerite ids flagged as damage-only. Several of them, such as 266936 and 280582, also
        /// carry a weight mode in SpellToWeightMode.
        /// </summary>
        public static readonly HashSet<int> DamageOnlyAzerites = new HashSet<int> {

            263987,
            266936,
            266937,
            273150,
            273790,
            280163,
            280168,
            280284,
            280380,
            280402,
            280582,
            280627,
            279527,

        };

        /// <summary>
        /// Trinket item ids flagged as damage-only. Many of them also appear in ItemToWeightMode,
        /// such as 158367 with mode Flat.
        /// </summary>
        public static readonly HashSet<int> DamageOnlyTrinkets = new HashSet<int> {

            158216,
            158224,
            158367,
            158555,
            159125,
            159611,
            159619,
            159644,
            159660,
            160263,
            160650,
            160654,
            161119,
            161125,
            163703,
            165570,
            165574,
            165806,
            158319,
            158374,
            159628,
            159653,
            160648,
            165568,
            165579,
            165660,

        };

        /// <summary>
        /// Both ids also appear in PolyAzerites and NonLinearAzerites, and 278681 also carries a
        /// 0.8 entry in StaticAzeriteModifiers.
        /// </summary>
        public static readonly HashSet<int> SpafAzerites = new HashSet<int> {
            278681,
            275395,
        };

        /// <summary>
        /// Pairs each azerite id with a stat and a coefficient that do not depend on spec. Three of
        /// the five ids, 272932, 264198 and 277666, are also in PolyAzerites.
        /// </summary>
        public static readonly Dictionary<int, (WowStats, double)> StaticAzeriteEstimates = new Dictionary<int, (WowStats, double)> {
            [277638] = (WowStats.CriticalStrike, 0.7045038),
            [272898] = (WowStats.Mastery, 0.6239967999999999),
            [272932] = (WowStats.Haste, 0.2473701),
            [264198] = (WowStats.Haste, 0.8858526),
            [277666] = (WowStats.Mastery, 1.0112091),
        };

        /// <summary>
        /// A single azerite id. It is absent from StaticAzeriteEstimates and has the Stats mode in
        /// SpellToWeightMode.
        /// </summary>
        public static readonly HashSet<int> AzeriteUseTankStaticEstimate = new HashSet<int> {
            280178,
        };

        /// <summary>
        /// A per-id scale factor: 273409 maps to 0.5, and 278681 maps to 0.8.
        /// </summary>
        public static readonly Dictionary<int, double> StaticAzeriteModifiers = new Dictionary<int, double> {
            [273409] = 0.5,
            [278681] = 0.8,
        };

        /// <summary>
        /// Three-level lookup: azerite id, then spec, then a bool, giving a stat and coefficient.
        /// Many specs list only the true entry. For example, 266180 for DeathKnightUnholy has no
        /// false entry, so a lookup with false finds nothing and must use TryGetValue at each level
        /// to avoid KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> SpecificStaticAzeriteEstimates = new Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> {
            [266180] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>() {
                [SubSpecs.DeathKnightUnholy] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.HunterBeastMastery] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.HunterSurvival] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>() {
                    // WarlockDemonology is one of the few specs whose two bool entries differ for
                    // this id: 0.2519... under false and 0.3760... under true.
                    [false] = (WowStats.Haste, 0.251964756),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.WarlockDestruction] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
                [SubSpecs.WarriorArms] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.4596372),
                },
                [SubSpecs.WarriorArms] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.4596372),
                },
                [SubSpecs.WarriorFury] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.37606680000000003),
                    [true] = (WowStats.Haste, 0.37606680000000003),
                },
            },
            [280407] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>() {
                [SubSpecs.DeathKnightUnholy] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.HunterBeastMastery] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.46579692),
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.46579692),
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.46579692),
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.MonkWindwalker] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.MageFrost] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 1.07335812),
                },

                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.46579692),
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.WarlockDestruction] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 1.07335812),
                },
                [SubSpecs.WarriorArms] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 1.3163826),
                },
            },
            [273682] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>() {
                [SubSpecs.HunterBeastMastery] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.5490056),
                    [true] = (WowStats.Haste, 0.5490056),
                },
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.5490056),
                },
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.5490056),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.6334679999999999),
                    [true] = (WowStats.Haste, 0.6334679999999999),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.4645432),
                    [true] = (WowStats.Haste, 0.4645432),
                },
            },
            [287467] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>() {
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>() {
                    [false] = (WowStats.Haste, 0.46579692),
                    [true] = (WowStats.Haste, 0.46579692),
                },
            },
        };

        /// <summary>
        /// Same three-level shape as SpecificStaticAzeriteEstimates, keyed by item id. 159615 for
        /// WarlockDemonology shows that the bool key can change the value, with 0.336... under
        /// false and 0.5015... under true.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> SpecificStaticItemEstimates = new Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> {
            [160652] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.574194),
                    [true] = (WowStats.Haste, 0.574194),
                },
            },
            [159614] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.65731715),
                    [true] = (WowStats.Haste, 0.65731715),
                },
                [SubSpecs.MonkWindwalker] = new Dictionary<bool, (WowStats, double)>() {
                    [true] = (WowStats.Haste, 0.65731715),
                },
            },
            [166418] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.4512299800000001),
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
            },
            [165581] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.4512299800000001),
                    [true] = (WowStats.Haste, 0.4512299800000001),
                },
            },
            [161377] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.3779157),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.3779157),
                },
            },
            [165580] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.WarriorArms] = new Dictionary<bool, (WowStats, double)>
                {
                    [true] = (WowStats.Haste, 0.704537262),
                },
            },
            [159615] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.5015520000000001),
                    [true] = (WowStats.Haste, 0.5015520000000001),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.3360398400000001),
                    [true] = (WowStats.Haste, 0.5015520000000001),
                },
            },
            [158371] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.5600949200000002),
                    [true] = (WowStats.Haste, 0.5600949200000002),
                },
            },
            [167835] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 0.290333),
                    [true] = (WowStats.Haste, 0.290333),
                },
            },
        };

        /// <summary>
        /// Same three-level shape, keyed by enchant id. The coefficients here are whole numbers
        /// such as 210, 175 and 182, not the fractions used in the azerite and item tables. Within
        /// 5956, HunterMarksmanship has 182 while HunterBeastMastery has 175.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> SpecificStaticEnchantEstimates = new Dictionary<int, Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>>> {
            [5963] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.HunterBeastMastery] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
                [SubSpecs.MageFire] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
                [SubSpecs.MonkWindwalker] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
                [SubSpecs.PriestShadow] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
                [SubSpecs.WarlockDemonology] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 210),
                    [true] = (WowStats.Haste, 210),
                },
            },
            [5956] = new Dictionary<SubSpecs, Dictionary<bool, (WowStats, double)>> {
                [SubSpecs.HunterBeastMastery] = new Dictionary<bool, (WowStats, double)>
                {
                    [false] = (WowStats.Haste, 175),
                    [true] = (WowStats.Haste, 175),
                },
                [SubSpecs.HunterMarksmanship] = new Dictionary<bool, (WowStats, double)>
                {
                    // HunterMarksmanship uses 182 for both bool keys, where the same enchant gives
                    // HunterBeastMastery 175.
                    [false] = (WowStats.Haste, 182),
                    [true] = (WowStats.Haste, 182),
                },
            },
        };

        /// <summary>
        /// Coefficient by which to multiply the DPS score of a given spec to normalize it
        /// relative to the other specs’ DPS scores
        /// </summary>
        public static readonly Dictionary<SubSpecs, double> DpsDisplayMods = new Dictionary<SubSpecs, double> {
            [SubSpecs.DeathKnightFrost] = 0.967,
            [SubSpecs.DeathKnightUnholy] = 0.987,
            [SubSpecs.DemonHunterHavoc] = 0.974,
            [SubSpecs.DruidBalance] = 1.054,
            [SubSpecs.DruidFeral] = 0.876,
            [SubSpecs.HunterBeastMastery] = 1.005,
            [SubSpecs.HunterMarksmanship] = 1.007,
            [SubSpecs.HunterSurvival] = 0.844,
            [SubSpecs.MageArcane] = 1.014,
            [SubSpecs.MageFire] = 0.984,
            [SubSpecs.MageFrost] = 0.987,
            [SubSpecs.MonkWindwalker] = 0.956,
            [SubSpecs.PaladinRetribution] = 0.969,
            [SubSpecs.PriestShadow] = 1.102,
            [SubSpecs.RogueAssassination] = 0.951,
            [SubSpecs.RogueOutlaw] = 0.975,
            [SubSpecs.RogueSubtlety] = 0.962,
            [SubSpecs.ShamanElemental] = 1.064,
            [SubSpecs.ShamanEnhancement] = 0.98,
            [SubSpecs.WarlockAffliction] = 1.1,
            [SubSpecs.WarlockDemonology] = 1.005,
            [SubSpecs.WarlockDestruction] = 1.104,
            [SubSpecs.WarriorArms] = 0.979,
            [SubSpecs.WarriorFury] = 0.993,
        };
    }
}
