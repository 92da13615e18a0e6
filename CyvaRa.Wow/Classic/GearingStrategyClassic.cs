/*
 * Holds a classic gearing strategy: integer stat weights, capped weights and caps, plus special
 * weights for set bonuses, enchant pairs, trinkets and trinket combinations. The special weights
 * are stored in SpecialWeightsV3 under string keys whose first three characters mark the type.
 * Static builders and splitters produce and parse those keys. The getters build a key, look it up,
 * and convert the stored SpecialWeightV3 into a ClassicSpecialWeightValue, deriving its mode and
 * its value, which is interpolated by item level. They also attach a flat mode from FlatWeights
 * when one exists. Validate checks the stat weights and caps and throws InvalidWeightsException at
 * the first rule broken.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;
using static CyvaRa.TrUtil;

namespace CyvaRa.Wow.Classic
{
    public class GearingStrategyClassic : IClassicStrategy
    {
        /// <summary>
        /// Example: setId 12 and threshold 2 give "set12_2"; the prefix matches what
        /// WeightTypePrefix returns for the Set type.
        /// </summary>
        public static string SetBonusKey(int setId, int threshold) => $"set{setId}_{threshold}";
        public static (int setId, int threshold) SplitSetBonusKey(string key)
        {
            // Drops the three-character prefix and splits on the underscore, so "set12_2" becomes
            // (12, 2); a part that is not an integer makes int.Parse throw.
            var split = key.Substring(3).Split('_');
            return (int.Parse(split[0]), int.Parse(split[1]));
        }
        /// <summary>
        /// Pairs the main-hand and off-hand enchant ids, so 7 and 0 give "ent7_0".
        /// </summary>
        public static string EnchantKey(int mhEnchantId, int ohEnchantId) => $"ent{mhEnchantId}_{ohEnchantId}";
        public static (int mhEnchantId, int ohEnchantId) SplitEnchantKey(string key)
        {
            var split = key.Substring(3).Split('_');
            return (int.Parse(split[0]), int.Parse(split[1]));
        }
        public static string TrinketKey(int itemId) => $"trk{itemId}";
        public static string TrinketComboKey(IEnumerable<int> itemIds) => "tin" + string.Join("_", itemIds.InOrder());
        /// <summary>
        /// Reverses TrinketComboKey, so "tin5_9" yields 5 and 9; parsing is deferred until the
        /// sequence is enumerated.
        /// </summary>
        public static IEnumerable<int> SplitTrinketComboKey(string key) => key.Substring(3).Split('_').Select(x => int.Parse(x));

        #region Core Properties
        public int StrategyVersion { get; set; }
        public string Username { get; set; }
        public int CodeVersion { get; set; }
        public string Id { get; set; }
        public void SetNewId() => Id = NewGuid();

        public string Name { get; set; }
        public string Description { get; set; }
        public SubSpecs SubSpec { get; set; }
        public ClassRoles Role { get; set; }
        /// <summary>
        /// Validate keeps each weight within 0..9999 and requires that no stat's capped weight
        /// exceed its normal weight.
        /// </summary>
        public Dictionary<ClassicWowStats, int> Weights { get; set; } = new Dictionary<ClassicWowStats, int>();
        public Dictionary<ClassicWowStats, int> WeightsCapped { get; set; } = new Dictionary<ClassicWowStats, int>();
        public Dictionary<ClassicWowStats, int> Caps { get; set; } = new Dictionary<ClassicWowStats, int>();
        public int Intercept { get; set; }

        public Dictionary<string, ClassicFlatWeightModes> FlatWeights { get; set; }
        public Dictionary<string, int> UseTrinketDurations { get; set; }
        public Dictionary<string, int> UseTrinketCooldowns { get; set; }

        public int GetWeight(ClassicWowStats stat)
        {
            // A stat with no entry reads as 0, because TryGetValue leaves the default in the out
            // variable; the two getters below behave the same way.
            Weights.TryGetValue(stat, out int weight);
            return weight;
        }

        public int GetWeightCapped(ClassicWowStats stat)
        {
            WeightsCapped.TryGetValue(stat, out int weight);
            return weight;
        }

        public int GetCap(ClassicWowStats stat)
        {
            Caps.TryGetValue(stat, out int cap);
            return cap;
        }
        #endregion
        #region Weight Calculations
        public Dictionary<string, SpecialWeightV3> SpecialWeightsV3 { get; set; }

        /// <summary>
        /// The first matching check wins. A weight with stats and IsMultiplier both set becomes
        /// Stats, and IsNonStacking outranks IsMultiplier and maps to AdditiveMultiplier.
        /// </summary>
        public static SpecialWeightModes ConvertMode(SpecialWeightV3 weight)
        {
            if (weight.Stats?.Count > 0) return SpecialWeightModes.Stats;
            if (weight.IsDeficit) return SpecialWeightModes.Deficit;
            if (weight.IsNonStacking) return SpecialWeightModes.AdditiveMultiplier;
            if (weight.IsMultiplier) return SpecialWeightModes.Multiplier;
            return SpecialWeightModes.Flat;
        }

        /// <summary>
        /// Returns null when no weight is stored under the key, so the getters below skip setting
        /// FlatMode and return null when a flat mode exists for a key that has no weight.
        /// </summary>
        public static ClassicSpecialWeightValue ConvertWeight(SpecialWeightV3 weight, ClassicSpecialWeightTypes type, string key, int ilvl = 0)
        {
            if (weight == null) return null;
            return new ClassicSpecialWeightValue
            {
                Type = type,
                Key = key,
                Mode = ConvertMode(weight),
                Stats = weight.Stats?.Count > 0 ? new List<ClassicWowStats>(weight.Stats) : null,
                Value = weight.GetValue(ilvl),
            };
        }

        public ClassicSpecialWeightValue GetSimpleSetWeight(int tier, int threshold)
        {
            string key = SetBonusKey(tier, threshold);
            SpecialWeightsV3.TryGetValue(key, out var weight);
            var val = ConvertWeight(weight, ClassicSpecialWeightTypes.Set, key);
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(key, out var fm))
            {
                val.FlatMode = fm;
            }
            return val;
        }

        public ClassicSpecialWeightValue GetEnchantWeight(int mhEnchantId, int ohEnchantId)
        {
            string key = EnchantKey(mhEnchantId, ohEnchantId);
            SpecialWeightsV3.TryGetValue(key, out var weight);
            var val = ConvertWeight(weight, ClassicSpecialWeightTypes.Enchant, key);
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(key, out var fm))
            {
                val.FlatMode = fm;
            }
            return val;
        }

        public ClassicSpecialWeightValue GetTrinketWeight(int itemId, int ilvl)
        {
            string key = TrinketKey(itemId);
            SpecialWeightsV3.TryGetValue(key, out var weight);
            // This is the only getter here that passes an item level, so its value is interpolated
            // between points; set and enchant weights use the first point.
            var val = ConvertWeight(weight, ClassicSpecialWeightTypes.Trinket, key, ilvl);
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(key, out var fm))
            {
                val.FlatMode = fm;
            }
            return val;
        }

        public ClassicSpecialWeightValue GetTrinketComboWeight(IEnumerable<int> itemIds)
        {
            var key = TrinketComboKey(itemIds);
            SpecialWeightsV3.TryGetValue(key, out var weight);
            // Unlike the other getters, this one attaches no flat mode from FlatWeights.
            return ConvertWeight(weight, ClassicSpecialWeightTypes.TrinketCombo, key);
        }

        public IEnumerable<ClassicSpecialWeightValue> ListWeights(int ilvl, params ClassicSpecialWeightTypes[] types)
        {
            // Maps each requested type to its three-letter prefix. Passing one type twice, or two
            // types that share a prefix, makes ToDictionary throw.
            var prefixTypes = types.ToDictionary(x => WeightTypePrefix(x));
            var allPrefixes = new HashSet<string>(prefixTypes.Keys);
            // Runs lazily in key order and skips keys with unrequested prefixes, so requesting
            // only Trinket returns just the "trk" keys.
            foreach (var weightKvp in SpecialWeightsV3.OrderBy(x => x.Key))
            {
                var prefix = weightKvp.Key.Substring(0, 3);
                if (!allPrefixes.Contains(prefix)) continue;

                // Every listed weight, not just trinkets, is evaluated at the given item level.
                var weight = ConvertWeight(weightKvp.Value, prefixTypes[prefix], weightKvp.Key, ilvl);
                if (FlatWeights != null && FlatWeights.TryGetValue(weightKvp.Key, out var fm))
                {
                    weight.FlatMode = fm;
                }

                yield return weight;
            }
        }

        public bool HasWeightOfType(ClassicSpecialWeightTypes type)
        {
            var prefix = WeightTypePrefix(type);
            // True when any stored key starts with the type's prefix, such as "ent" for enchants.
            return SpecialWeightsV3.Keys.Any(x => x.StartsWith(prefix));
        }

        public static string WeightTypePrefix(ClassicSpecialWeightTypes type)
        {
            switch (type)
            {
                case ClassicSpecialWeightTypes.Enchant: return "ent";
                case ClassicSpecialWeightTypes.Trinket: return "trk";
                case ClassicSpecialWeightTypes.TrinketCombo: return "tin";
                // Other types use the first three letters of their lowercased name, so Set gives
                // "set", which matches SetBonusKey.
                default: return type.ToString().ToLowerInvariant().Substring(0, 3);
            }
        }

        public class SpecialWeightV3
        {
            public HashSet<ClassicWowStats> Stats;
            public List<SpecialWeightPointV3> Points { get; set; }
            public bool IsMultiplier;
            public bool IsNonStacking;
            public bool IsDeficit;

            public override string ToString() => $"{IsMultiplier}|{IsNonStacking}|{IsDeficit}|{string.Join(",", Stats.If().InOrder())}|{string.Join(",", Points.Select(x => x.ToString()))}";
            public SpecialWeightV3 Clone()
            {
                // Points is copied point by point, but Stats is not, so the clone and the source
                // share the same set.
                var spec = (SpecialWeightV3)MemberwiseClone();
                if (Points != null)
                {
                    spec.Points = Points.Select(x => x.Clone()).ToList();
                }
                return spec;
            }

            public double GetValue()
            {
                // Ignores item level and returns the first point's value, or 0 when there are no
                // points.
                if (Points?.Count > 0) return Points[0].GetValue();
                return 0;
            }

            public double GetValue(int ilvl)
            {
                if (Points?.Count > 0)
                {
                    // A single point gives a fixed value at any item level.
                    if (Points.Count == 1) return Points[0].GetValue();

                    // The clamp treats the first and last points as the lowest and highest item
                    // levels, so the walk below relies on Points being sorted by ascending
                    // ItemLevel.
                    ilvl = Math.Max(ilvl, Points[0].ItemLevel);
                    ilvl = Math.Min(ilvl, Points[Points.Count - 1].ItemLevel);

                    SpecialWeightPointV3 last = null;
                    foreach (var current in Points)
                    {
                        // Walks to the first point at or above ilvl; an exact match returns that
                        // point's value directly.
                        if (current.ItemLevel == ilvl) return current.GetValue();

                        if (current.ItemLevel > ilvl)
                        {
                            // The clamp keeps ilvl at or above the first point, so last is set by
                            // now. For points (100, 10) and (120, 20), ilvl 110 gives ratio 0.5
                            // and value 15; ilvl 90 is clamped to 100 and gives 10.
                            var ratio = (ilvl - last.ItemLevel) / (double)(current.ItemLevel - last.ItemLevel);
                            return last.GetValue() + ratio * (current.GetValue() - last.GetValue());
                        }

                        last = current;
                    }
                }
                return 0;
            }
        }

        public class SpecialWeightPointV3
        {
            public int ItemLevel;
            public double Value;

            public SpecialWeightPointV3() { }
            public SpecialWeightPointV3(int ilvl, double val)
            {
                ItemLevel = ilvl;
                Value = val;
            }


            public double GetValue()
            {
                // NaN or infinite values read as 0, so interpolation never sees them.
                if (double.IsNaN(Value) || double.IsInfinity(Value)) return 0;
                return Value;
            }

            public SpecialWeightPointV3 Clone() => (SpecialWeightPointV3)MemberwiseClone();

            public override string ToString() => $"{ItemLevel}:{Value:F6}";
        }

        /// <summary>
        /// ConvertWeight stores string keys, so these casts hold for its results; a key of any
        /// other type throws InvalidCastException.
        /// </summary>
        public (int setId, int threshold) ParseSimpleSetKey(object key) => SplitSetBonusKey((string)key);
        public (int mhEnchantId, int ohEnchantId) ParseEnchantKey(object key) => SplitEnchantKey((string)key);
        /// <summary>
        /// Example: "trk1234" parses to 1234.
        /// </summary>
        public int ParseTrinketKey(object key) => int.Parse(((string)key).Substring(3));
        public List<int> ParseTrinketComboKey(object key) => SplitTrinketComboKey((string)key).ToList();
        #endregion

        public void Validate()
        {
            // Checks run in order and the first broken rule throws; weights outside 0..9999 fail
            // before any other rule is checked.
            if (Weights.Any(x => x.Value > 9999 || x.Value < 0)) throw new InvalidWeightsException("All weights must be between 0 and 99.99.");
            foreach (var kvp in Weights)
            {
                // A stat with no capped weight reads 0 and passes; a weight of 150 with a capped
                // weight of 200 throws.
                WeightsCapped.TryGetValue(kvp.Key, out var cappedValue);
                if (cappedValue > kvp.Value) throw new InvalidWeightsException($"The capped weight for {kvp.Key.ToDisplayText()} cannot be higher than the normal weight.");
            }
            if (Caps.Count > 2) throw new InvalidWeightsException($"There are too many caps: the optimizer only allows up to two caps.");
            if (Caps.Any(x => x.Value <= 0)) throw new InvalidWeightsException("Caps must be greater than zero.");
            // Each capped stat needs a positive entry in WeightsCapped, and a missing entry fails
            // this check.
            if (Caps.Any(x => !WeightsCapped.ContainsKey(x.Key) || !(WeightsCapped[x.Key] > 0))) throw new InvalidWeightsException("The capped weight for a stat must be greater than zero.");
        }
    }
}
