/*
 * Holds user overrides for the optimizer in five groups: secondary stat weights, warforge values,
 * mods, azerite rules and trinket rankings, each switched on by its own Has flag. Validate repairs
 * the object in place for a given spec. It creates missing collections, resets switched-off groups
 * to defaults, normalizes the secondary weights, and on its first call (Init false) turns every
 * group off. ToCacheKey flattens the flags and the switched-on groups into one string, with
 * OptAzeriteRule.ToString supplying each rule's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class OptCustomSettings
    {
        public bool HasSecondary { get; set; }
        public Dictionary<WowStats, int> SecondaryStats { get; set; } = new Dictionary<WowStats, int>();

        public bool HasWarforge { get; set; }
        public int AvoidanceValue { get; set; }
        public int LeechValue { get; set; }
        public int MovementSpeedValue { get; set; }

        public bool HasMods { get; set; }
        public CustomGemModes GemMode { get; set; }
        public CustomJcGemModes JcGemMode { get; set; }
        public CustomRingEnchantModes RingEnchantMode { get; set; }
        public int MainHandEnchant { get; set; }
        public int OffHandEnchant { get; set; }
        public int Runeforge { get; set; }

        public bool HasAzerite { get; set; }
        public List<OptAzeriteRule> AzeriteRules { get; set; } = new List<OptAzeriteRule>();

        public bool HasTrinketRanking { get; set; }
        public Dictionary<int, double> TrinketRankings { get; set; } = new Dictionary<int, double>();

        public bool Init { get; set; }

        /// <summary>
        /// Builds ten parts, the five flags and then one segment per group, and joins them with
        /// underscores. A switched-off group still adds an empty segment so positions never shift.
        /// With every flag off the key is "False_False_False_False_False_____".
        /// </summary>
        public string ToCacheKey()
        {
            var entry = new List<object>()
            {
                HasSecondary, HasWarforge, HasMods, HasAzerite, HasTrinketRanking
            };

            // Weights are read in the fixed order critical strike, haste, mastery, versatility,
            // with 0 passed as fallback, so dictionary order does not affect the key.
            if (HasSecondary)
                entry.Add(string.Join(",", SecondaryStats.GetOrDefault(WowStats.CriticalStrike, 0),
                    SecondaryStats.GetOrDefault(WowStats.Haste, 0), SecondaryStats.GetOrDefault(WowStats.Mastery, 0),
                    SecondaryStats.GetOrDefault(WowStats.Versatility, 0)));
            else
                entry.Add("");

            if (HasWarforge)
                entry.Add(string.Join(",", AvoidanceValue, LeechValue, MovementSpeedValue));
            else
                entry.Add("");

            if (HasMods)
                entry.Add(string.Join(",",
                    GemMode, JcGemMode,
                    RingEnchantMode, MainHandEnchant, OffHandEnchant,
                    Runeforge));
            else
                entry.Add("");

            // Rules are joined with backslashes, each as "Type,AzeriteId,Threshold". List order is
            // kept, so the same rules in another order give another key, and a null or empty list
            // counts as off.
            if (HasAzerite && AzeriteRules?.Count > 0)
                entry.Add(string.Join("\\", AzeriteRules));
            else
                entry.Add("");

            // Sorted by trinket id so insertion order does not change the key.
            if (HasTrinketRanking && TrinketRankings?.Count > 0)
                entry.Add(string.Join(",",
                    TrinketRankings.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}")));
            else
                entry.Add("");

            return string.Join("_", entry);
        }

        public void Validate(SubSpecs subspec)
        {
            // SetDefaultSecondary dereferences SecondaryStats, so the null check comes first.
            if (SecondaryStats == null)
                SecondaryStats = new Dictionary<WowStats, int>();

            if (!HasSecondary)
                SetDefaultSecondary();

            // Fewer than four weights, or a total other than 100, discards the user's weights and
            // falls back to 25 for each stat in StatConstants.SecondaryStats.
            if (SecondaryStats.Count < 4 || SecondaryStats.Values.Sum() != 100)
            {
                SecondaryStats.Clear();
                foreach (var stat in StatConstants.SecondaryStats)
                    SecondaryStats[stat] = 25;
            }

            if (SecondaryStats.Values.Any(x => x > 85 || x < 5))
            {
                // The entry from Best is captured once and absorbs every raise. Each step keeps
                // the total: a stat at 2 is lifted to 5 and that entry loses 3. In the second
                // loop, a stat at 90 drops to 85 and the entry Best picks by negated value gains
                // 5.
                var best = SecondaryStats.Best(x => x.Value);
                foreach (var stat in StatConstants.SecondaryStats)
                {
                    if (SecondaryStats[stat] < 5)
                    {
                        SecondaryStats[best.Key] -= 5 - SecondaryStats[stat];
                        SecondaryStats[stat] = 5;
                    }
                }

                foreach (var stat in StatConstants.SecondaryStats)
                {
                    if (SecondaryStats[stat] > 85)
                    {
                        var worst = SecondaryStats.Best(x => -x.Value);
                        SecondaryStats[worst.Key] += SecondaryStats[stat] - 85;
                        SecondaryStats[stat] = 85;
                    }
                }
            }

            if (!HasWarforge)
                SetDefaultWarforge(subspec);

            if (!HasMods)
                SetDefaultMods();

            if (AzeriteRules == null || !HasAzerite)
                SetDefaultAzerite();

            if (TrinketRankings == null || !HasTrinketRanking)
                SetDefaultTrinkets();

            // Runs after the repairs above, so the very first Validate switches every group off
            // and refills it with defaults, whatever the user sent. Init then stays true, and
            // later calls keep the user's flags.
            if (!Init)
            {
                Init = true;
                HasSecondary = false;
                SetDefaultSecondary();

                HasWarforge = false;
                SetDefaultWarforge(subspec);

                HasMods = false;
                SetDefaultMods();

                HasAzerite = false;
                SetDefaultAzerite();

                HasTrinketRanking = false;
                SetDefaultTrinkets();
            }
        }

        private void SetDefaultSecondary()
        {
            SecondaryStats.Clear();
            foreach (var stat in StatConstants.SecondaryStats)
                SecondaryStats[stat] = 25;
        }

        private void SetDefaultWarforge(SubSpecs subspec)
        {
            AvoidanceValue = subspec.IsTank() ? 5 : 0;
            // Healer is tested first. A healer gets leech 5, a tank gets avoidance 5 and leech 3,
            // and every other spec gets 0 for both; movement speed is always 2.
            LeechValue = subspec.IsHealer() ? 5 : subspec.IsTank() ? 3 : 0;
            MovementSpeedValue = 2;
        }

        private void SetDefaultMods()
        {
            GemMode = CustomGemModes.Auto;
            JcGemMode = CustomJcGemModes.Auto;
            RingEnchantMode = CustomRingEnchantModes.Auto;
            MainHandEnchant = 0;
            OffHandEnchant = 0;
            Runeforge = 0;
        }

        private void SetDefaultAzerite()
        {
            AzeriteRules = new List<OptAzeriteRule>();
        }

        private void SetDefaultTrinkets()
        {
            TrinketRankings = new Dictionary<int, double>();
        }
    }

    /// <summary>
    /// One azerite rule; its ToString output is the text ToCacheKey joins with backslashes.
    /// </summary>
    public class OptAzeriteRule
    {
        public AzeriteRuleTypes Type { get; set; }
        public int AzeriteId { get; set; }
        public int Threshold { get; set; }

        public override string ToString()
        {
            return $"{Type.ToString()},{AzeriteId},{Threshold}";
        }
    }
}
