/*
 * Builds and parses the three-letter-prefixed string keys (such as "set", "ent", "trk", "tin",
 * "azt" and "ain") that index SpecialWeightsV3, and turns the stored SpecialWeightV3 entries into
 * SpecialWeightValue results. Each lookup builds a key, fetches the entry, and picks a mode from
 * the entry's flags. It then takes a value from the entry's item-level points and, for
 * single-item, set and enchant lookups, adds a FlatWeights mode when one is keyed the same. Stat
 * weights and caps sit in three dictionaries; Validate fills item-level defaults, strips some
 * stats and enforces weight and cap rules. ToSlim copies the strategy through JSON into
 * GearingStrategySlim and rebuilds its special weights from the V3 entries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class GearingStrategySimple : IOptimizerStrategy, IPolynomialStrategy
    {
        public static string TalentKey(string talents)
        {
            return $"tal{talents}";
        }

        /// <summary>
        /// Digits are joined with no separator, so {1, 2, 3} gives "tal123", the same key as the
        /// string overload given "123".
        /// </summary>
        public static string TalentKey(int[] talents)
        {
            return $"tal{string.Join("", talents)}";
        }

        /// <summary>
        /// For set 5 at threshold 2 the key is "set5_2"; SplitSetBonusKey reverses this.
        /// </summary>
        public static string SetBonusKey(int setId, int threshold)
        {
            return $"set{setId}_{threshold}";
        }

        /// <summary>
        /// Drops the three-character prefix and splits on '_'; int.Parse throws FormatException if
        /// either part is not an integer.
        /// </summary>
        public static (int setId, int threshold) SplitSetBonusKey(string key)
        {
            var parts = key.Substring(3).Split('_');
            return (int.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>
        /// Main-hand 10 and off-hand 0 give "ent10_0"; SplitEnchantKey reads the two numbers back
        /// in the same order.
        /// </summary>
        public static string EnchantKey(int mhEnchantId, int ohEnchantId)
        {
            return $"ent{mhEnchantId}_{ohEnchantId}";
        }

        public static (int mhEnchantId, int ohEnchantId) SplitEnchantKey(string key)
        {
            var parts = key.Substring(3).Split('_');
            return (int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public static string TrinketKey(int itemId)
        {
            return $"trk{itemId}";
        }

        /// <summary>
        /// The ids are joined with '_' in the sequence InOrder returns, so lookups and ListWeights
        /// only match when both sides build the key through this method.
        /// </summary>
        public static string TrinketComboKey(IEnumerable<int> itemIds)
        {
            return "tin" + string.Join("_", itemIds.InOrder());
        }

        /// <summary>
        /// Lazy: the ints are parsed as the result is enumerated, so a malformed key throws then,
        /// not at the call.
        /// </summary>
        public static IEnumerable<int> SplitTrinketComboKey(string key)
        {
            return key.Substring(3).Split('_').Select(x => int.Parse(x));
        }

        public static string AzeriteKey(int azeriteId)
        {
            return $"azt{azeriteId}";
        }

        /// <summary>
        /// Same layout as TrinketComboKey but with the "ain" prefix.
        /// </summary>
        public static string AzeriteComboKey(IEnumerable<int> azeriteIds)
        {
            return "ain" + string.Join("_", azeriteIds.InOrder());
        }

        public static IEnumerable<int> SplitAzeriteComboKey(string key)
        {
            return key.Substring(3).Split('_').Select(x => int.Parse(x));
        }

        public int StrategyVersion { get; set; }
        public bool HasDisplayRecord { get; set; }
        public string Username { get; set; }
        public int CodeVersion { get; set; }
        public string Id { get; set; }
        public void SetNewId()
        {
            Id = TrUtil.NewGuid();
        }

        /// <summary>
        /// True only for 32 characters that Guid.TryParse accepts, i.e. the digits-only form; a
        /// hyphenated 36-character GUID gives false, and null gives false because null?.Length
        /// compares unequal to 32.
        /// </summary>
        public static bool IsCustomId(string id)
        {
            return id?.Length == 32 && Guid.TryParse(id, out _);
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public SubSpecs SubSpec { get; set; }
        public bool IsBaller { get; set; }
        public bool IsNeg { get; set; }
        public bool IsCustom { get; set; }
        public bool IsImaginary { get; set; }
        public string Version { get; set; }
        public string Boss { get; set; }
        public string Rotation { get; set; }
        public Difficulties Difficulty { get; set; }
        public string VersionTitle { get; set; }
        public string RotationTitle { get; set; }
        public string BossTitle { get; set; }
        public string SimReportId { get; set; }
        public GearingStrategyTypes Method { get; set; }
        public ClassRoles Role { get; set; }
        public int Intercept { get; set; }
        public double MlBase { get; set; }
        public List<MlListItem> MlList { get; set; }

        public int MinItemLevel { get; set; }
        public int MaxItemLevel { get; set; }
        public double[] NpsToDeathChance { get; set; }


        public GearingStrategySimple SecondaryStrategy { get; set; }
        /// <summary>
        /// Exposes the concrete secondary strategy through the interface property, so both views
        /// return the same object.
        /// </summary>
        IOptimizerStrategy IOptimizerStrategy.SecondaryStrategy => SecondaryStrategy;

        public string EquippedTalents { get; set; }
        public List<int[]> EquippedAzeritePowers { get; set; }
        public HashSet<string> EquippedSimpleSetBonuses { get; set; }
        public int EquippedMainHandEnchant { get; set; }
        public int EquippedOffHandEnchant { get; set; }
        public List<int[]> EquippedSpecialItems { get; set; }
        /// <summary>
        /// These three dictionaries start empty so the Get methods below and Validate work on a
        /// freshly built instance.
        /// </summary>
        public Dictionary<WowStats, int> Weights { get; set; } = new Dictionary<WowStats, int>();
        public Dictionary<WowStats, int> WeightsCapped { get; set; } = new Dictionary<WowStats, int>();
        public Dictionary<WowStats, int> Caps { get; set; } = new Dictionary<WowStats, int>();
        public Dictionary<string, FlatWeightModes> FlatWeights { get; set; }
        public HashSet<int> RatingAzerites { get; set; }
        public Dictionary<string, double> WeightBases { get; set; }
        public Dictionary<string, List<MlListItem>> WeightLists { get; set; }
        public double LeechDpsBase { get; set; }
        public int TankItemLevel { get; set; }
        public Dictionary<Difficulties, double> TankReferenceScores { get; set; }

        public GearingStrategySimple()
        {
        }

        /// <summary>
        /// A stat missing from Weights yields 0 through TryGetValue's default, not an exception;
        /// GetWeightCapped and GetCap behave the same.
        /// </summary>
        public int GetWeight(WowStats stat)
        {
            Weights.TryGetValue(stat, out var result);
            return result;
        }

        public int GetWeightCapped(WowStats stat)
        {
            WeightsCapped.TryGetValue(stat, out var result);
            return result;
        }

        public int GetCap(WowStats stat)
        {
            Caps.TryGetValue(stat, out var result);
            return result;
        }

        public Dictionary<string, SpecialWeightV3> SpecialWeightsV3 { get; set; }

        /// <summary>
        /// One special weight: flags that ConvertMode turns into a mode, an optional stat set, and
        /// value points keyed by item level.
        /// </summary>
        public class SpecialWeightV3
        {
            public HashSet<WowStats> Stats;
            public bool IsMultiplier;
            public bool IsNonStacking;
            public bool IsDeficit;

            public List<SpecialWeightPointV3> Points { get; set; }

            public override string ToString()
            {
                // Produces flags, sorted stats and points separated by '|', e.g.
                // "False|False|False||400:10.000000"; a null stat set prints as empty.
                return $"{IsMultiplier}|{IsNonStacking}|{IsDeficit}|{string.Join(",", (Stats ?? new HashSet<WowStats>()).InOrder())}|{string.Join(",", Points.Select(x => x.ToString()))}";
            }

            public SpecialWeightV3 Clone()
            {
                // MemberwiseClone leaves the clone sharing the Stats set with the original, while
                // the Points list and each point are copied so the clone's points can be edited
                // independently.
                var result = (SpecialWeightV3)MemberwiseClone();
                if (Points != null)
                {
                    result.Points = Points.Select(x => x.Clone()).ToList();
                }
                return result;
            }

            /// <summary>
            /// Uses only the first point, ignoring item level; 0 when there are no points.
            /// </summary>
            public double GetValue()
            {
                if (Points?.Count > 0)
                {
                    return Points[0].GetValue();
                }
                return 0;
            }

            /// <summary>
            /// Points must be in ascending ItemLevel order: the level is clamped to the first and
            /// last points, then the first point at or above it ends the scan. For points (400, 10)
            /// and (420, 30), level 410 gives f = 0.5 and 10 + 0.5 × 20 = 20; level 380 clamps to
            /// 400 and gives 10; level 430 clamps to 420 and gives 30.
            /// </summary>
            public double GetValue(int ilvl)
            {
                if (Points?.Count > 0)
                {
                    // With one point the value does not depend on level, so no clamping is needed.
                    if (Points.Count == 1)
                    {
                        return Points[0].GetValue();
                    }
                    ilvl = Math.Max(ilvl, Points[0].ItemLevel);
                    ilvl = Math.Min(ilvl, Points[Points.Count - 1].ItemLevel);
                    SpecialWeightPointV3 last = null;
                    foreach (var p in Points)
                    {
                        if (p.ItemLevel == ilvl)
                        {
                            return p.GetValue();
                        }
                        // The clamp guarantees the first point matches at ==, so 'last' is already
                        // set when this branch runs in a sorted list.
                        if (p.ItemLevel > ilvl)
                        {
                            var f = (double)(ilvl - last.ItemLevel) / (double)(p.ItemLevel - last.ItemLevel);
                            return last.GetValue() + f * (p.GetValue() - last.GetValue());
                        }
                        last = p;
                    }
                }
                return 0;
            }
        }

        public class SpecialWeightPointV3
        {
            public int ItemLevel;
            public double Value;

            public SpecialWeightPointV3()
            {
            }

            public SpecialWeightPointV3(int ilvl, double val)
            {
                ItemLevel = ilvl;
                Value = val;
            }

            public double GetValue()
            {
                // NaN and infinite values read as 0, so a broken point cannot poison sums built
                // from it.
                if (!double.IsNaN(Value) && !double.IsInfinity(Value))
                {
                    return Value;
                }
                return 0;
            }

            public SpecialWeightPointV3 Clone()
            {
                return (SpecialWeightPointV3)MemberwiseClone();
            }

            public override string ToString()
            {
                // Six decimals in the current culture's number format, e.g. "410:20.000000".
                return $"{ItemLevel}:{Value:F6}";
            }
        }

        /// <summary>
        /// Checks run in a fixed precedence: a non-empty stat set wins over Deficit, which wins
        /// over IsNonStacking, then IsMultiplier. A weight with both IsNonStacking and IsMultiplier
        /// set therefore becomes AdditiveMultiplier, and one with no flags becomes Flat.
        /// </summary>
        public static SpecialWeightModes ConvertMode(SpecialWeightV3 weight)
        {
            if (weight.Stats?.Count > 0)
            {
                return SpecialWeightModes.Stats;
            }
            if (weight.IsDeficit)
            {
                return SpecialWeightModes.Deficit;
            }
            if (weight.IsNonStacking)
            {
                return SpecialWeightModes.AdditiveMultiplier;
            }
            if (weight.IsMultiplier)
            {
                return SpecialWeightModes.Multiplier;
            }
            return SpecialWeightModes.Flat;
        }

        /// <summary>
        /// A null weight yields null, and the callers then skip applying a flat mode.
        /// </summary>
        public static SpecialWeightValue ConvertWeight(SpecialWeightV3 weight, SpecialWeightTypes type, string key, int ilvl = 0)
        {
            if (weight == null)
            {
                return null;
            }
            // Stats is copied into a new list so changes to the result leave the weight's set
            // untouched. The default ilvl of 0 is clamped up to the first point, so set, enchant
            // and combo lookups take the lowest-level point's value.
            return new SpecialWeightValue()
            {
                Type = type,
                Key = key,
                Mode = ConvertMode(weight),
                Stats = weight.Stats?.Count > 0 ? new List<WowStats>(weight.Stats) : null,
                Value = weight.GetValue(ilvl),
            };
        }

        /// <summary>
        /// Returns null when no entry exists for the key. FlatWeights is optional, and the flat
        /// mode is only attached when both the weight and a flat entry exist.
        /// </summary>
        public SpecialWeightValue GetSimpleSetWeight(int tier, int threshold)
        {
            var k = SetBonusKey(tier, threshold);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            var result = ConvertWeight(weight, SpecialWeightTypes.Set, k);
            if (result != null && FlatWeights != null && FlatWeights.TryGetValue(k, out var flatMode))
            {
                result.FlatMode = flatMode;
            }
            return result;
        }

        public SpecialWeightValue GetSimpleAzeriteWeight(int azeriteId, int ilvl)
        {
            var k = AzeriteKey(azeriteId);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            var result = ConvertWeight(weight, SpecialWeightTypes.Azerite, k, ilvl);
            if (result != null && FlatWeights != null && FlatWeights.TryGetValue(k, out var flatMode))
            {
                result.FlatMode = flatMode;
            }
            return result;
        }

        /// <summary>
        /// Combo lookups attach no FlatMode, unlike the single-item lookups.
        /// </summary>
        public SpecialWeightValue GetAzeriteComboWeight(IEnumerable<int> azeriteIds)
        {
            var k = AzeriteComboKey(azeriteIds);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            return ConvertWeight(weight, SpecialWeightTypes.AzeriteCombo, k);
        }

        public SpecialWeightValue GetEnchantWeight(int mhEnchantId, int ohEnchantId)
        {
            var k = EnchantKey(mhEnchantId, ohEnchantId);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            var result = ConvertWeight(weight, SpecialWeightTypes.Enchant, k);
            if (result != null && FlatWeights != null && FlatWeights.TryGetValue(k, out var flatMode))
            {
                result.FlatMode = flatMode;
            }
            return result;
        }

        public SpecialWeightValue GetTrinketWeight(int itemId, int ilvl)
        {
            var k = TrinketKey(itemId);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            var result = ConvertWeight(weight, SpecialWeightTypes.Trinket, k, ilvl);
            if (result != null && FlatWeights != null && FlatWeights.TryGetValue(k, out var flatMode))
            {
                result.FlatMode = flatMode;
            }
            return result;
        }

        public SpecialWeightValue GetTrinketComboWeight(IEnumerable<int> itemIds)
        {
            var k = TrinketComboKey(itemIds);
            SpecialWeightsV3.TryGetValue(k, out var weight);
            return ConvertWeight(weight, SpecialWeightTypes.TrinketCombo, k);
        }

        /// <summary>
        /// Yields entries whose key prefix matches one of the requested types, in key order, each
        /// valued at the given item level. ToDictionary throws if two requested types share a
        /// prefix, including the same type passed twice; as an iterator this only happens once
        /// enumeration starts.
        /// </summary>
        public IEnumerable<SpecialWeightValue> ListWeights(int ilvl, params SpecialWeightTypes[] types)
        {
            var typesAbbr = types.ToDictionary(x => WeightTypePrefix(x));
            var typesKeys = new HashSet<string>(typesAbbr.Keys);
            foreach (var pair in SpecialWeightsV3.OrderBy(x => x.Key))
            {
                var type = pair.Key.Substring(0, 3);
                if (typesKeys.Contains(type))
                {
                    yield return ConvertWeight(pair.Value, typesAbbr[type], pair.Key, ilvl);
                }
            }
        }

        public bool HasWeightOfType(SpecialWeightTypes type)
        {
            var prefix = WeightTypePrefix(type);
            // Any key starting with the type's prefix counts, regardless of the rest of the key.
            return SpecialWeightsV3.Keys.Any(x => x.StartsWith(prefix));
        }

        /// <summary>
        /// Types without an explicit case use the first three letters of their lowercased enum
        /// name, e.g. Set gives "set".
        /// </summary>
        private static string WeightTypePrefix(SpecialWeightTypes type)
        {
            // The explicit prefixes must stay identical to the ones the key builders above write,
            // or ListWeights and HasWeightOfType will miss those entries.
            switch (type)
            {
                case SpecialWeightTypes.Enchant:
                    return "ent";
                case SpecialWeightTypes.Trinket:
                    return "trk";
                case SpecialWeightTypes.TrinketCombo:
                    return "tin";
                case SpecialWeightTypes.AzeriteCombo:
                    return "ain";
                case SpecialWeightTypes.Azerite:
                    return "azt";
                default:
                    return type.ToString().ToLowerInvariant().Substring(0, 3);
            }
        }

        /// <summary>
        /// The key arrives as object and is cast to string, so a non-string key throws
        /// InvalidCastException.
        /// </summary>
        public (int setId, int threshold) ParseSimpleSetKey(object key)
        {
            return SplitSetBonusKey((string)key);
        }

        public (int mhEnchantId, int ohEnchantId) ParseEnchantKey(object key)
        {
            return SplitEnchantKey((string)key);
        }

        public int ParseTrinketKey(object key)
        {
            // Everything after the prefix must be one integer, e.g. "trk123" gives 123.
            return int.Parse(((string)key).Substring(3));
        }

        public List<int> ParseTrinketComboKey(object key)
        {
            return SplitTrinketComboKey((string)key).ToList();
        }

        public int ParseSimpleAzeriteKey(object key)
        {
            return int.Parse(((string)key).Substring(3));
        }

        public List<int> ParseAzeriteComboKey(object key)
        {
            return SplitAzeriteComboKey((string)key).ToList();
        }

        public void Validate()
        {
            // Zero means unset here, so only a missing bound is replaced; non-zero values are kept
            // as given.
            if (MinItemLevel == 0)
            {
                MinItemLevel = 315;
            }
            if (MaxItemLevel == 0)
            {
                MaxItemLevel = 425;
            }
            // The same four stats are removed from Weights, WeightsCapped and Caps before any
            // check, so they never count toward the range checks or the two-cap limit.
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
            // Rejects any weight outside 0 to 9999 inclusive.
            if (Weights.Any(x => x.Value > 9999 || x.Value < 0))
            {
                throw new InvalidWeightsException("All weights must be between 0 and 99.99.");
            }
            // Only stats present in Weights are compared; a capped weight for a stat with no
            // normal weight is not checked by this loop, and a missing capped weight reads as 0.
            foreach (var pair in Weights)
            {
                WeightsCapped.TryGetValue(pair.Key, out var cappedWeight);
                if (cappedWeight > pair.Value)
                {
                    throw new InvalidWeightsException($"The capped weight for {pair.Key.ToDisplayText()} cannot be higher than the normal weight.");
                }
            }
            if (Caps.Count > 2)
            {
                throw new InvalidWeightsException("There are too many caps: the optimizer only allows up to two caps.");
            }
            if (Caps.Any(x => x.Value <= 0))
            {
                throw new InvalidWeightsException("Caps must be greater than zero.");
            }
            // Each capped stat needs a capped weight above zero, e.g. a cap on a stat absent from
            // WeightsCapped throws here.
            if (Caps.Any(x => !WeightsCapped.ContainsKey(x.Key) || !(WeightsCapped[x.Key] > 0)))
            {
                throw new InvalidWeightsException("The capped weight for a stat must be greater than zero.");
            }
        }

        public GearingStrategySlim ToSlim()
        {
            // The JSON round trip keeps nulls and default values, so every same-named property
            // carries over, including the nested secondary strategy.
            var result = JsonUtility.DeserializeObject<GearingStrategySlim>(JsonUtility.SerializeObject(this, ignoreNulls: false, indent: true, ignoreDefaults: false));
            if (!string.IsNullOrEmpty(result.Id))
            {
                // The slim copy gets a distinct id derived from the original, and its secondary
                // strategy shares that same id.
                result.Id = Id + "__slim";
                if (SecondaryStrategy != null)
                {
                    result.SecondaryStrategy.Id = result.Id;
                }
            }
            if (SpecialWeightsV3 != null)
            {
                // The V3 dictionaries are rebuilt through BuildSpecialWeights after the copy; the
                // secondary's are rebuilt only inside this check on the primary's dictionary.
                result.BuildSpecialWeights(SpecialWeightsV3);
                if (SecondaryStrategy?.SpecialWeightsV3 != null)
                {
                    result.SecondaryStrategy.BuildSpecialWeights(SecondaryStrategy.SpecialWeightsV3);
                }
            }
            return result;
        }
    }
}
