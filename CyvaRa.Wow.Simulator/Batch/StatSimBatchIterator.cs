/*
 * Generates the stat dimension of a chained simulation batch and feeds each stat set to the next
 * iterator. The constructor resolves the character's base gear stats and writes them back into the
 * base parameters. GetStatCombos then builds a cached list of stat dictionaries with their item
 * levels, walking or sampling per-stat value grids and filtering them through IsValidCombo.
 * IterateAsync pushes each cached entry into the shared Setup, awaits the next iterator and
 * restores the previous values. In Ratio mode combos are normalized shares, which
 * ConvertRatioToStats scales by the standard allocation held in _alloc for the current item level.
 */
using MathNet.Numerics.Random;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class StatSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// One generated stat set: the gear stat overrides plus the item level and weighted item
        /// level that go with them.
        /// </summary>
        private class CacheEntry
        {
            public int ItemLevel;
            public double WeightedItemLevel;
            public Dictionary<WowStats, double> Stats;
        }

        /// <summary>
        /// Count of full combinations visited by Traverse, which stops at 10,000,000. The sampling
        /// path never increments it, so it stays 0 there, and it is 0 until GetStatCombos runs with
        /// an All or Isolate stat mode.
        /// </summary>
        public int Total { get; private set; }

        private readonly ISimDataProvider _provider;
        private readonly WowSimulatorParameters _baseParams;
        private readonly IRandom _rng = new RandomXorShift128Plus();

        /// <summary>
        /// Base gear stats. They supply the value of any unranged stat in Explicit mode, and the
        /// single entry when stats are not iterated.
        /// </summary>
        private Dictionary<WowStats, double> _originalStats;
        /// <summary>
        /// Built once by GetStatCombos and reused by every later IterateAsync call, so IterateAsync
        /// must undo any change it makes to an entry's Stats.
        /// </summary>
        private List<CacheEntry> _comboCache;
        /// <summary>
        /// Standard allocation for the item level being generated, set by CalculateAlloc and read
        /// by ConvertRatioToStats.
        /// </summary>
        private Dictionary<WowStats, double> _alloc;

        private readonly bool _noAzerite;
        private readonly bool _isTank;

        /// <summary>
        /// Non-null only in stat budget mode; its presence switches IsValidCombo to bound checks
        /// against these two allocations.
        /// </summary>
        private Dictionary<WowStats, double> _minAlloc;
        private Dictionary<WowStats, double> _maxAlloc;
        /// <summary>
        /// Working copy of the requested ranges, possibly extended with generated ones; it lives
        /// only while GetStatCombos runs and is set to null at its end.
        /// </summary>
        private Dictionary<WowStats, StatRange> _statRanges;

        public StatSimBatchIterator(WowSimulatorParameters baseParams, ISimDataProvider provider, SimPayload payload,
            CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            _baseParams = baseParams;
            _provider = provider;
            // Item overrides feed the base stats only when items or azerite are fully combined and
            // the item mode includes stats; otherwise null is passed.
            var itemOverrides = GetComboMode(SimBatchComboTypes.Items) == SimBatchComboModes.All
                || GetComboMode(SimBatchComboTypes.Azerite) == SimBatchComboModes.All
                ? (parameters.ItemMode == SimBatchItemModes.IncludeStats ? _baseParams.ItemOverrides : null)
                : null;
            _originalStats = SimConstants.GetOriginalStats(_charComplete, _baseParams.GearStatOverrides, itemOverrides, payload, provider);
            // Writes the resolved stats back so the base parameters start from the same stats this
            // iterator uses.
            baseParams.GearStatOverrides = _originalStats;
            // True unless the neck slot holds an ItemBase with this exact id; an empty neck or a
            // non-ItemBase neck also gives true.
            _noAzerite = (_charComplete.Profile.Character[Slots.Neck] as ItemBase)?.Id != 158075;
            _isTank = _charComplete.Profile.Character.SubSpec.IsTank();
        }

        internal override async Task IterateAsync()
        {
            var baseOverrides = Setup.GearStatOverrides;
            var ilvl = Setup.ItemLevel;
            var weightedIlvl = Setup.WeightedItemLevel;
            var isCustom = GetComboMode(SimBatchComboTypes.Stats) == SimBatchComboModes.All || GetComboMode(SimBatchComboTypes.Stats) == SimBatchComboModes.Isolate;
            foreach (var combo in GetStatCombos())
            {
                // we need to add the extra stats after generating all other stat combos
                // because otherwise it would modify the calculation for the stat caps
                // and would allow for an expanded one-sided range of the base stats
                if (!isCustom)
                {
                    foreach (var customStat in _extraStats)
                    {
                        combo.Stats.IncrementItem(customStat.Key, customStat.Value);
                    }
                }

                // The entry's dictionary is handed over without a copy, so the next iterator sees
                // any extra stats added just above.
                Setup.GearStatOverrides = combo.Stats;
                Setup.ItemLevel = combo.ItemLevel;
                Setup.WeightedItemLevel = combo.WeightedItemLevel;
                await _next.IterateAsync();
                Setup.GearStatOverrides = baseOverrides;
                Setup.ItemLevel = ilvl;
                Setup.WeightedItemLevel = weightedIlvl;

                // Subtracting the same extra stats returns the cached dictionary to its generated
                // values, so a later pass over the cache does not add them twice.
                if (!isCustom)
                {
                    foreach (var customStat in _extraStats)
                    {
                        combo.Stats.IncrementItem(customStat.Key, -customStat.Value);
                    }
                }
            }
            // Restores again so Setup holds the base values even when the combo list is empty.
            Setup.GearStatOverrides = baseOverrides;
            Setup.ItemLevel = ilvl;
            Setup.WeightedItemLevel = weightedIlvl;
        }

        #region Stat Combos

        private List<CacheEntry> GetStatCombos()
        {
            // The cache lets an outer iterator call IterateAsync many times without regenerating
            // or re-sampling.
            if (_comboCache != null)
            {
                return _comboCache;
            }
            _comboCache = new List<CacheEntry>();

            // the reason why we don't use the payload.CurrentParameters
            // is because stat combos are generated before any stat combos are injected into the input
            // so the input will have the base stats, not the expected iterated stat value
            _statRanges = new Dictionary<WowStats, StatRange>(_parameters.StatRanges ?? new Dictionary<WowStats, StatRange>());
            var subspec = _charComplete.Profile.Character.SubSpec;
            var cm = GetComboMode(SimBatchComboTypes.Stats);
            if (cm == SimBatchComboModes.All || cm == SimBatchComboModes.Isolate)
            {
                var itemLevels = new List<int>();
                // In Ratio mode each item level from Min in steps of Increment gets its own pass.
                // The loop checks before adding, so the last level can pass Max: Min 400, Max 415,
                // Increment 10 gives 400, 410, 420. A zero or negative increment leaves only Min.
                if (_parameters.StatMode == SimBatchStatModes.Ratio)
                {
                    var itemRange = _parameters.ItemLevel;
                    itemLevels.Add(Convert.ToInt32(itemRange.Min));
                    var inc = Convert.ToInt32(itemRange.Increment);
                    if (inc > 0 && itemRange.Max > itemRange.Min)
                    {
                        var ilvl = itemLevels[0];
                        while (ilvl < itemRange.Max)
                        {
                            ilvl += inc;
                            itemLevels.Add(ilvl);
                        }
                    }
                    // since we have to scale everything later, in ratio mode it will always normalize back
                    // to the standard allocation of the item level
                }
                else
                {
                    itemLevels.Add(0); // 0 = use current parameters
                    // Budget mode applies only when no exact secondary total is set and both
                    // budget bounds are positive; the min and max standard allocations then bound
                    // each stat.
                    if (_parameters.SecondaryStatTotal == 0 && _parameters.StatBudgetMin > 0 && _parameters.StatBudgetMax > 0)
                    {
                        _minAlloc = SimConstants.GetStandardAllocForBatch(subspec, _parameters.StatBudgetMin, false, _noAzerite, _provider);
                        _maxAlloc = SimConstants.GetStandardAllocForBatch(subspec, _parameters.StatBudgetMax, true, _noAzerite, _provider);

                        // Ranges are generated from the allocations only when the caller gave
                        // none.
                        if (!_parameters.HasStatRanges())
                        {
                            foreach (var allocStat in _minAlloc.ToList())
                            {
                                var actualStats = new List<WowStats> { allocStat.Key };
                                // The None entry holds the secondary budget and is spread over
                                // these four stats, each taking its bounds from the None totals.
                                if (allocStat.Key == WowStats.None)
                                {
                                    actualStats = new List<WowStats> { WowStats.AttackSpeed, WowStats.AttackPower, WowStats.CriticalStrike, WowStats.Versatility };
                                }
                                else if (allocStat.Key == WowStats.Armor && _isTank)
                                {
                                    _maxAlloc[allocStat.Key] += 2000;
                                }
                                else if (allocStat.Key == WowStats.Stamina && _isTank)
                                {
                                    _maxAlloc[allocStat.Key] += 2000;
                                }
                                else if (allocStat.Key.IsPrimary() && _isTank)
                                {
                                    _maxAlloc[allocStat.Key] += 2000;
                                }
                                else if (allocStat.Key == WowStats.Leech && _isTank)
                                {
                                    _maxAlloc[allocStat.Key] = 1200;
                                }
                                else if (allocStat.Key == WowStats.Dodge)
                                {
                                    _maxAlloc[allocStat.Key] = Math.Min(_maxAlloc[allocStat.Key], 560);
                                }
                                else if (allocStat.Key == WowStats.Parry)
                                {
                                    // Parry gets no range, and it is also dropped from the keys
                                    // below.
                                    continue;
                                }

                                foreach (var actual in actualStats)
                                {
                                    var minVal = allocStat.Value;
                                    var maxVal = _maxAlloc[allocStat.Key];
                                    // A secondary stat ranges from 0 to 75% of its maximum,
                                    // rounded: a None maximum of 2000 gives the values 0 and 1500.
                                    // A minor stat starts at 0, and its minimum allocation entry
                                    // is set to 0 as well.
                                    if (actual.IsSecondary())
                                    {
                                        minVal = 0;
                                        maxVal = Math.Round(maxVal * 0.75);
                                    }
                                    else if (actual.IsMinor())
                                    {
                                        minVal = 0;
                                        _minAlloc[actual] = 0;
                                    }
                                    // Increment equals max minus min, so GetStatValues yields
                                    // exactly the min and the max; when they are equal the
                                    // increment is 0 and only the min is kept.
                                    _statRanges[actual] = new StatRange {  Min = minVal, Max = maxVal, Increment = maxVal - minVal };
                                }
                            }
                        }
                    }
                }

                // Keys are every base stat plus every ranged stat, in order, then pruned of stats
                // that do not apply to the spec: parry, other specs' primary stats (stamina kept),
                // off-hand multiplier for non-dual-wielders, spell power for casters, armor for
                // non-tanks, block amount outside the two listed specs, and dodge (plus leech for
                // non-healers) for non-tanks.
                var keys = _originalStats.Keys.Union(_statRanges.Keys).InOrder().ToList();
                keys.Remove(WowStats.Parry);
                keys.RemoveAll(x => x != WowStats.Stamina && x.IsPrimary() && x != StatConstants.PrimaryStatBySpec[subspec]);
                if (!subspec.IsDualWielder())
                {
                    keys.Remove(WowStats.OffHandDamageMultiplier);
                }
                if (subspec.IsCaster())
                {
                    keys.Remove(WowStats.SpellPower);
                }
                if (!_isTank)
                {
                    keys.Remove(WowStats.Armor);
                    keys.Remove(WowStats.BonusArmor);
                }
                if (subspec != SubSpecs.PaladinHoly && subspec != SubSpecs.DruidRestoration)
                {
                    keys.Remove(WowStats.BlockAmount);
                }
                if (!_isTank)
                {
                    if (subspec.IsHealer())
                    {
                        keys.Remove(WowStats.Dodge);
                    }
                    else
                    {
                        keys.Remove(WowStats.Dodge);
                        keys.Remove(WowStats.Leech);
                    }
                }

                var statVals = GetStatValues(keys);
                var comboCount = 0;
                // set of tried hashes, to dedupe them
                var tried = new HashSet<string>();
                // With several item levels the sample count is split evenly among them: 100
                // samples over 3 levels gives 33 each, and fewer samples than levels gives 1 each.
                var count = _parameters.StatSampleCount;
                if (_parameters.StatSampleMode != SimBatchSampleModes.All && itemLevels.Count > 1)
                {
                    if (_parameters.StatSampleCount < itemLevels.Count)
                    {
                        count = 1;
                    }
                    else
                    {
                        count /= itemLevels.Count;
                    }
                }
                List<Tuple<Dictionary<WowStats, double>, int>> list = new List<Tuple<Dictionary<WowStats, double>, int>>();
                foreach (int ilvl in itemLevels)
                {
                    // Level 0 comes only from Explicit mode, which never reads _alloc, so no
                    // allocation is computed for it.
                    if (ilvl != 0)
                    {
                        // sets _alloc
                        CalculateAlloc(ilvl, false, _provider);
                    }
                    // All mode walks the full product of the value grids; the other modes let
                    // Sample draw up to count valid combos per level.
                    if (_parameters.StatSampleMode == SimBatchSampleModes.All)
                    {
                        Traverse(list, new Dictionary<WowStats, double>(), keys, 0, statVals, tried, ilvl, ref comboCount);
                    }
                    else
                    {
                        Sample(list, keys, statVals, tried, ilvl, count);
                    }
                }

                foreach (var iter in list)
                {
                    var entry = new CacheEntry
                    {
                        Stats = iter.Item1,
                        ItemLevel = iter.Item2 == 0 ? GetPlayerAverageItemLevel() : iter.Item2
                    };
                    entry.WeightedItemLevel = StatConstants.GetWeightedItemLevel(subspec, entry.ItemLevel, _provider);
                    _comboCache.Add(entry);
                }

                Total = comboCount;
            }
            else
            {
                // Without stat iteration there is a single entry holding a copy of the base stats,
                // so IterateAsync's add-and-subtract of extra stats never touches _originalStats.
                var entry = new CacheEntry
                {
                    Stats = new Dictionary<WowStats, double>(_originalStats),
                    ItemLevel = GetPlayerAverageItemLevel()
                };
                entry.WeightedItemLevel = StatConstants.GetWeightedItemLevel(subspec, entry.ItemLevel, _provider);
                _comboCache.Add(entry);
            }

            _statRanges = null;
            return _comboCache;
        }

        private int GetPlayerAverageItemLevel()
        {
            // A nonzero item level in the base parameters wins over the character's computed
            // average.
            if (_baseParams.ItemLevel != 0)
            {
                return _baseParams.ItemLevel;
            }

            return _charComplete.AverageItemLevel();
        }

        private Dictionary<WowStats, List<double>> GetStatValues(List<WowStats> stats)
        {
            var statVals = new Dictionary<WowStats, List<double>>();
            foreach (var stat in stats)
            {
                var vals = new List<double>();
                statVals[stat] = vals;
                // An unranged stat gets one value: 0 in Ratio mode, otherwise its base value,
                // which exists because every unranged key came from _originalStats.
                if (!_statRanges.ContainsKey(stat))
                {
                    if (_parameters.StatMode == SimBatchStatModes.Ratio)
                    {
                        vals.Add(0);
                    }
                    else
                    {
                        vals.Add(_originalStats[stat]);
                    }
                }
                else
                {
                    var range = _statRanges[stat];
                    if (range.Increment == 0)
                    {
                        vals.Add(range.Min);
                        continue;
                    }

                    // The grid runs Min, Min+Increment, and so on, up to Max: Min 0, Max 100,
                    // Increment 25 gives 0, 25, 50, 75, 100; Increment 30 gives 0, 30, 60, 90.
                    var count = (range.Max - range.Min) / range.Increment;
                    for (int i = 0; i <= count; i++)
                    {
                        vals.Add(range.Min + range.Increment * i);
                    }
                }
            }
            return statVals;
        }

        private void Sample(List<Tuple<Dictionary<WowStats, double>, int>> list, List<WowStats> stats,
            Dictionary<WowStats, List<double>> statVals, HashSet<string> tried, int ilvl, int count)
        {
            // Draws random combos until count are accepted or a million attempts pass, so heavy
            // rejection can return fewer than count.
            int debounce = 0;
            int actuals = 0;
            while (actuals < count)
            {
                debounce++;
                if (debounce > 1000000)
                {
                    break;
                }

                var combo = new Dictionary<WowStats, double>();
                foreach (var stat in stats)
                {
                    var vals = statVals[stat];
                    // A stat whose first and last grid values match is fixed. FullRandom picks any
                    // whole number between the first and last value; Random picks one grid value
                    // uniformly.
                    if (vals[0] == vals[vals.Count - 1])
                    {
                        combo[stat] = vals[0];
                        continue;
                    }

                    if (_parameters.StatSampleMode == SimBatchSampleModes.FullRandom)
                    {
                        var cVal = Math.Round((_rng.NextDouble() * (vals[vals.Count - 1] - vals[0])) + vals[0]);
                        combo[stat] = cVal;
                    }
                    else
                    {
                        var idx = _rng.Next(0, vals.Count);
                        combo[stat] = vals[idx];
                    }
                }

                var tuple = Tuple.Create(new Dictionary<WowStats, double>(combo), ilvl);
                // Ratio mode dedupes in IsValidCombo; other modes dedupe the drawn values here.
                if (IsValidCombo(tuple.Item1, ilvl, tried)
                    && (_parameters.StatMode == SimBatchStatModes.Ratio || tried.Add(ilvl + "," + string.Join(",", combo.OrderBy(x => x.Key)))))
                {
                    // Conversion runs only after acceptance, so in Ratio mode the dedupe key is
                    // built from normalized shares, not scaled stats.
                    if (_parameters.StatMode == SimBatchStatModes.Ratio)
                    {
                        ConvertRatioToStats(tuple.Item1);
                    }
                    list.Add(tuple);
                    actuals++;
                }
            }
        }

        private void Traverse(List<Tuple<Dictionary<WowStats, double>, int>> list, Dictionary<WowStats, double> combo,
            List<WowStats> stats, int pos, Dictionary<WowStats, List<double>> statVals, HashSet<string> tried, int ilvl, ref int total)
        {
            // Depth-first walk that writes each value of stats[pos] into the one shared combo
            // dictionary; at the last stat the dictionary is copied, so later writes do not change
            // stored combos. stats must be non-empty, since stats[0] is read first.
            var stat = stats[pos];
            var vals = statVals[stat];
            for (int i = 0; i < vals.Count; i++)
            {
                combo[stat] = vals[i];
                if (pos == stats.Count - 1)
                {
                    // Every leaf counts, valid or not, and reaching 10,000,000 ends the loop at
                    // the current depth.
                    total += 1;
                    if (total >= 10000000)
                    {
                        break;
                    }

                    var tuple = Tuple.Create(new Dictionary<WowStats, double>(combo), ilvl);
                    if (IsValidCombo(tuple.Item1, ilvl, tried))
                    {
                        if (_parameters.StatMode == SimBatchStatModes.Ratio)
                        {
                            ConvertRatioToStats(tuple.Item1);
                        }
                        list.Add(tuple);
                    }
                    continue;
                }
                Traverse(list, combo, stats, pos + 1, statVals, tried, ilvl, ref total);
            }
        }

        private void CalculateAlloc(int ilvl, bool addPotentialProcs, IRawDataRepository rawRepo)
        {
            var charProfile = _charComplete.Profile.Character;
            // Replaces _alloc with the standard allocation for this spec and item level;
            // GetStatCombos calls it with procs excluded.
            _alloc = StatConstants.GetStandardAlloc(charProfile.SubSpec, ilvl, addPotentialProcs, rawRepo, _noAzerite);
        }

        // sets the fixed stats from the standard allocation and scales the ratios by the secondary total
        private void ConvertRatioToStats(Dictionary<WowStats, double> combo)
        {
            var primary = StatConstants.PrimaryStatBySpec[_charComplete.Profile.Character.SubSpec];
            // The four share keys must be in combo, since the indexer reads them. Example: a share
            // of 0.25 with a None total of 4000 becomes 1000.
            combo[primary] = _alloc[primary];
            combo[WowStats.Stamina] = _alloc[WowStats.Stamina];
            combo[WowStats.Armor] = _alloc[WowStats.Armor];
            if (combo.ContainsKey(WowStats.SpellPower))
            {
                combo[WowStats.SpellPower] = _alloc.GetOrDefault(WowStats.SpellPower, 0);
            }
            if (combo.ContainsKey(WowStats.OffHandDamageMultiplier))
            {
                combo[WowStats.OffHandDamageMultiplier] = _alloc.GetOrDefault(WowStats.OffHandDamageMultiplier, 0);
            }
            if (combo.ContainsKey(WowStats.BlockAmount))
            {
                combo[WowStats.BlockAmount] = _alloc.GetOrDefault(WowStats.BlockAmount, 0);
            }
            var total = _alloc[WowStats.None];
            combo[WowStats.AttackSpeed] = Math.Round(combo[WowStats.AttackSpeed] * total);
            combo[WowStats.AttackPower] = Math.Round(combo[WowStats.AttackPower] * total);
            combo[WowStats.CriticalStrike] = Math.Round(combo[WowStats.CriticalStrike] * total);
            combo[WowStats.Versatility] = Math.Round(combo[WowStats.Versatility] * total);
        }

        private bool NormalizeRatioCombo(Dictionary<WowStats, double> combo)
        {
            // Divides each ranged stat by the sum of the ranged values and rounds to four
            // decimals: 1, 1, 2 become 0.25, 0.25, 0.5. Unranged stats stay out of both the sum
            // and the division, and a zero sum rejects the combo.
            var sum = combo.Where(x => _statRanges.ContainsKey(x.Key)).Select(x => x.Value).SumOrZero();
            if (sum == 0)
            {
                return false;
            }

            foreach (var stat in _statRanges.Keys)
            {
                if (!combo.ContainsKey(stat))
                {
                    continue;
                }
                combo[stat] = Math.Round(combo[stat] / sum, 4);
            }
            return true;
        }

        private bool IsValidCombo(Dictionary<WowStats, double> combo, int ilvl, HashSet<string> tried)
        {
            if (_parameters.StatMode == SimBatchStatModes.Ratio)
            {
                if (!NormalizeRatioCombo(combo))
                {
                    return false;
                }

                // The key is the item level followed by each normalized stat=value in key order,
                // so proportional combos such as 1,1,2 and 2,2,4 collide and only the first one is
                // kept.
                var sb = new StringBuilder();
                sb.Append(ilvl);
                sb.Append(",");
                foreach (var kvp in combo.OrderBy(x => x.Key))
                {
                    sb.Append(kvp.Key);
                    sb.Append("=");
                    sb.Append(kvp.Value);
                    sb.Append(",");
                }
                var hash = sb.ToString();
                return tried.Add(hash);
            }

            // Each stat that is neither secondary nor minor must lie within its min and max
            // allocation. Secondaries are summed and must fall within the None bounds: 500, 500,
            // 600, 400 sum to 2000 and pass bounds of 1800 to 2200. Minor stats, excluding tank
            // leech, together may not exceed twice the Indestructible maximum.
            if (_minAlloc != null)
            {
                double sec = 0, minor = 0;
                foreach (var alloc in combo)
                {
                    if (alloc.Key.IsSecondary())
                    {
                        sec += alloc.Value;
                        continue;
                    }
                    else if (alloc.Key.IsMinor())
                    {
                        if (alloc.Key != WowStats.Leech || !_isTank)
                        {
                            minor += alloc.Value;
                        }
                        continue;
                    }

                    if (_minAlloc.ContainsKey(alloc.Key) && alloc.Value < _minAlloc[alloc.Key])
                    {
                        return false;
                    }
                    if (_maxAlloc.ContainsKey(alloc.Key) && alloc.Value > _maxAlloc[alloc.Key])
                    {
                        return false;
                    }
                }
                if (sec < _minAlloc[WowStats.None] || sec > _maxAlloc[WowStats.None])
                {
                    return false;
                }
                if (minor > _maxAlloc[WowStats.Indestructible] * 2)
                {
                    return false;
                }
            }
            else if (_parameters.SecondaryStatTotal != 0)
            {
                // The secondary values must add up to the exact total after Convert.ToInt32
                // rounding: four values of 250 pass a total of 1000, while 250, 250, 250, 240 do
                // not.
                double stats = 0;
                foreach (var alloc in combo)
                {
                    if (alloc.Key.IsSecondary())
                    {
                        stats += alloc.Value;
                        continue;
                    }
                }
                return Convert.ToInt32(stats) == _parameters.SecondaryStatTotal;
            }
            // With neither a budget nor an exact total, every Explicit combo is accepted.
            return true;
        }

        #endregion
    }
}
