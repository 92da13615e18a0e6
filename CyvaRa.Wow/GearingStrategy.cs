/*
 * Holds one gearing strategy: integer stat weights and caps scaled by MULTIPLIER, special weights
 * for talents, set bonuses, legendaries, relics, enchants, runeforges and trinkets, and role-based
 * defaults for boss and rotation. Static helpers build and parse string keys whose first three
 * letters name their kind, and IndexKey joins a normalized boss, rotation, defining talents, set
 * bonuses and legendaries into one lower-case lookup key using static tables. Validate fills
 * item-level bounds, strips retired stats and enforces the weight and cap rules. Clean rounds
 * special-weight points by key prefix. Special weights resolve by interpolating over item-level
 * points in one or two dimensions, or by a linear regression that can be scaled and divided by a
 * reference weight. Clone deep-copies most collections so a copy can be edited apart from its
 * source, and ToSimple drops the bulky data from such a copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyvaRa.Wow
{
    public class GearingStrategy
    {
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_DPS2 = "GarmetraTrainingDummyDps";
        /// <summary>
        /// Role defaults: NormalizeBoss and GetDefaultStrategy pick DEFAULT_BOSS_TANK for tanks,
        /// DEFAULT_BOSS_HEAL for healers and DEFAULT_BOSS_DPS for everyone else.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_DPS = "GarmetraUrsocHeroic";
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_HEAL = "GarmetraHealerRaid420";
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_TANK2 = "GarmetraMythicPlus";
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_TANK = "GarmetraUrsocHeroic";
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration"), SuppressMessage("ReSharper", "UseStringInterpolation")]
        public const string DEFAULT_BOSS_AOE_DPS = "GarmetraMythicPlus";

        /// <summary>
        /// All final weights and caps are multiplied by this value.
        /// </summary>
        public const int MULTIPLIER = 100;
        /// <summary>
        /// Scores are kept as integers scaled by MULTIPLIER, so a stored 1234 displays as 12.34.
        /// </summary>
        public static double ToDisplayScore(long score)
        {
            return score / (double)MULTIPLIER;
        }
        /// <summary>
        /// Inverse of ToDisplayScore. Convert.ToInt64 rounds to the nearest integer (ties to even)
        /// rather than truncating, so 12.34 gives 1234 even when the floating product lands just
        /// under it.
        /// </summary>
        public static long FromDisplayScore(double score)
        {
            return Convert.ToInt64(score * MULTIPLIER);
        }

        /// <summary>
        /// Every key builder starts with a three-letter prefix. The split methods strip exactly
        /// three characters and Clean switches on them, so a new prefix must keep that length. This
        /// overload takes digits as given: "1213121" gives "tal1213121".
        /// </summary>
        public static string TalentKey(string talents)
        {
            return string.Format("tal{0}", talents);
        }
        /// <summary>
        /// Joins with no separator, so {1,2,1} gives "tal121". Each entry must be a single digit to
        /// match the string overload.
        /// </summary>
        public static string TalentKey(int[] talents)
        {
            return string.Format("tal{0}", string.Join("", talents));
        }
        public static string LegendaryKey(int itemId)
        {
            return string.Format("leg{0}", itemId);
        }
        /// <summary>
        /// Builds "seg{bonuses};{legendaries}". Bonuses with a count of zero are dropped, and the
        /// rest are written as setId_count joined by commas. Legendary ids are joined by "_". The
        /// ";" keeps the two parts apart even though both use "_".
        /// </summary>
        public static string SetAndLegendaryKeyV3(Dictionary<int, int> bonuses, IEnumerable<int> itemIds)
        {
            // ReSharper disable once PossibleMultipleEnumeration
            var set = string.Join(",", bonuses.Where(x => x.Value > 0).Select(x => string.Format("{0}_{1}", x.Key, x.Value)).InOrder());
            // An empty part becomes "0" so the split method still finds two parts and can map "0"
            // back to an empty collection. For example, no bonuses with legendary 9 gives
            // "seg0;9".
            if (string.IsNullOrEmpty(set)) set = "0";
            // ReSharper disable once PossibleMultipleEnumeration
            var legendaries = string.Join("_", itemIds.InOrder());
            if (string.IsNullOrEmpty(legendaries)) legendaries = "0";
            return string.Format("seg{0};{1}", set, legendaries);
        }
        /// <summary>
        /// Reverses SetAndLegendaryKeyV3: Substring(3) drops "seg", bonus entries split on "_" into
        /// set id and count, and legendary ids split on "_". A key with no ";" throws at parts[1],
        /// and non-numeric text throws from int.Parse. A repeated set id keeps its last count.
        /// </summary>
        public static Tuple<Dictionary<int, int>, List<int>> SplitSetAndLegendaryKeyV3(string key)
        {
            var parts = key.Substring(3).Split(';');
            var bonuses = new Dictionary<int, int>();
            if (parts[0] != "0")
            {
                foreach (var x in parts[0].Split(','))
                {
                    var y = x.Split('_');
                    bonuses[int.Parse(y[0])] = int.Parse(y[1]);
                }
            }
            var legendaries = new List<int>();
            if (parts[1] != "0")
            {
                legendaries.AddRange(parts[1].Split('_').Select(x => int.Parse(x)));
            }
            return Tuple.Create(bonuses, legendaries);
        }
        /// <summary>
        /// SetBonusKey(5, 4) gives "set5_4", and SplitSetBonusKey turns that back into (5, 4).
        /// </summary>
        public static string SetBonusKey(int setId, int threshold)
        {
            return string.Format("set{0}_{1}", setId, threshold);
        }
        public static Tuple<int, int> SplitSetBonusKey(string key)
        {
            var parts = key.Substring(3).Split('_');
            return Tuple.Create(int.Parse(parts[0]), int.Parse(parts[1]));
        }
        public static string ArtifactPowerKey(int artifactPowerType)
        {
            return string.Format("rel{0}", artifactPowerType);
        }
        public static string EnchantKey(int enchantId)
        {
            return string.Format("ent{0}", enchantId);
        }
        /// <summary>
        /// Uses the enum's string form, so the key follows the Runeforges member name rather than
        /// its numeric value.
        /// </summary>
        public static string RuneforgeKey(Runeforges runeforge)
        {
            return string.Format("run{0}", runeforge);
        }
        public static string TrinketKey(int itemId)
        {
            return string.Format("trk{0}", itemId);
        }
        /// <summary>
        /// Ids pass through InOrder and are joined by "_". A single id therefore gives the same
        /// string as TrinketKey and TrinketKeyV3(int).
        /// </summary>
        public static string TrinketKeyV3(IEnumerable<int> itemIds)
        {
            return string.Format("trk{0}", string.Join("_", itemIds.InOrder()));
        }
        public static string TrinketKeyV3(int itemId)
        {
            return string.Format("trk{0}", itemId);
        }
        /// <summary>
        /// The Select is lazy, so int.Parse runs only when the result is enumerated, and format
        /// errors surface at that point rather than here.
        /// </summary>
        public static IEnumerable<int> SplitTrinketKeyV3(string key)
        {
            return key.Substring(3).Split('_').Select(x => int.Parse(x));
        }

        /// <summary>
        /// Read by AreProcMultipliersValid: a healer strategy needs a value of at least 1.
        /// </summary>
        public int CodeVersion { get; set; }
        public string Id { get; set; }
        public GearingStrategyTypes Method { get; set; }
        public SubSpecs SubSpec { get; set; }
        public string Abbreviation { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsCustom { get; set; }
        public string Username { get; set; }
        public string Version { get; set; }
        public string Boss { get; set; }
        public string Rotation { get; set; }
        public string VersionTitle { get; set; }
        public string RotationTitle { get; set; }
        public string BossTitle { get; set; }

        public string SimReportId { get; set; }

        /// <summary>
        /// Values are scaled by MULTIPLIER. Validate limits them to 0..9999 (0 to 99.99 displayed).
        /// GetWeight reads a missing stat as 0.
        /// </summary>
        public Dictionary<WowStats, int> Weights { get; set; }
        /// <summary>
        /// Weight applied past a stat's cap. Validate requires each one to be no higher than the
        /// normal weight, and positive for every capped stat.
        /// </summary>
        public Dictionary<WowStats, int> WeightsCapped { get; set; }
        /// <summary>
        /// Validate allows at most two entries, each greater than zero.
        /// </summary>
        public Dictionary<WowStats, int> Caps { get; set; }
        /// <summary>
        /// Validate rebuilds this map so its keys match Caps exactly, defaulting to Normal.
        /// </summary>
        public Dictionary<WowStats, CapTypes> CapTypes { get; set; }
        public int Intercept { get; set; }
        public double MlBase { get; set; }
        public List<MlListItem> MlList { get; set; }
        /// <summary>
        /// Keyed by item level. GetMinItemLevel and GetMaxItemLevel fall back to the smallest and
        /// largest key.
        /// </summary>
        public Dictionary<int, int[]> StatRatios { get; set; }
        public Dictionary<int, int[][]> StatDisplays { get; set; }
        /// <summary>
        /// Zero means unset. Validate then fills MinItemLevel and MaxItemLevel from GetMinItemLevel
        /// and GetMaxItemLevel.
        /// </summary>
        public int MinItemLevel { get; set; }
        public int MaxItemLevel { get; set; }

        public Dictionary<WowStats, double> ProcMultiplier { get; set; }
        public Dictionary<WowStats, double> UseMultiplier { get; set; }
        /// <summary>
        /// Keyed by the prefixed strings from the builders above. Clean rounds the points of each
        /// entry according to that prefix.
        /// </summary>
        public Dictionary<string, SpecialWeight> SpecialWeights { get; set; }
        public Dictionary<string, SpecialWeightV3> SpecialWeightsV3 { get; set; }
        public Dictionary<int, int> SpellToItemMap { get; set; }

        public string EquippedTalents { get; set; }
        public Dictionary<int, int> EquippedRelics { get; set; }
        public HashSet<string> EquippedSetBonuses { get; set; }
        public HashSet<string> EquippedSimpleSetBonuses { get; set; }
        public int EquippedNeckEnchant { get; set; }
        public Runeforges EquippedRuneforge { get; set; }
        public HashSet<int> EquippedLegendaries { get; set; }
        public List<KeyValuePair<int, int>> EquippedSpecialItems { get; set; }

        /// <summary>
        /// IsNonMultiplier and IsTrinketMultiplier decide how many decimals Clean keeps for
        /// "leg"/"set"/"rel" and "ent"/"trk" points.
        /// </summary>
        public bool IsNonMultiplier { get; set; }
        public bool IsTrinketMultiplier { get; set; }
        public ClassRoles Role { get; set; }
        /// <summary>
        /// True only when SpecialWeightsV3 exists and has at least one entry. A null map gives a
        /// null lifted comparison, which reads as false.
        /// </summary>
        public bool IsV3
        {
            get
            {
                return SpecialWeightsV3?.Count > 0;
            }
        }
        public bool IsOptitronCompatible { get; set; }
        public GearingStrategy SecondaryStrategy { get; set; }
        public double[] NpsToDeathChance { get; set; }
        public List<NpsBlendPoint> NpsBlendPoints { get; set; }

        public Dictionary<string, HashSet<string>> ClusterKeys { get; set; }
        public int ClusterVersion { get; set; }
        /// <summary>
        /// Digit string read by NormalizeTalents whenever either exclusion map is set. It must then
        /// hold at least seven digits.
        /// </summary>
        public string DefaultTalents { get; set; }
        /// <summary>
        /// Maps a talent row index to the choices NormalizeTalents replaces with the DefaultTalents
        /// digit. ClusterExcludedTalents adds further choices only when forCluster is true.
        /// </summary>
        public Dictionary<int, HashSet<int>> ExcludedTalents { get; set; }
        public Dictionary<int, HashSet<int>> ClusterExcludedTalents { get; set; }

        /// <summary>
        /// Only these five collections start non-null. Clone and Validate use Weights,
        /// WeightsCapped, Caps and CapTypes without null checks, so those four must stay non-null.
        /// </summary>
        public GearingStrategy()
        {
            Weights = new Dictionary<WowStats, int>();
            WeightsCapped = new Dictionary<WowStats, int>();
            Caps = new Dictionary<WowStats, int>();
            CapTypes = new Dictionary<WowStats, CapTypes>();
            SpecialWeights = new Dictionary<string, SpecialWeight>();
        }

        /// <summary>
        /// Starts from MemberwiseClone, which copies every field by reference, then replaces the
        /// collections below with new ones so edits to the copy leave the source alone. Fields not
        /// rebuilt here, such as EquippedSimpleSetBonuses, ExcludedTalents, ClusterExcludedTalents,
        /// SpellToItemMap and SecondaryStrategy, still point at the source's objects.
        /// </summary>
        public GearingStrategy Clone()
        {
            var result = (GearingStrategy)MemberwiseClone();
            result.Weights = new Dictionary<WowStats, int>(Weights);
            result.WeightsCapped = new Dictionary<WowStats, int>(WeightsCapped);
            result.Caps = new Dictionary<WowStats, int>(Caps);
            result.CapTypes = new Dictionary<WowStats, CapTypes>(CapTypes);
            // Each item is cloned as well, because MlListItem holds arrays that would otherwise be
            // shared.
            if (MlList != null) result.MlList = MlList.Select(x => x.Clone()).ToList();
            if (SpecialWeights != null)
            {
                result.SpecialWeights = new Dictionary<string, SpecialWeight>();
                foreach (var kv in SpecialWeights)
                {
                    result.SpecialWeights[kv.Key] = kv.Value.Clone();
                }
            }
            if (SpecialWeightsV3 != null)
            {
                result.SpecialWeightsV3 = new Dictionary<string, SpecialWeightV3>();
                foreach (var kv in SpecialWeightsV3)
                {
                    result.SpecialWeightsV3[kv.Key] = kv.Value.Clone();
                }
            }
            if (ProcMultiplier != null) result.ProcMultiplier = new Dictionary<WowStats, double>(ProcMultiplier);
            if (UseMultiplier != null) result.UseMultiplier = new Dictionary<WowStats, double>(UseMultiplier);
            // Copies each ratio array, not just the dictionary, so changing a copy's ratios leaves
            // the source intact.
            if (StatRatios != null) result.StatRatios = StatRatios.ToDictionary(x => x.Key, x => x.Value.ToArray());
            // StatDisplays is jagged, so both the outer array and each inner array are copied.
            if (StatDisplays != null)
            {
                result.StatDisplays = new Dictionary<int, int[][]>();
                foreach (var kv in StatDisplays)
                {
                    result.StatDisplays[kv.Key] = new int[kv.Value.Length][];
                    for (int i = 0; i < kv.Value.Length; ++i)
                    {
                        var inner = kv.Value[i];
                        result.StatDisplays[kv.Key][i] = inner.ToArray();
                    }
                }
            }
            if (EquippedLegendaries != null) result.EquippedLegendaries = new HashSet<int>(EquippedLegendaries);
            if (EquippedRelics != null) result.EquippedRelics = new Dictionary<int, int>(EquippedRelics);
            if (EquippedSetBonuses != null) result.EquippedSetBonuses = new HashSet<string>(EquippedSetBonuses);
            if (EquippedSpecialItems != null) result.EquippedSpecialItems = new List<KeyValuePair<int, int>>(EquippedSpecialItems);
            result.NpsToDeathChance = NpsToDeathChance?.ToArray();
            // A new list, but the NpsBlendPoint objects inside are the same instances as in the
            // source.
            result.NpsBlendPoints = NpsBlendPoints?.ToList();
            if (ClusterKeys != null)
            {
                result.ClusterKeys = new Dictionary<string, HashSet<string>>();
                foreach (var kv in ClusterKeys)
                {
                    result.ClusterKeys[kv.Key] = new HashSet<string>(kv.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// A missing stat reads as 0 because TryGetValue leaves the out value at its default.
        /// GetWeightCapped and GetCap behave the same way, so use HasCap to tell an absent cap from
        /// a zero one.
        /// </summary>
        public int GetWeight(WowStats stat)
        {
            int weight;
            Weights.TryGetValue(stat, out weight);
            return weight;
        }
        public int GetWeightCapped(WowStats stat)
        {
            int capped;
            WeightsCapped.TryGetValue(stat, out capped);
            return capped;
        }
        public int GetCap(WowStats stat)
        {
            int cap;
            Caps.TryGetValue(stat, out cap);
            return cap;
        }
        public bool HasCap(WowStats stat)
        {
            return Caps.ContainsKey(stat);
        }

        /// <summary>
        /// Non-healers always pass. Healers pass only when CodeVersion is 1 or higher.
        /// </summary>
        public bool AreProcMultipliersValid()
        {
            return CodeVersion >= 1 || !SubSpec.IsHealer();
        }

        /// <summary>
        /// Returns null for an empty or unknown key. SpecialWeightsV3 itself must be non-null once
        /// the key has text.
        /// </summary>
        public SpecialWeightV3 GetV3SpecialWeight(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            SpecialWeightV3 w;
            if (SpecialWeightsV3.TryGetValue(key, out w)) return w;
            return null;
        }

        /// <summary>
        /// Raises the player item level to at least 825, so 800 is evaluated as 825. Returns 0 when
        /// SpecialWeights is null or lacks the key.
        /// </summary>
        public double GetSpecialWeight(string key, int playerIlvl, int extraVal = 0)
        {
            playerIlvl = Math.Max(825, playerIlvl);
            // extraVal is raised only when positive, so 0 still means "no item level". That 0
            // later selects one-dimensional interpolation in GetInterpolatedValue.
            if (extraVal > 0) extraVal = Math.Max(825, extraVal);
            SpecialWeight w;
            if (SpecialWeights != null && SpecialWeights.TryGetValue(key, out w))
            {
                return w.GetValue(playerIlvl, extraVal);
            }
            return 0;
        }

        /// <summary>
        /// Starts from a Clone, so nulling these fields on the result leaves the source's data in
        /// place.
        /// </summary>
        public GearingStrategy ToSimple()
        {
            var result = Clone();
            result.MlList = null;
            result.SpecialWeights = null;
            result.SpecialWeightsV3 = null;
            result.ProcMultiplier = null;
            result.UseMultiplier = null;
            result.ClusterKeys = null;
            result.NpsToDeathChance = null;
            result.SpellToItemMap = null;
            return result;
        }

        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public string NormalizeTalents(string rawTalents, bool forCluster)
        {
            if (string.IsNullOrEmpty(rawTalents)) return null;
            var talents = new int[7];
            for (int i = 0; i < talents.Length; ++i)
            {
                // Reads only the first seven characters, and each must be a digit. A shorter
                // string throws IndexOutOfRangeException.
                talents[i] = int.Parse(rawTalents[i].ToString());
            }
            if (ExcludedTalents != null || ClusterExcludedTalents != null)
            {
                var defaults = new int[talents.Length];
                for (int i = 0; i < talents.Length; ++i)
                {
                    defaults[i] = int.Parse(DefaultTalents[i].ToString());
                }
                for (int i = 0; i < talents.Length; ++i)
                {
                    HashSet<int> excluded;
                    // For example, with raw "1213121", DefaultTalents "2222222" and
                    // ExcludedTalents {2: {1}}, row 2 holds an excluded 1 and the result is
                    // "1223121".
                    if ((ExcludedTalents != null && ExcludedTalents.TryGetValue(i, out excluded) && excluded.Contains(talents[i])) ||
                        (forCluster && ClusterExcludedTalents != null && ClusterExcludedTalents.TryGetValue(i, out excluded) && excluded.Contains(talents[i])))
                    {
                        talents[i] = defaults[i];
                    }
                }
            }
            return string.Join("", talents);
        }
        /// <summary>
        /// Builds "armor;legendaries;trinkets", with each part joined by commas and "0" standing
        /// for an empty part. Bonuses with a zero count are dropped. Unlike the V3 keys, it carries
        /// no prefix and uses commas for legendaries.
        /// </summary>
        public static string ClusterKey(Dictionary<int, int> bonuses, IEnumerable<int> legendaryIds, IEnumerable<int> trinketIds)
        {
            // ReSharper disable once PossibleMultipleEnumeration
            var armor = string.Join(",", bonuses.If().Where(x => x.Value > 0).Select(x => string.Format("{0}_{1}", x.Key, x.Value)).InOrder());
            if (string.IsNullOrEmpty(armor)) armor = "0";
            // ReSharper disable once PossibleMultipleEnumeration
            var legendaries = string.Join(",", legendaryIds.If().InOrder());
            if (string.IsNullOrEmpty(legendaries)) legendaries = "0";
            // ReSharper disable once PossibleMultipleEnumeration
            var trinkets = string.Join(",", trinketIds.If().InOrder());
            if (string.IsNullOrEmpty(trinkets)) trinkets = "0";
            return string.Format("{0};{1};{2}", armor, legendaries, trinkets);
        }

        /// <summary>
        /// The tank check runs first, so a subspec that passes both IsTank and IsHealer gets the
        /// tank default.
        /// </summary>
        public static string GetDefaultStrategy(SubSpecs subspec)
        {
            if (subspec.IsTank()) return DEFAULT_BOSS_TANK;
            if (subspec.IsHealer()) return DEFAULT_BOSS_HEAL;
            return DEFAULT_BOSS_DPS;
        }
        /// <summary>
        /// Boss identifiers grouped by role, in the same mixed case as the DEFAULT_BOSS constants.
        /// </summary>
        public static readonly HashSet<string> DpsBosses = new HashSet<string>(new [] { "GarmetraUrsocHeroic", "GarmetraMythicPlus" });
        public static readonly HashSet<string> HealBosses = new HashSet<string>(new [] { "GarmetraHealerRaid420", "GarmetraMythicPlus" });
        public static readonly HashSet<string> TankBosses = new HashSet<string>(new [] { "GarmetraUrsocHeroic", "GarmetraMythicPlus" });
        /// <summary>
        /// Per-spec rotation used by NormalizeRotation when none is given. Specs not listed fall
        /// back to "Garmetra{spec}Default".
        /// </summary>
        public static readonly Dictionary<SubSpecs, string> DefaultRotation = new Dictionary<SubSpecs, string>
        {
            { SubSpecs.DeathKnightUnholy, "GarmetraDeathKnightUnholy" },
            { SubSpecs.DruidRestoration, "GarmetraDruidRestorationSpreadHeal" },
            { SubSpecs.MonkMistweaver, "GarmetraMonkMistweaverMaxHeal" },
            { SubSpecs.PaladinHoly, "GarmetraPaladinHolyMaxHeal" },
            { SubSpecs.ShamanRestoration, "GarmetraShamanRestortationMaxHeal" },
            { SubSpecs.WarlockDestruction, "GarmetraWarlockDefaultDefault" },
        };
        /// <summary>
        /// Lower-cases the input. Null, empty, "auto" and the listed aliases map to the role
        /// default, so every alias for the same role ends at the same key.
        /// </summary>
        public static string NormalizeBoss(string boss, SubSpecs subspec)
        {
            boss = (boss?.ToLowerInvariant());
            if (string.IsNullOrEmpty(boss) || boss == "auto" || boss == "amrsingletargetmid" || boss == "amrsingletargetshort" || boss == "sustained" || boss == "sustainedhps")
            {
                boss = subspec.IsTank() ? DEFAULT_BOSS_TANK : (subspec.IsHealer() ? DEFAULT_BOSS_HEAL : DEFAULT_BOSS_DPS);
            }
            // Lower-cases again because the role defaults are mixed case. For example, "Auto" for
            // a tank gives "garmetraursocheroic".
            return boss.ToLowerInvariant();
        }
        /// <summary>
        /// Expects boss already normalized (lower case), as IndexKey passes it. Healers on mythic
        /// plus get a dungeon rotation. Otherwise a spec-specific default is used, or
        /// "Garmetra{spec}Default". Output is lower case.
        /// </summary>
        public static string NormalizeRotation(string boss, string rotation, SubSpecs subspec)
        {
            rotation = (rotation?.ToLowerInvariant());
            if (string.IsNullOrEmpty(rotation) || rotation == "auto" || rotation == "default")
            {
                // boss arrives lower case, so only lower-case names are compared here.
                if ((boss == "amrmythicplus" || boss == "mythicplus") && subspec.IsHealer())
                {
                    rotation = string.Format("Garmetra{0}MythicDungeon", subspec);
                }
                else if (!DefaultRotation.TryGetValue(subspec, out rotation))
                {
                    // TryGetValue sets rotation to null on a miss, so this assignment has to
                    // happen before ToLowerInvariant.
                    rotation = string.Format("Garmetra{0}Default", subspec);
                }
            }
            return rotation.ToLowerInvariant();
        }

        /// <summary>
        /// These tables start empty. With no entries, IndexKey produces all-zero talents, no
        /// bonuses and no legendaries. Talent entries are {row, choice}, set-bonus entries are
        /// {tier, pieces needed}, and ItemToSetBonusTier maps item id to tier.
        /// </summary>
        public static readonly Dictionary<SubSpecs, List<int[]>> DefiningTalents = new Dictionary<SubSpecs, List<int[]>>();
        public static readonly Dictionary<SubSpecs, List<int[]>> DefiningSetBonuses = new Dictionary<SubSpecs, List<int[]>>();
        public static readonly Dictionary<int, int> ItemToSetBonusTier = new Dictionary<int, int>();
        public static readonly Dictionary<SubSpecs, HashSet<int>> DefiningLegendaries = new Dictionary<SubSpecs, HashSet<int>>();

        public static string IndexKey(string boss, string rotation, CharacterProfile player)
        {
            var talents = new List<int[]>();
            foreach (var t in DefiningTalents.GetOrDefault(player.SubSpec, new List<int[]>()))
            {
                // Keeps a defining talent only when the player picked that choice in that row.
                // player.Talents must be indexable at every row the table names.
                if (player.Talents[t[0]] == t[1]) talents.Add(t);
            }
            var bonusCounter = new Dictionary<int, int>();
            var targetBonuses = DefiningSetBonuses.GetOrDefault(player.SubSpec, new List<int[]>());
            var targetLegendaries = DefiningLegendaries.GetOrDefault(player.SubSpec, new HashSet<int>());
            var legendaries = new List<int>();
            foreach (var item in player.Items.Values)
            {
                int tier;
                // Items outside ItemToSetBonusTier add nothing. Matching items are tallied per
                // tier through IncrementItem.
                if (ItemToSetBonusTier.TryGetValue(item.Id, out tier))
                {
                    bonusCounter.IncrementItem(tier);
                }
                if (targetLegendaries.Contains(item.Id)) legendaries.Add(item.Id);
            }
            var bonuses = new List<int[]>();
            foreach (var bc in bonusCounter)
            {
                foreach (var tb in targetBonuses)
                {
                    // A target {tier, n} is kept when that tier's tally is at least n. With a
                    // tally of 4 for tier 19, both {19,2} and {19,4} are kept.
                    if (tb[0] == bc.Key && tb[1] <= bc.Value) bonuses.Add(tb);
                }
            }
            return IndexKey(player.SubSpec, boss, rotation, talents, bonuses, legendaries);
        }

        public static string IndexKey(SubSpecs subspec, string boss, string rotation, List<int[]> talents, List<int[]> setBonuses, List<int> legendaries)
        {
            // The boss is normalized first because NormalizeRotation compares it in lower case.
            boss = NormalizeBoss(boss, subspec);
            rotation = NormalizeRotation(boss, rotation, subspec);

            // Rows without a defining talent stay 0. A kept talent {1,2} gives "0200000".
            var rawTalents = new int[7];
            if (talents != null)
            {
                foreach (var t in talents)
                {
                    rawTalents[t[0]] = t[1];
                }
            }
            var b2 = new Dictionary<int, int>();
            if (setBonuses != null)
            {
                foreach (var sb in setBonuses)
                {
                    // Keeps the highest threshold per tier, so {19,2} followed by {19,4} leaves 19
                    // mapped to 4.
                    if (b2.GetOrDefault(sb[0], 0) < sb[1]) b2[sb[0]] = sb[1];
                }
            }
            // Tiers are sorted so the same bonuses always produce the same text, for example
            // "19,4".
            var b2s = string.Join(";", b2.OrderBy(x => x.Key).Select(x => string.Format("{0},{1}", x.Key, x.Value)));
            var b3 = new List<int>();
            if (legendaries != null)
            {
                // Legendaries pass through InOrder and Distinct, so repeats and input order do not
                // change the key.
                b3 = legendaries.InOrder().Distinct().ToList();
            }

            // For example, DeathKnightUnholy with boss "GarmetraUrsocHeroic", no rotation, talent
            // {1,2}, bonus {19,4} and legendary 7 gives
            // "deathknightunholy_garmetraursocheroic_garmetradeathknightunholy_0200000_19,4_7".
            return string.Format("{0}_{1}_{2}_{3}_{4}_{5}", subspec, boss, rotation, string.Join("", rawTalents), b2s, string.Join(";", b3)).ToLowerInvariant();
        }

        /// <summary>
        /// Normalizes the strategy, then throws InvalidWeightsException on the first broken rule.
        /// The removals above run before the checks, so retired stats never fail them.
        /// </summary>
        public void Validate()
        {
            // Runs while the fields are still 0, so the getters fall through to StatRatios or to
            // the defaults of 875 and 955.
            if (MinItemLevel == 0) MinItemLevel = GetMinItemLevel();
            if (MaxItemLevel == 0) MaxItemLevel = GetMaxItemLevel();

            // Remove artifacts of old run and quick-setup
            Weights.Remove(WowStats.PvpPower);
            Weights.Remove(WowStats.PvpResilience);
            Weights.Remove(WowStats.Spirit);
            Weights.Remove(WowStats.Multistrike);
            WeightsCapped.Remove(WowStats.PvpPower);
            WeightsCapped.Remove(WowStats.PvpResilience);
            WeightsCapped.Remove(WowStats.Spirit);
            WeightsCapped.Remove(WowStats.Multistrike);
            Caps.Remove(WowStats.PvpPower);
            Caps.Remove(WowStats.PvpResilience);
            Caps.Remove(WowStats.Spirit);
            Caps.Remove(WowStats.Multistrike);
            CapTypes.Remove(WowStats.PvpPower);
            CapTypes.Remove(WowStats.PvpResilience);
            CapTypes.Remove(WowStats.Spirit);
            CapTypes.Remove(WowStats.Multistrike);

            // Rebuilds CapTypes from Caps: an orphan entry with no cap is dropped, and a cap with
            // no type gets Normal.
            var oldCapTypes = CapTypes;
            CapTypes = new Dictionary<WowStats, CapTypes>();
            foreach (var stat in Caps.Keys)
            {
                CapTypes capType;
                if (!oldCapTypes.TryGetValue(stat, out capType)) capType = CyvaRa.Wow.CapTypes.Normal;
                CapTypes[stat] = capType;
            }

            // With MULTIPLIER at 100, 9999 is the 99.99 named in the message.
            if (Weights.Any(x => x.Value > 9999 || x.Value < 0)) throw new InvalidWeightsException("All weights must be between 0 and 99.99.");
            foreach (var w in Weights)
            {
                int capped;
                WeightsCapped.TryGetValue(w.Key, out capped);
                // A missing capped weight counts as 0. The loop covers only stats present in
                // Weights.
                if (capped > w.Value) throw new InvalidWeightsException("The capped weight for " + w.Key.ToDisplayText() + " cannot be higher than the normal weight.");
            }
            if (Caps.Count > 2) throw new InvalidWeightsException("There are too many caps: the optimizer only allows up to two caps.");
            if (Caps.Any(x => x.Value <= 0)) throw new InvalidWeightsException("Caps must be greater than zero.");
            // Every capped stat needs a positive capped weight, which the comparison checks
            // directly.
            if (Caps.Any(x => !WeightsCapped.ContainsKey(x.Key) || !(WeightsCapped[x.Key] > 0))) throw new InvalidWeightsException("The capped weight for a stat must be greater than zero.");
            if (NpsBlendPoints?.Count > 0 && NpsToDeathChance != null)
            {
                // Checked only when blend points exist. Any death-chance value above 1 rejects the
                // strategy.
                if (NpsToDeathChance.Any(x => x > 1)) throw new InvalidWeightsException("This strategy was made before The Blender was supported. You will need to create a new gearing strategy.");
            }
        }

        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public void Clean()
        {
            if (SpecialWeights == null) return;
            foreach (var kv in SpecialWeights.ToList())
            {
                if (kv.Value.Points != null)
                {
                    var decimals = 0;
                    // Reads the three-letter prefix from the key builders. A key shorter than
                    // three characters throws here.
                    var type = kv.Key.Substring(0, 3);
                    switch (type)
                    {
                        case "run":
                            decimals = 4;
                            break;
                        case "leg":
                        case "set":
                        case "rel":
                            if (!IsNonMultiplier) decimals = 4;
                            break;
                        case "ent":
                            if (IsTrinketMultiplier) decimals = 4;
                            break;
                        case "trk":
                            if (IsTrinketMultiplier) decimals = 4;
                            break;
                    }
                    foreach (var p in kv.Value.Points)
                    {
                        // Math.Round defaults to ties-to-even, so with 0 decimals 2.5 becomes 2
                        // and 3.5 becomes 4.
                        p.Value = Math.Round(p.Value, decimals);
                    }
                }
            }
        }

        /// <summary>
        /// A set MinItemLevel wins. Otherwise the smallest StatRatios key is used, and 875 when
        /// there are no ratios.
        /// </summary>
        public int GetMinItemLevel()
        {
            if (MinItemLevel > 0) return MinItemLevel;
            if (StatRatios?.Count > 0) return StatRatios.Keys.Min();
            return 875;
        }
        /// <summary>
        /// Same order as GetMinItemLevel: a set value, then the largest StatRatios key, then 955.
        /// </summary>
        public int GetMaxItemLevel()
        {
            if (MaxItemLevel > 0) return MaxItemLevel;
            if (StatRatios?.Count > 0) return StatRatios.Keys.Max();
            return 955;
        }

        /// <summary>
        /// Replaces any existing entry for the key. The single point makes GetValue return mult at
        /// every item level. SpecialWeightsV3 must already exist.
        /// </summary>
        public void AddMultiplierV3(string key, double mult, bool isNonStacking)
        {
            SpecialWeightsV3[key] = new SpecialWeightV3 { IsMultiplier = true, IsNonStacking = isNonStacking, Points = new List<SpecialWeightPointV3>{ new SpecialWeightPointV3 { Value = mult } } };
        }
        /// <summary>
        /// A static amount stored as a single point, so it too is constant across item levels.
        /// </summary>
        public void AddStaticV3(string key, double amt)
        {
            SpecialWeightsV3[key] = new SpecialWeightV3 { IsMultiplier = false, Points = new List<SpecialWeightPointV3> { new SpecialWeightPointV3 { Value = amt } } };
        }

        /// <summary>
        /// Points must be ordered by ascending ItemLevel, because the first and last entries serve
        /// as the clamp range.
        /// </summary>
        public class SpecialWeightV3
        {
            public List<SpecialWeightPointV3> Points { get; set; }
            public HashSet<WowStats> Stats;
            public bool IsMultiplier;
            public bool IsNonStacking;

            public SpecialWeightV3 Clone()
            {
                var result = (SpecialWeightV3)MemberwiseClone();
                if (Points != null) result.Points = Points.Select(x => x.Clone()).ToList();
                return result;
            }
            public double GetValue()
            {
                if (Points?.Count > 0)
                {
                    // The value doesn't change at different ilvls
                    return Points[0].Value;
                }
                return 0;
            }
            public double GetValue(int ilvl)
            {
                if (Points?.Count > 0)
                {
                    if (Points.Count == 1)
                    {
                        // The value doesn't change at different ilvls
                        return Points[0].Value;
                    }
                    // Clamps into the table's range. For points (900, 1.0) and (920, 2.0), ilvl
                    // 880 returns 1.0, and ilvl 905 interpolates with p = 5/20 = 0.25 to return
                    // 1.25.
                    ilvl = Math.Max(ilvl, Points[0].ItemLevel);
                    ilvl = Math.Min(ilvl, Points[Points.Count - 1].ItemLevel);
                    SpecialWeightPointV3 previous = null;
                    foreach (var point in Points)
                    {
                        if (point.ItemLevel == ilvl) return point.Value;
                        if (point.ItemLevel > ilvl)
                        {
                            // Linearly interpolate between item levels
                            var p = (ilvl - previous.ItemLevel) / (double)(point.ItemLevel - previous.ItemLevel);
                            return previous.Value + (p * (point.Value - previous.Value));
                        }
                        previous = point;
                    }
                }
                return 0;
            }
        }

        public class SpecialWeightPointV3
        {
            public int ItemLevel;
            public double Value;

            public SpecialWeightPointV3 Clone()
            {
                return (SpecialWeightPointV3)MemberwiseClone();
            }
        }

        /// <summary>
        /// Uses the point table when Points has entries, and the regression Intercept +
        /// PlayerCoeff*player + ExtraCoeff*extra otherwise. The regression can be multiplied by
        /// Multiplier and divided by a Reference weight's value.
        /// </summary>
        public class SpecialWeight
        {
            /// <summary>
            /// Starts empty, so a new instance uses the regression until points are added.
            /// </summary>
            public List<SpecialWeightPoint> Points = new List<SpecialWeightPoint>();
            public double Intercept;
            public double PlayerCoeff;
            public double ExtraCoeff;
            public double Multiplier;

            public SpecialWeight Reference;

            /// <summary>
            /// Reference is cloned recursively, so a chain of references is copied in full.
            /// </summary>
            public SpecialWeight Clone()
            {
                var result = (SpecialWeight)MemberwiseClone();
                if (Points != null) result.Points = Points.Select(x => x.Clone()).ToList();
                if (Reference != null) result.Reference = Reference.Clone();
                return result;
            }

            public double GetValue(int playerIlvl, double extraVal)
            {
                if (Points?.Count > 0)
                {
                    // Interpolated value
                    return GetInterpolatedValue(playerIlvl, extraVal);
                }
                return GetRegressionValue(playerIlvl, extraVal);
            }

            /// <summary>
            /// A zero or negative itemLvl, which is how GetSpecialWeight passes "none", selects
            /// one-dimensional interpolation over PlayerItemLevel.
            /// </summary>
            private double GetInterpolatedValue(double playerIlvl, double itemLvl)
            {
                if (Points == null || Points.Count == 0) return 0;
                if (Points.Count == 1) return Points[0].Value;
                if (itemLvl <= 0) return GetSimpleInterpolatedValue(playerIlvl);
                return GetBilinearInterpolatedValue(playerIlvl, itemLvl);
            }
            private double GetSimpleInterpolatedValue(double playerIlvl)
            {
                // Like the V3 version, this needs points sorted by PlayerItemLevel. A value
                // outside the range clamps to the first or last point.
                playerIlvl = Math.Max(playerIlvl, Points[0].PlayerItemLevel);
                playerIlvl = Math.Min(playerIlvl, Points[Points.Count - 1].PlayerItemLevel);
                SpecialWeightPoint previous = null;
                foreach (var point in Points)
                {
                    if (point.PlayerItemLevel == playerIlvl) return point.Value;
                    if (point.PlayerItemLevel > playerIlvl)
                    {
                        // Linearly interpolate between item levels
                        var p = (playerIlvl - previous.PlayerItemLevel) / (point.PlayerItemLevel - previous.PlayerItemLevel);
                        return previous.Value + (p * (point.Value - previous.Value));
                    }
                    previous = point;
                }
                return 0;
            }
            /// <summary>
            /// Treats Points as a grid over (PlayerItemLevel, ItemLevel) and clamps both
            /// coordinates to the first and last points. Every bracketing pair must exist, or First
            /// throws InvalidOperationException.
            /// </summary>
            private double GetBilinearInterpolatedValue(double playerIlvl, double itemLvl)
            {
                playerIlvl = Math.Max(playerIlvl, Points[0].PlayerItemLevel);
                playerIlvl = Math.Min(playerIlvl, Points[Points.Count - 1].PlayerItemLevel);
                itemLvl = Math.Max(itemLvl, Points[0].ItemLevel);
                itemLvl = Math.Min(itemLvl, Points[Points.Count - 1].ItemLevel);

                var playerLow = Points.Last(x => x.PlayerItemLevel <= playerIlvl).PlayerItemLevel;
                var playerHigh = Points.First(x => x.PlayerItemLevel >= playerIlvl).PlayerItemLevel;
                var itemLow = Points.Last(x => x.ItemLevel <= itemLvl).ItemLevel;
                var itemHigh = Points.First(x => x.ItemLevel >= itemLvl).ItemLevel;

                var lll = Points.First(x => x.PlayerItemLevel == playerLow && x.ItemLevel == itemLow);
                // An exact grid hit returns that point's value without interpolating.
                if (playerHigh == playerLow && itemHigh == itemLow) return lll.Value;

                // The order matters: [low/low, high player/low item, low player/high item,
                // high/high]. The formulas below rely on these indices.
                var points = new List<SpecialWeightPoint> { lll };
                if (playerHigh > playerLow) points.Add(Points.First(x => x.PlayerItemLevel == playerHigh && x.ItemLevel == itemLow));
                if (itemHigh > itemLow) points.Add(Points.First(x => x.PlayerItemLevel == playerLow && x.ItemLevel == itemHigh));
                if (playerHigh > playerLow && itemHigh > itemLow) points.Add(Points.First(x => x.PlayerItemLevel == playerHigh && x.ItemLevel == itemHigh));

                double p;
                // With only two points, one coordinate lies exactly on a grid line, so plain
                // linear interpolation along the other axis is enough.
                if (points.Count == 2)
                {
                    if (playerHigh == playerLow)
                    {
                        p = (itemLvl - points[0].ItemLevel) / (points[1].ItemLevel - points[0].ItemLevel);
                    }
                    else
                    {
                        p = (playerIlvl - points[0].PlayerItemLevel) / (points[1].PlayerItemLevel - points[0].PlayerItemLevel);
                    }
                    return points[0].Value + (p * (points[1].Value - points[0].Value));
                }
                // Full bilinear case. With corners 1, 3, 5, 7 at player and item levels 900/910,
                // the query (905, 905) gives p1 = 0.5, v1 = 2, v2 = 6, p2 = 0.5 and a result of 4.
                var p1 = (playerIlvl - points[0].PlayerItemLevel) / (points[1].PlayerItemLevel - points[0].PlayerItemLevel);
                var v1 = points[0].Value + (p1 * (points[1].Value - points[0].Value));
                var v2 = points[2].Value + (p1 * (points[3].Value - points[2].Value));
                var p2 = (itemLvl - points[0].ItemLevel) / (points[2].ItemLevel - points[0].ItemLevel);
                return v1 + (p2 * (v2 - v1));
            }

            private double GetRegressionValue(int playerIlvl, double extraVal)
            {
                // For example, Intercept -10 and PlayerCoeff 0.02 at level 900 give 8. A
                // Multiplier of 1.5 makes that 12, and a reference value of 4 brings it to 3.
                var result = Intercept + (PlayerCoeff * playerIlvl) + (ExtraCoeff * extraVal);
                if (Multiplier > 0)
                {
                    result *= Multiplier;
                }
                if (Reference != null)
                {
                    var refVal = Reference.GetValue(playerIlvl, extraVal);
                    if (refVal > 0)
                    {
                        result /= refVal;
                    }
                }
                // A negative result at low item levels is re-evaluated at 820. Because 820 fails
                // the playerIlvl < 820 test, the retry cannot recurse again and ends in the
                // Math.Max clamp.
                if (result < 0 && playerIlvl < 820)
                {
                    return GetValue(820, extraVal);
                }
                return Math.Max(result, 0);
            }

            /// <summary>
            /// Joins the regression terms and the Reference's own string recursively. Points and
            /// Multiplier are not included.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}_{1}_{2}_{3}", Intercept, PlayerCoeff, ExtraCoeff, Reference?.ToString());
            }
        }

        public class SpecialWeightPoint
        {
            public double PlayerItemLevel;
            public double ItemLevel;
            public double Value;
            public bool IsSet;
            public bool IsCalculated;
            public SpecialWeightPoint Clone()
            {
                return (SpecialWeightPoint)MemberwiseClone();
            }
        }

        public class MlListItem
        {
            public double C;
            public int[] B;
            public int[] S;

            /// <summary>
            /// Copies both arrays so a cloned item can be edited without touching the source's
            /// arrays.
            /// </summary>
            public MlListItem Clone()
            {
                var result = (MlListItem)MemberwiseClone();
                if (B != null) result.B = B.ToArray();
                if (S != null) result.S = S.ToArray();
                return result;
            }
            public string ToStatKey()
            {
                // Concatenates B then S, orders them through InOrder, and joins them with commas.
                return string.Join(",", B.If().Concat(S.If()).InOrder());
            }
        }

        /// <summary>
        /// Validate checks NpsToDeathChance against 1 only when at least one of these points is
        /// present.
        /// </summary>
        public class NpsBlendPoint
        {
            public bool IsDeathChance { get; set; }
            public double Value { get; set; }
            public double Percent { get; set; }
        }
    }
}
